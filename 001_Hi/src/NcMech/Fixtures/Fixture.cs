using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;
using Hi.Mech.Topo;

namespace Hi.NcMech.Fixtures;

/// <summary>
/// The fixture as data: its geometry, where the workpiece sits on it and where it sits on the
/// machine table.
/// </summary>
public partial class Fixture : IMakeXmlSource
{
    public static string XName => nameof(Fixture);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        StlFile.Reg(factory);
        Box3d.Reg(factory);
        StaticTranslation.Reg(factory);
        StaticRotation.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new Fixture(c, d));
    }

    public Fixture() { }

    public Fixture(XElement src, string baseDirectory)
    {
        Geom = ModelXml.Child<IGetStl>(src, nameof(Geom), baseDirectory, null);
        GeomToWorkpieceTransformer = ModelXml.Child<ITransformer>(src, nameof(GeomToWorkpieceTransformer), baseDirectory, null);
        GeomToTableTransformer = ModelXml.Child<ITransformer>(src, nameof(GeomToTableTransformer), baseDirectory, null);
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Child(nameof(Geom), Geom, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(GeomToWorkpieceTransformer), GeomToWorkpieceTransformer, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(GeomToTableTransformer), GeomToTableTransformer, baseDirectory, relFile, exhibitionOnly));

    public IGetStl Geom { get; set; }

    /// <summary>Placement of the workpiece buckle in the fixture geometry's frame.</summary>
    public ITransformer GeomToWorkpieceTransformer { get; set; }

    /// <summary>Placement of the fixture geometry on the machine table buckle.</summary>
    public ITransformer GeomToTableTransformer { get; set; }

    /// <summary>
    /// Called by editors after the geometry changed. The fixture keeps nothing derived from its
    /// geometry (the source keeps its own mesh), so there is nothing to drop here.
    /// </summary>
    public void ClearGeomCache()
    {
    }
}
