using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.RakeFaceCuttingParas;

/// <summary>Rake-face cutting parameter with three force components (tangential, radial, axial), each linear in the rake angle.</summary>
public class RakeFaceCuttingPara2d : RakeFaceCuttingPara
{
    public static string XName => nameof(RakeFaceCuttingPara2d);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new RakeFaceCuttingPara2d(c, d));
    }

    public RakeFaceCuttingPara2d() { }

    public RakeFaceCuttingPara2d(XElement src, string baseDirectory) : base(src) { }

    protected override string ElementName => XName;

    protected override int ComponentNum => 3;

    /// <summary>
    /// This gives 12 elements per form.
    /// </summary>
    protected override int Dimension => 1;

    /// <summary>
    /// The anchor is carried over because CloneTemplate copies only the shape and the version.
    /// </summary>
    protected override CoefficientCuttingPara NewEmpty() => new RakeFaceCuttingPara2d { AnchorRakeAngle_rad = AnchorRakeAngle_rad };
}
