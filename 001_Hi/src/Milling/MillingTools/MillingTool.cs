using System.Xml.Linq;
using System.Xml;
using Hi.Common.XmlUtils;
using Hi.Machining;
using Hi.Milling.Cutters;
using Hi.NcMech.Holders;

namespace Hi.Milling.MillingTools;

/// <summary>
/// A milling tool of the tool house: cutter, holder, note, and the setup facts measured on the
/// machine (setup angle, holder zero azimuth, observation height, channel lead).
/// </summary>
public partial class MillingTool : IMachiningTool
{
    public static string XName => nameof(MillingTool);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        MillingCutter.Reg(factory);
        CylindroidHolder.Reg(factory);
        FreeformHolder.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MillingTool(c, d));
    }

    public MillingTool() { }

    public MillingTool(XElement src, string baseDirectory)
    {
        Note = ModelXml.Str(src, nameof(Note), Note);
        Cutter = ModelXml.Child(src, nameof(Cutter), baseDirectory, Cutter);
        Holder = ModelXml.Child(src, nameof(Holder), baseDirectory, Holder);
        SetupAngle_deg = ModelXml.Double(src, nameof(SetupAngle_deg), SetupAngle_deg);
        HolderZeroAzimuth_deg = ModelXml.Double(src, nameof(HolderZeroAzimuth_deg), HolderZeroAzimuth_deg);
        if (src.Element(nameof(HolderZeroAzimuthDate)) is { } date)
            HolderZeroAzimuthDate = XmlConvert.ToDateTime(date.Value, XmlDateTimeSerializationMode.RoundtripKind);
        HolderZeroAzimuthStand = ModelXml.Str(src, nameof(HolderZeroAzimuthStand), HolderZeroAzimuthStand);
        ObservationHeightFromToolTip = ModelXml.Double(src, nameof(ObservationHeightFromToolTip), ObservationHeightFromToolTip);
        MzChannelLead_ms = ModelXml.Double(src, nameof(MzChannelLead_ms), MzChannelLead_ms);
        SmartHolderId = ModelXml.Str(src, nameof(SmartHolderId), SmartHolderId);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Text(nameof(Note), Note),
            ModelXml.Child(nameof(Cutter), Cutter, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(Holder), Holder, baseDirectory, relFile, exhibitionOnly),
            new XElement(nameof(SetupAngle_deg), SetupAngle_deg),
            new XElement(nameof(HolderZeroAzimuth_deg), HolderZeroAzimuth_deg),
            HolderZeroAzimuthDate is { } date
                ? new XElement(nameof(HolderZeroAzimuthDate), XmlConvert.ToString(date, XmlDateTimeSerializationMode.RoundtripKind))
                : null,
            ModelXml.Text(nameof(HolderZeroAzimuthStand), HolderZeroAzimuthStand),
            new XElement(nameof(ObservationHeightFromToolTip), ObservationHeightFromToolTip),
            new XElement(nameof(MzChannelLead_ms), MzChannelLead_ms),
            ModelXml.Text(nameof(SmartHolderId), SmartHolderId));

    /// <summary>A deep copy (through the XML form), kept under the same tool number.</summary>
    public MillingTool Duplicate()
        => new(MakeXmlSource(null, null, false), null) { ToolIndex = ToolIndex };

    public ICutter Cutter { get; set; } = new MillingCutter();
    public IHolder Holder { get; set; }

    public int ToolIndex { get; set; }

    public string Note { get; set; }

    /// <summary>A short description made from the cutter, for example "D10 Rc0.5 4F".</summary>
    public string AbstractNote
    {
        get
        {
            if (Cutter is not MillingCutter cutter)
                return Cutter?.GetType().Name ?? string.Empty;
            var apt = cutter.GetGeneralApt();
            return apt == null
                ? $"{cutter.GetFluteNum()}F"
                : $"D{apt.Diameter_mm:G6} Rc{apt.Rc_mm:G6} {cutter.GetFluteNum()}F";
        }
    }

    public int GetFluteNum() => (Cutter as IGetFluteNum)?.GetFluteNum() ?? 0;

    /// <summary>Angle of the cutter's first flute from the spindle's zero, in degrees.</summary>
    public double SetupAngle_deg { get; set; }

    /// <summary>Azimuth of the holder's zero mark; NaN until measured.</summary>
    public double HolderZeroAzimuth_deg { get; set; } = double.NaN;
    /// <summary>When <see cref="HolderZeroAzimuth_deg"/> was measured (UTC).</summary>
    public DateTime? HolderZeroAzimuthDate { get; set; }
    /// <summary>The measuring stand <see cref="HolderZeroAzimuth_deg"/> was measured on.</summary>
    public string HolderZeroAzimuthStand { get; set; }

    /// <summary>Height of the force observation point above the tool tip, in mm.</summary>
    public double ObservationHeightFromToolTip { get; set; }

    /// <summary>Lead of the Mz channel over the force channels of a smart holder, in ms.</summary>
    public double MzChannelLead_ms { get; set; }

    /// <summary>Identity of the smart (sensing) holder; null for a plain holder.</summary>
    public string SmartHolderId { get; set; }
}
