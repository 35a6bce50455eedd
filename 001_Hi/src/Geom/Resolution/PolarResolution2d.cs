using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Geom.Resolution;

/// <summary>A meshing resolution: a chord length and an angle step.</summary>
public class PolarResolution2d : IMakeXmlSource
{
    public static string XName => nameof(PolarResolution2d);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new PolarResolution2d(c, d));
    }

    public PolarResolution2d() { }

    public PolarResolution2d(double linearResolution_mm, double angleResolution_rad)
    {
        LinearResolution_mm = linearResolution_mm;
        AngleResolution_rad = angleResolution_rad;
    }

    public PolarResolution2d(XElement src, string baseDirectory)
    {
        // A missing element keeps the defaults below.
        LinearResolution_mm = ModelXml.Double(src, nameof(LinearResolution_mm), LinearResolution_mm);
        AngleResolution_rad = ModelXml.Double(src, nameof(AngleResolution_rad), AngleResolution_rad);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(LinearResolution_mm), LinearResolution_mm),
            new XElement(nameof(AngleResolution_rad), AngleResolution_rad));

    public double LinearResolution_mm { get; set; } = 0.5;
    /// <summary>
    /// π/36 is 5 degrees, so a full circle takes 72 angle steps.
    /// </summary>
    public double AngleResolution_rad { get; set; } = Math.PI / 36;
}
