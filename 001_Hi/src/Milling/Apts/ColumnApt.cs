using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Milling.Apts;

/// <summary>A flat end mill outline: a plain column of the given diameter and flute height.</summary>
public class ColumnApt : IApt, IGetGeneralApt
{
    public static string XName => nameof(ColumnApt);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new ColumnApt(c, d));
    }

    public ColumnApt() { }

    public ColumnApt(XElement src, string baseDirectory)
    {
        Diameter_mm = ModelXml.Double(src, nameof(Diameter_mm), Diameter_mm);
        FluteHeight_mm = ModelXml.Double(src, nameof(FluteHeight_mm), FluteHeight_mm);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(Diameter_mm), Diameter_mm),
            new XElement(nameof(FluteHeight_mm), FluteHeight_mm));

    /// <summary>
    /// Returns a new GeneralApt on each call, with the corner radius, Rr, Rz and both angles left
    /// at zero. Edits to the result do not change this column.
    /// </summary>
    public GeneralApt GetGeneralApt()
        => new() { Diameter_mm = Diameter_mm, FluteHeight_mm = FluteHeight_mm };

    /// <summary>
    /// 10 and 20 match the defaults of GeneralApt, so an untouched column and an untouched
    /// GeneralApt give the same outline.
    /// </summary>
    public double Diameter_mm { get; set; } = 10;
    public double FluteHeight_mm { get; set; } = 20;
}
