using System.Xml.Linq;
using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Mech.Topo;

namespace Hi.Machining;

/// <summary>
/// A cutter of any shape: the strut that holds it and the shaper that removes material, each
/// given by a mesh source.
/// </summary>
public class FreeformRemover : ICutter, INameNote
{
    public static string XName => nameof(FreeformRemover);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        StlFile.Reg(factory);
        Box3d.Reg(factory);
        StaticTranslation.Reg(factory);
        StaticRotation.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new FreeformRemover(c, d));
    }

    public FreeformRemover() { }

    public FreeformRemover(XElement src, string baseDirectory)
    {
        Name = ModelXml.Str(src, nameof(Name), Name);
        Note = ModelXml.Str(src, nameof(Note), Note);
        StrutGeom = ModelXml.Child<IGetStl>(src, nameof(StrutGeom), baseDirectory, null);
        ShaperGeom = ModelXml.Child<IGetStl>(src, nameof(ShaperGeom), baseDirectory, null);
        GeomToHolderTransformer = ModelXml.Child<ITransformer>(src, nameof(GeomToHolderTransformer), baseDirectory, null);
        IsSpinningCutter = ModelXml.Bool(src, nameof(IsSpinningCutter), IsSpinningCutter);
        KeepHolderBuckleOnTop = ModelXml.Bool(src, nameof(KeepHolderBuckleOnTop), KeepHolderBuckleOnTop);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Text(nameof(Name), Name),
            ModelXml.Text(nameof(Note), Note),
            ModelXml.Child(nameof(StrutGeom), StrutGeom, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(ShaperGeom), ShaperGeom, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(GeomToHolderTransformer), GeomToHolderTransformer, baseDirectory, relFile, exhibitionOnly),
            new XElement(nameof(IsSpinningCutter), IsSpinningCutter),
            new XElement(nameof(KeepHolderBuckleOnTop), KeepHolderBuckleOnTop));

    public string Name { get; set; }
    public string Note { get; set; }

    /// <summary>A short description made from the data.</summary>
    public string AbstractNote
        => $"{(IsSpinningCutter ? "Spinning" : "Fixed")} {ShaperGeom?.GetType().Name}".Trim();

    public IGetStl StrutGeom { get; set; }
    public IGetStl ShaperGeom { get; set; }

    /// <summary>Placement of the geometry on the holder; used when <see cref="KeepHolderBuckleOnTop"/> is set.</summary>
    public ITransformer GeomToHolderTransformer { get; set; }

    public bool IsSpinningCutter { get; set; } = true;
    public bool KeepHolderBuckleOnTop { get; set; }

    /// <summary>
    /// Called by editors after a change. Nothing derived is kept here (meshes are read by the
    /// geometry sources), so there is nothing to drop.
    /// </summary>
    public void ClearCache()
    {
    }
}
