using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Milling.FluteContours;

/// <summary>One flute: its side edge, turned by <see cref="FluteOffsetAngle_deg"/> about the axis.</summary>
public class FluteContour : IMakeXmlSource
{
    public static string XName => nameof(FluteContour);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // Only the element and base directory are passed on. TryAdd keeps any generator already
        // registered under this name.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FluteContour(c, d));
    }

    public FluteContour() { }

    public FluteContour(XElement src, string baseDirectory)
    {
        // The current value is passed as the fallback for an absent element.
        FluteOffsetAngle_deg = ModelXml.Double(src, nameof(FluteOffsetAngle_deg), FluteOffsetAngle_deg);
        // The fallback is null, so a source without this child leaves the contour null.
        BaseSideContour = ModelXml.Child<ISideContour>(src, nameof(BaseSideContour), baseDirectory, null);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(FluteOffsetAngle_deg), FluteOffsetAngle_deg),
            ModelXml.Child(nameof(BaseSideContour), BaseSideContour, baseDirectory, relFile, exhibitionOnly));

    public double FluteOffsetAngle_deg { get; set; }
    public ISideContour BaseSideContour { get; set; }
}
