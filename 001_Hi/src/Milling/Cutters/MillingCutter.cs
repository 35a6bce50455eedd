using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;
using Hi.Milling.Apts;
using Hi.Milling.FluteContours;
using Hi.Physics;

namespace Hi.Milling.Cutters;

/// <summary>
/// A milling cutter as data: its outline (<see cref="ShaperProfile"/>), flutes, core, edge hone,
/// and the materials of shank, flutes and coating layers.
/// </summary>
public partial class MillingCutter : ICutter, IGetFluteNum
{
    public enum IntegralModeEnum
    {
        /// <summary>Shank and flutes are one piece of the flute material.</summary>
        Integral,
        /// <summary>Shank and flutes are of different materials.</summary>
        Composite,
    }

    public static string XName => nameof(MillingCutter);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        AptProfile.Reg(factory);
        GeneralApt.Reg(factory);
        ColumnApt.Reg(factory);
        UniformFluting.Reg(factory);
        FluteContour.Reg(factory);
        ConstHelixSideContour.Reg(factory);
        FluteDependentRatioProfile.Reg(factory);
        StructureMaterial.Reg(factory);
        CutterMaterial.Reg(factory);
        CoatingMaterial.Reg(factory);
        ThermalLayer1D.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MillingCutter(c, d));
    }

    public MillingCutter() { }

    public MillingCutter(XElement src, string baseDirectory)
    {
        IntegralMode = ModelXml.Enum(src, nameof(IntegralMode), IntegralMode);
        ShaperProfile = ModelXml.Child(src, nameof(ShaperProfile), baseDirectory, ShaperProfile);
        Fluting = ModelXml.Child(src, nameof(Fluting), baseDirectory, Fluting);
        InnerBeamProfile = ModelXml.Child(src, nameof(InnerBeamProfile), baseDirectory, InnerBeamProfile);
        HoneRadius_um = ModelXml.Double(src, nameof(HoneRadius_um), HoneRadius_um);
        ShankMaterial = ModelXml.FileOrChild<IStructureMaterial>(src, nameof(ShankMaterial), baseDirectory, out var shankFile);
        ShankMaterialFile = shankFile;
        FluteMaterial = ModelXml.FileOrChild<CutterMaterial>(src, nameof(FluteMaterial), baseDirectory, out var fluteFile);
        FluteMaterialFile = fluteFile;
        if (src.Element(nameof(CoatingLayerList)) is { } layers)
            CoatingLayerList = layers.Elements(ThermalLayer1D.XName).Select(e => new ThermalLayer1D(e, baseDirectory)).ToList();
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            new XElement(nameof(IntegralMode), IntegralMode),
            ModelXml.Child(nameof(ShaperProfile), ShaperProfile, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(Fluting), Fluting, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(InnerBeamProfile), InnerBeamProfile, baseDirectory, relFile, exhibitionOnly),
            new XElement(nameof(HoneRadius_um), HoneRadius_um),
            ModelXml.FileOrChild(nameof(ShankMaterial), ShankMaterial, ShankMaterialFile, baseDirectory, relFile, exhibitionOnly),
            ModelXml.FileOrChild(nameof(FluteMaterial), FluteMaterial, FluteMaterialFile, baseDirectory, relFile, exhibitionOnly),
            CoatingLayerList == null ? null : new XElement(nameof(CoatingLayerList),
                CoatingLayerList.Select(x => x.MakeXmlSource(baseDirectory, relFile, exhibitionOnly))));

    public IntegralModeEnum IntegralMode { get; set; }

    public IShaperProfile ShaperProfile { get; set; } = new AptProfile();
    public IFluting Fluting { get; set; } = new UniformFluting();
    public IInnerBeamProfile InnerBeamProfile { get; set; } = new FluteDependentRatioProfile();
    public double HoneRadius_um { get; set; }

    public IStructureMaterial ShankMaterial { get; set; }
    /// <summary>The file <see cref="ShankMaterial"/> was loaded from, relative to the project directory.</summary>
    public string ShankMaterialFile { get; set; }
    public CutterMaterial FluteMaterial { get; set; }
    /// <summary>The file <see cref="FluteMaterial"/> was loaded from, relative to the project directory.</summary>
    public string FluteMaterialFile { get; set; }
    public List<ThermalLayer1D> CoatingLayerList { get; set; } = [];

    /// <summary>The outline's APT parameters, or null when the outline is not given by APT.</summary>
    public GeneralApt GetGeneralApt()
        => ((ShaperProfile as AptProfile)?.Apt as IGetGeneralApt)?.GetGeneralApt();

    /// <summary>The APT diameter; NaN when the outline is not given by APT.</summary>
    public double EffectiveCuttingDiameter_mm => GetGeneralApt()?.Diameter_mm ?? double.NaN;

    public int GetFluteNum() => Fluting?.GetFluteNum() ?? 0;

    /// <summary>
    /// Called by editors after a change. The cutter keeps nothing derived from its data (shapes
    /// and physics are made by the engine on demand), so there is nothing to drop here.
    /// </summary>
    public void ClearCache()
    {
    }
}
