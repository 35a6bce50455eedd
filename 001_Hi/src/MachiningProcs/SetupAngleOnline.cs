/*
 * Carries the input and output of an online setup angle estimation. The request names the tool,
 * the shot file, the sampling and outlier settings, and whether to apply the result. The result
 * keeps the request beside the window, the estimate, the refusal reason and the applied change.
 */
using Hi.Mapping;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.Training;

namespace Hi.MachiningProcs;

/// <summary>Request of an online setup angle estimation.</summary>
public sealed class SetupAngleOnlineRequest
{
    /// <summary>
    /// -1 is the default when no tool is given.
    /// </summary>
    public int ToolId { get; init; } = -1;

    public double ContactSeconds { get; init; }

    public string ShotRelFile { get; init; }

    public SampleFlag SampleFlags { get; init; }

    public StepTimeShotUtil.CycleSamplingMode CycleSamplingMode { get; init; } = StepTimeShotUtil.CycleSamplingMode.PerCycle;

    public double OutlierRatio { get; init; } = 0.1;

    public ICuttingPara KnownPara { get; init; }

    public string DstRelFile { get; init; }

    public bool ApplyToTool { get; init; } = true;

    /// <summary>
    /// Defaults to the shared limit on SetupAngleEstimation, so both start from one value.
    /// </summary>
    public double MaxScatterToApply_deg { get; init; } = SetupAngleEstimation.MaxScatterToApply_deg;

    public override string ToString()
    {
        return $"SetupAngleOnlineRequest(Tool={ToolId}, Contact={ContactSeconds}, Shot={ShotRelFile}, Flags={SampleFlags}, Apply={ApplyToTool}";
    }
}

/// <summary>Result of an online setup angle estimation.</summary>
public sealed class SetupAngleOnlineResult
{
    public SetupAngleOnlineRequest Request { get; init; }

    public FirstContactWindow Window { get; set; }

    public int MappedStepNum { get; set; }

    public SetupAngleEstimate Estimate { get; set; }

    public string RefusalReason { get; set; }

    public bool Applied { get; set; }

    public double AppliedDelta_deg { get; set; }

    public StepPhysicsRecomputeResult Recompute { get; set; }

    public string Note { get; set; }
}
