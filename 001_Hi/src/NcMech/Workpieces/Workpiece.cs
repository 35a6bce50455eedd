using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.Machining;
using Hi.Mech.Topo;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.ProfileMillingParas;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.Physics;

namespace Hi.NcMech.Workpieces;

/// <summary>
/// The workpiece as data: its initial (raw) geometry, the ideal (finished) geometry, where it sits
/// on the fixture, where its program zero is, the resolution of its initial meshing, its material
/// and the cutting parameter used for its milling forces.
/// </summary>
public partial class Workpiece : IMakeXmlSource
{
    public static string XName => nameof(Workpiece);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        StlFile.Reg(factory);
        Box3d.Reg(factory);
        Hi.Cbtr.CubeTreeFile.Reg(factory);
        StaticTranslation.Reg(factory);
        StaticRotation.Reg(factory);
        WorkpieceMaterial.Reg(factory);
        RakeFaceCuttingPara2d.Reg(factory);
        RakeFaceCuttingPara3d.Reg(factory);
        LocalProfileMillingPara.Reg(factory);
        ProfileMillingParaMap.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new Workpiece(c, d));
    }

    public Workpiece() { }

    public Workpiece(XElement src, string baseDirectory)
    {
        InitGeom = ModelXml.Child<IMakeXmlSource>(src, nameof(InitGeom), baseDirectory, null);
        IdealGeom = ModelXml.Child<IGetStl>(src, nameof(IdealGeom), baseDirectory, null);
        WorkpieceGeomToFixtureBuckleTransformer = ModelXml.Child<ITransformer>(src, nameof(WorkpieceGeomToFixtureBuckleTransformer), baseDirectory, null);
        WorkpieceGeomToProgramZeroTransformer = ModelXml.Child<ITransformer>(src, nameof(WorkpieceGeomToProgramZeroTransformer), baseDirectory, null);
        InitResolution = ModelXml.Double(src, nameof(InitResolution), InitResolution);
        WorkpieceMaterial = ModelXml.FileOrChild<WorkpieceMaterial>(src, nameof(WorkpieceMaterial), baseDirectory, out var materialFile);
        WorkpieceMaterialFile = materialFile;
        CuttingPara = ModelXml.FileOrChild<ICuttingPara>(src, nameof(CuttingPara), baseDirectory, out var paraFile);
        CuttingParaFile = paraFile;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName,
            ModelXml.Child(nameof(InitGeom), InitGeom, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(IdealGeom), IdealGeom, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(WorkpieceGeomToFixtureBuckleTransformer), WorkpieceGeomToFixtureBuckleTransformer, baseDirectory, relFile, exhibitionOnly),
            ModelXml.Child(nameof(WorkpieceGeomToProgramZeroTransformer), WorkpieceGeomToProgramZeroTransformer, baseDirectory, relFile, exhibitionOnly),
            new XElement(nameof(InitResolution), InitResolution),
            ModelXml.FileOrChild(nameof(WorkpieceMaterial), WorkpieceMaterial, WorkpieceMaterialFile, baseDirectory, relFile, exhibitionOnly),
            ModelXml.FileOrChild(nameof(CuttingPara), CuttingPara, CuttingParaFile, baseDirectory, relFile, exhibitionOnly));

    /// <summary>The raw stock: a mesh source, or a cube-tree file of an earlier run.</summary>
    public IMakeXmlSource InitGeom { get; set; }

    /// <summary>The finished part, for comparison.</summary>
    public IGetStl IdealGeom { get; set; }

    /// <summary>Placement of the workpiece geometry on the fixture's workpiece buckle.</summary>
    public ITransformer WorkpieceGeomToFixtureBuckleTransformer { get; set; }

    /// <summary>Placement of the program zero in the workpiece geometry's frame.</summary>
    public ITransformer WorkpieceGeomToProgramZeroTransformer { get; set; }

    /// <summary>Cell size of the initial meshing, in mm.</summary>
    public double InitResolution { get; set; } = 1;

    public WorkpieceMaterial WorkpieceMaterial { get; set; }
    /// <summary>The file <see cref="WorkpieceMaterial"/> was loaded from, relative to the project directory.</summary>
    public string WorkpieceMaterialFile { get; set; }

    public ICuttingPara CuttingPara { get; set; }
    /// <summary>The file <see cref="CuttingPara"/> was loaded from, relative to the project directory.</summary>
    public string CuttingParaFile { get; set; }

    /// <summary>The frame NC coordinates are given in.</summary>
    public Anchor ProgramZeroAnchor { get; } = new(nameof(ProgramZeroAnchor));
}
