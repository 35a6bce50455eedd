using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.RakeFaceCuttingParas;

/// <summary>A cutting parameter given on the rake face, about an anchor rake angle.</summary>
public interface IRakeFaceCuttingPara : ICuttingPara
{
    double AnchorRakeAngle_rad { get; set; }
}
