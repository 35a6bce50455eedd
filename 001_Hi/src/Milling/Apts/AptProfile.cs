using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;
using Hi.Milling.Cutters;

namespace Hi.Milling.Apts;

/// <summary>A shaper outline given by APT parameters.</summary>
public class AptProfile : IShaperProfile
{
    public static string XName => nameof(AptProfile);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new AptProfile(c, d));
    }

    public AptProfile() { }

    public AptProfile(IApt apt)
    {
        Apt = apt;
    }

    public AptProfile(XElement src, string baseDirectory)
    {
        // The current Apt, a default GeneralApt, is passed as the fallback when the element is
        // missing.
        Apt = ModelXml.Child<IApt>(src, nameof(Apt), baseDirectory, Apt);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, ModelXml.Child(nameof(Apt), Apt, baseDirectory, relFile, exhibitionOnly));

    /// <summary>
    /// The default outline has a 10 mm diameter and a 20 mm flute height.
    /// </summary>
    public IApt Apt { get; set; } = new GeneralApt();
}
