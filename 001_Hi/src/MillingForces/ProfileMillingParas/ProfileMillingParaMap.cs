using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.ProfileMillingParas;

/// <summary>A profile-milling parameter used as a cutting parameter over the whole flute.</summary>
public class ProfileMillingParaMap : CoefficientCuttingPara
{
    public static string XName => nameof(ProfileMillingParaMap);

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new ProfileMillingParaMap(c, d));
    }

    public ProfileMillingParaMap() { }

    /// <summary>Takes the coefficients, name and note of <paramref name="src"/>.</summary>
    public ProfileMillingParaMap(LocalProfileMillingPara src)
    {
        Name = src.Name;
        Note = src.Note;
        PhysicsModelVersion = src.PhysicsModelVersion;
        // The form count is set before copying, so ElementNum equals the source's. Both types use
        // six elements per form.
        FluteFormNum = src.FluteFormNum;
        for (int i = 0; i < ElementNum; i++)
            SetElementByIndex(i, src.GetElementByIndex(i));
    }

    public ProfileMillingParaMap(XElement src, string baseDirectory) : base(src) { }

    protected override string ElementName => XName;

    protected override int ElementsPerForm => 6;

    protected override CoefficientCuttingPara NewEmpty() => new ProfileMillingParaMap();
}
