using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;
using Hi.Milling.Cutters;

namespace Hi.Milling.FluteContours;

/// <summary>A cutting edge of constant helix and radial rake angle on the given shaper outline.</summary>
public class ConstHelixSideContour : ISideContour
{
    public static string XName => nameof(ConstHelixSideContour);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new ConstHelixSideContour(c, d));
    }

    public ConstHelixSideContour() { }

    /// <summary>
    /// Keeps a reference to the given profile, so later edits to that profile show here.
    /// </summary>
    public ConstHelixSideContour(IShaperProfile shaperProfile)
    {
        ShaperProfile = shaperProfile;
    }

    public ConstHelixSideContour(XElement src, string baseDirectory)
    {
        // Unlike the angles, the profile falls back to null rather than to its current value when
        // the element is missing.
        ShaperProfile = ModelXml.Child<IShaperProfile>(src, nameof(ShaperProfile), baseDirectory, null);
        Helix_rad = ModelXml.Double(src, nameof(Helix_rad), Helix_rad);
        RadialRakeAngle_rad = ModelXml.Double(src, nameof(RadialRakeAngle_rad), RadialRakeAngle_rad);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Child(nameof(ShaperProfile), ShaperProfile, baseDirectory, relFile, exhibitionOnly),
            new XElement(nameof(Helix_rad), Helix_rad),
            new XElement(nameof(RadialRakeAngle_rad), RadialRakeAngle_rad));

    public IShaperProfile ShaperProfile { get; set; }
    /// <summary>
    /// Both angles are in radians, unlike the degree angles of GeneralApt.
    /// </summary>
    public double Helix_rad { get; set; }
    public double RadialRakeAngle_rad { get; set; }
}
