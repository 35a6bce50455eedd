using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Milling.Cutters;

/// <summary>A core whose radius is a ratio of the shaper radius that depends on the flute count.</summary>
public class FluteDependentRatioProfile : IInnerBeamProfile
{
    public static string XName => nameof(FluteDependentRatioProfile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FluteDependentRatioProfile(c, d));
    }

    public FluteDependentRatioProfile() { }

    public FluteDependentRatioProfile(XElement src, string baseDirectory) { }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName);
}
