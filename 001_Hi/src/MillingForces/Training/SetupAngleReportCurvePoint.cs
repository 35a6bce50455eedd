using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Hi.MillingForces.Training;

/// <summary>Represents a single sampled point on the setup-angle trade-off curve.</summary>
public sealed record class SetupAngleReportCurvePoint
{
    /// <summary>
    /// Gets the setup-angle sample in degrees.
    /// </summary>
    public required double Angle_deg { get; init; }

    /// <summary>
    /// Gets the evaluated objective value at the sampled angle.
    /// </summary>
    public required double Objective { get; init; }
}
