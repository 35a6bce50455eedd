using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.RalroTraKits;

/// <summary>
/// The player's layout settings in the user's settings. No setting is read or written by the
/// program yet; the element is kept so the user file keeps its shape.
/// </summary>
public class PlayerDivConfig : IMakeXmlSource
{
    public static string XName => nameof(PlayerDivConfig);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new PlayerDivConfig(c, d));
    }

    public PlayerDivConfig() { }

    public PlayerDivConfig(XElement src, string baseDirectory = null) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);
}
