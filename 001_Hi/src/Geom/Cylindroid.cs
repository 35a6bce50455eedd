using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Geom;

/// <summary>A solid of revolution about Z, given by its (Z, R) profile points in order.</summary>
public class Cylindroid : IMakeXmlSource
{
    public static string XName => nameof(Cylindroid);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new Cylindroid(c, d));
    }

    public Cylindroid() { }

    public Cylindroid(IEnumerable<PairZr> pairs)
    {
        PairList = pairs.ToList();
    }

    public Cylindroid(XElement src, string baseDirectory)
    {
        // A missing Z or R reads as 0, and malformed text throws. Profile order is document order,
        // and other child elements are ignored.
        PairList = src.Elements(nameof(PairZr))
            .Select(e => new PairZr(
                XmlConvert.ToDouble(e.Attribute(nameof(PairZr.Z))?.Value ?? "0"),
                XmlConvert.ToDouble(e.Attribute(nameof(PairZr.R))?.Value ?? "0")))
            .ToList();
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, PairList.Select(p => new XElement(nameof(PairZr),
            new XAttribute(nameof(PairZr.Z), p.Z), new XAttribute(nameof(PairZr.R), p.R))));

    public List<PairZr> PairList { get; set; } = [];
}
