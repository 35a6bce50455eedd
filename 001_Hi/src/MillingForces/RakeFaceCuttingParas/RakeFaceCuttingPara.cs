using System.Xml.Linq;
using Hi.Machining;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.RakeFaceCuttingParas;

/// <summary>
/// The shared body of the rake-face parameters: <see cref="ComponentNum"/> force components,
/// each given by <see cref="Dimension"/> + 1 terms (a constant and one slope per angle about
/// the anchor), for the shearing and for the edge force, per flute form.
/// </summary>
public abstract class RakeFaceCuttingPara : CoefficientCuttingPara, IRakeFaceCuttingPara
{
    protected RakeFaceCuttingPara() { }

    protected RakeFaceCuttingPara(XElement src) : base(src)
    {
        AnchorRakeAngle_rad = ModelXml.Double(src, nameof(AnchorRakeAngle_rad), AnchorRakeAngle_rad);
    }

    protected abstract int ComponentNum { get; }

    protected abstract int Dimension { get; }

    protected override int ElementsPerForm => 2 * ComponentNum * (Dimension + 1);

    public override XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var e = base.MakeXmlSource(baseDirectory, relFile, exhibitionOnly);
        e.Add(new XElement(nameof(AnchorRakeAngle_rad), AnchorRakeAngle_rad));
        return e;
    }

    public double AnchorRakeAngle_rad { get; set; }
}
