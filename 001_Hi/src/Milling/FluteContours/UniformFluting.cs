using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Milling.FluteContours;

/// <summary><see cref="TrackNum"/> equal flutes, evenly spaced from <see cref="BaselineOneContour"/>.</summary>
public class UniformFluting : IFluting
{
    public static string XName => nameof(UniformFluting);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        // TryAdd leaves an earlier generator for this name in place.
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new UniformFluting(c, d));
    }

    public UniformFluting() { }

    public UniformFluting(XElement src, string baseDirectory)
    {
        TrackNum = ModelXml.Int(src, nameof(TrackNum), TrackNum);
        BaselineOneContour = ModelXml.Child(src, nameof(BaselineOneContour), baseDirectory, BaselineOneContour);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(TrackNum), TrackNum),
            ModelXml.Child(nameof(BaselineOneContour), BaselineOneContour, baseDirectory, relFile, exhibitionOnly));

    /// <summary>
    /// TrackNum is returned as stored, so zero or a negative count is passed on unchanged.
    /// </summary>
    public int GetFluteNum() => TrackNum;

    /// <summary>
    /// A new fluting starts with four flutes and its own baseline contour object.
    /// </summary>
    public int TrackNum { get; set; } = 4;
    public FluteContour BaselineOneContour { get; set; } = new();
}
