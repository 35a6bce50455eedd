using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.Milling.Apts;

/// <summary>
/// The seven-parameter APT cutter outline: diameter D, corner radius Rc at (Rr, Rz), taper
/// angles Alpha and Beta, and the flute height.
/// </summary>
public class GeneralApt : IApt, IGetGeneralApt
{
    public static string XName => nameof(GeneralApt);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new GeneralApt(c, d));
    }

    public GeneralApt() { }

    public GeneralApt(GeneralApt src)
    {
        Diameter_mm = src.Diameter_mm;
        Rc_mm = src.Rc_mm;
        Rr_mm = src.Rr_mm;
        Rz_mm = src.Rz_mm;
        Alpha_deg = src.Alpha_deg;
        Beta_deg = src.Beta_deg;
        FluteHeight_mm = src.FluteHeight_mm;
    }

    public GeneralApt(XElement src, string baseDirectory)
    {
        Diameter_mm = ModelXml.Double(src, nameof(Diameter_mm), Diameter_mm);
        Rc_mm = ModelXml.Double(src, nameof(Rc_mm), Rc_mm);
        Rr_mm = ModelXml.Double(src, nameof(Rr_mm), Rr_mm);
        Rz_mm = ModelXml.Double(src, nameof(Rz_mm), Rz_mm);
        Alpha_deg = ModelXml.Double(src, nameof(Alpha_deg), Alpha_deg);
        Beta_deg = ModelXml.Double(src, nameof(Beta_deg), Beta_deg);
        FluteHeight_mm = ModelXml.Double(src, nameof(FluteHeight_mm), FluteHeight_mm);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(Diameter_mm), Diameter_mm),
            new XElement(nameof(Rc_mm), Rc_mm),
            new XElement(nameof(Rr_mm), Rr_mm),
            new XElement(nameof(Rz_mm), Rz_mm),
            new XElement(nameof(Alpha_deg), Alpha_deg),
            new XElement(nameof(Beta_deg), Beta_deg),
            new XElement(nameof(FluteHeight_mm), FluteHeight_mm));

    public GeneralApt GetGeneralApt() => this;

    public double Diameter_mm { get; set; } = 10;
    public double Rc_mm { get; set; }
    public double Rr_mm { get; set; }
    public double Rz_mm { get; set; }
    public double Alpha_deg { get; set; }
    public double Beta_deg { get; set; }
    public double FluteHeight_mm { get; set; } = 20;

    /// <summary>
    /// True when the parameters give no cutter: a value is not finite, the diameter or the flute
    /// height is not positive, or the corner radius is negative or wider than the radius.
    /// </summary>
    public bool RefusesGeometry
        => !new[] { Diameter_mm, Rc_mm, Rr_mm, Rz_mm, Alpha_deg, Beta_deg, FluteHeight_mm }.All(double.IsFinite)
        || Diameter_mm <= 0 || FluteHeight_mm <= 0 || Rc_mm < 0 || 2 * Rc_mm > Diameter_mm;
}
