using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.RakeFaceCuttingParas;

/// <summary>Rake-face cutting parameter with five force components, each linear in the rake angle and the inclination angle.</summary>
public class RakeFaceCuttingPara3d : RakeFaceCuttingPara
{
    public static string XName => nameof(RakeFaceCuttingPara3d);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new RakeFaceCuttingPara3d(c, d));
    }

    public RakeFaceCuttingPara3d() { }

    public RakeFaceCuttingPara3d(XElement src, string baseDirectory) : base(src) { }

    protected override string ElementName => XName;

    protected override int ComponentNum => 5;

    /// <summary>
    /// This gives 30 elements per form.
    /// </summary>
    protected override int Dimension => 2;

    /// <summary>
    /// The anchor is carried over because CloneTemplate copies only the shape and the version.
    /// </summary>
    protected override CoefficientCuttingPara NewEmpty() => new RakeFaceCuttingPara3d { AnchorRakeAngle_rad = AnchorRakeAngle_rad };
}
