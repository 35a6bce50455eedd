using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.ProfileMillingParas;

/// <summary>
/// The classic profile-milling coefficients: shearing (Ktc, Krc, Kac) and edge (Kte, Kre, Kae),
/// in that element order.
/// </summary>
public class LocalProfileMillingPara : CoefficientCuttingPara
{
    public static string XName => nameof(LocalProfileMillingPara);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new LocalProfileMillingPara(c, d));
    }

    public LocalProfileMillingPara() { }

    public LocalProfileMillingPara(XElement src, string baseDirectory) : base(src) { }

    protected override string ElementName => XName;

    protected override int ElementsPerForm => 6;

    protected override CoefficientCuttingPara NewEmpty() => new LocalProfileMillingPara();
}
