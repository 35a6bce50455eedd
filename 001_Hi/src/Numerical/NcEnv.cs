using System.Xml;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;

namespace Hi.Numerical;

/// <summary>
/// The controller's settings: NC dialect, rapid feed, tool change time, axis strokes and speeds,
/// and the work coordinate tables.
/// </summary>
public class NcEnv : IMakeXmlSource
{
    public static string XName => nameof(NcEnv);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        Box3d.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new NcEnv(c, d));
    }

    public NcEnv() { }

    public NcEnv(XElement src, string baseDirectory)
    {
        CncBrand = ModelXml.Enum(src, nameof(CncBrand), CncBrand);
        if (src.Element(nameof(HeidenhainMasterAxisChar)) is { Value.Length: > 0 } axis)
            HeidenhainMasterAxisChar = axis.Value[0];
        SetToolHeightCompensationOnFeatureNormal = ModelXml.Bool(src, nameof(SetToolHeightCompensationOnFeatureNormal), SetToolHeightCompensationOnFeatureNormal);
        EnableShortestRotary = ModelXml.Bool(src, nameof(EnableShortestRotary), EnableShortestRotary);
        RapidFeedrate_mmdmin = ModelXml.Double(src, nameof(RapidFeedrate_mmdmin), RapidFeedrate_mmdmin);
        if (src.Element(nameof(ToolingTime)) is { } tooling)
            ToolingTime = XmlConvert.ToTimeSpan(tooling.Value);
        StrokeLimitXyz_mm = ModelXml.Child(src, nameof(StrokeLimitXyz_mm), baseDirectory, StrokeLimitXyz_mm);
        StrokeLimitAbc_rad = ModelXml.Child(src, nameof(StrokeLimitAbc_rad), baseDirectory, StrokeLimitAbc_rad);
        MaxRotarySpeedABC_radds = ModelXml.Vec(src, nameof(MaxRotarySpeedABC_radds), MaxRotarySpeedABC_radds);
        IsAxisAExisted = ModelXml.Bool(src, nameof(IsAxisAExisted), IsAxisAExisted);
        IsAxisBExisted = ModelXml.Bool(src, nameof(IsAxisBExisted), IsAxisBExisted);
        IsAxisCExisted = ModelXml.Bool(src, nameof(IsAxisCExisted), IsAxisCExisted);
        if (src.Element(nameof(IsoCoordinateTable)) is { } iso)
            IsoCoordinateTable.Read(iso);
        if (src.Element(nameof(HeidenhainDatumPresetTable)) is { } preset)
            HeidenhainDatumPresetTable.Read(preset);
        if (src.Element(nameof(HeidenhainDatumShiftTable)) is { } shift)
            HeidenhainDatumShiftTable.Read(shift);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(CncBrand), CncBrand),
            new XElement(nameof(HeidenhainMasterAxisChar), HeidenhainMasterAxisChar.ToString()),
            new XElement(nameof(SetToolHeightCompensationOnFeatureNormal), SetToolHeightCompensationOnFeatureNormal),
            new XElement(nameof(EnableShortestRotary), EnableShortestRotary),
            new XElement(nameof(RapidFeedrate_mmdmin), RapidFeedrate_mmdmin),
            new XElement(nameof(ToolingTime), XmlConvert.ToString(ToolingTime)),
            ModelXml.Child(nameof(StrokeLimitXyz_mm), StrokeLimitXyz_mm, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(StrokeLimitAbc_rad), StrokeLimitAbc_rad, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Vec(nameof(MaxRotarySpeedABC_radds), MaxRotarySpeedABC_radds),
            new XElement(nameof(IsAxisAExisted), IsAxisAExisted),
            new XElement(nameof(IsAxisBExisted), IsAxisBExisted),
            new XElement(nameof(IsAxisCExisted), IsAxisCExisted),
            IsoCoordinateTable.ToXml(nameof(IsoCoordinateTable)),
            HeidenhainDatumPresetTable.ToXml(nameof(HeidenhainDatumPresetTable)),
            HeidenhainDatumShiftTable.ToXml(nameof(HeidenhainDatumShiftTable)));

    public CncBrand CncBrand { get; set; }

    /// <summary>The axis letter a Heidenhain TOOL CALL names for the spindle axis.</summary>
    public char HeidenhainMasterAxisChar { get; set; } = 'Z';

    /// <summary>Tool height compensation acts along the working plane's normal, not the machine Z.</summary>
    public bool SetToolHeightCompensationOnFeatureNormal { get; set; }

    /// <summary>Rotary axes turn the shorter way to their target.</summary>
    public bool EnableShortestRotary { get; set; }

    public double RapidFeedrate_mmdmin { get; set; } = 20000;

    /// <summary>Time of one tool change.</summary>
    public TimeSpan ToolingTime { get; set; } = TimeSpan.FromSeconds(3);

    public Box3d StrokeLimitXyz_mm { get; set; } = new(-1000, -1000, -1000, 1000, 1000, 1000);

    /// <summary>Limits of the A, B and C axes, in radians; Min and Max hold the three axes.</summary>
    public Box3d StrokeLimitAbc_rad { get; set; } = new(-2 * Math.PI, -2 * Math.PI, -2 * Math.PI, 2 * Math.PI, 2 * Math.PI, 2 * Math.PI);

    /// <summary>Top speeds of the A, B and C axes, in rad/s.</summary>
    public Vec3d MaxRotarySpeedABC_radds { get; set; } = new(2 * Math.PI, 2 * Math.PI, 2 * Math.PI);

    public bool IsAxisAExisted { get; set; }
    public bool IsAxisBExisted { get; set; }
    public bool IsAxisCExisted { get; set; }

    /// <summary>Whether rotary axis <paramref name="axis"/> exists: 0 is A, 1 is B, 2 is C.</summary>
    public bool IsAxisExisted(int axis)
        => axis switch
        {
            0 => IsAxisAExisted,
            1 => IsAxisBExisted,
            2 => IsAxisCExisted,
            _ => throw new ArgumentOutOfRangeException(nameof(axis)),
        };

    public IsoCoordinateTable IsoCoordinateTable { get; set; } = new();
    public HeidenhainDatumPresetTable HeidenhainDatumPresetTable { get; set; } = new();
    public HeidenhainDatumShiftTable HeidenhainDatumShiftTable { get; set; } = new();
}
