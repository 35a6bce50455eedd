/*
 * Two mutable records carry the result of a setup-angle estimate: SetupAngleEstimate holds the
 * overall angle, its diagnostics and per-angle score curves, and lists one SetupAngleStepEstimate
 * per step. Most double members start at NaN, so a value never assigned stays distinguishable from
 * a computed zero; readers should test double.IsNaN before use. The types hold data only: nothing
 * here checks members against one another, so the code that fills them may set them in any order.
 */
using System.Collections.Generic;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

public sealed class SetupAngleStepEstimate
{
    public int StepIndex { get; set; }

    /// <summary>
    /// Backing field for ModelRipple; it starts at NaN, while every other number in this class
    /// defaults to zero.
    /// </summary>
    private double _getModelRipple = double.NaN;

    public int AlignedBin { get; set; }
    public double Angle_deg { get; set; }
    public double Weight { get; set; }
    public double ResidualRatio { get; set; }
    public int InstanceNum { get; set; }

    /// <summary>
    /// Passes straight through to the field, so get returns exactly what set stored, with no check
    /// or conversion.
    /// </summary>
    public double ModelRipple
    {
        get => _getModelRipple;
        set => _getModelRipple = value;
    }

    /// <summary>
    /// Defaults to false, so a step counts as unused until marked.
    /// </summary>
    public bool Used { get; set; }
}

public sealed class SetupAngleEstimate
{
    public double Angle_deg { get; set; } = double.NaN;
    /// <summary>
    /// Defaults to 360 rather than NaN, so reading it before assignment gives a full turn.
    /// </summary>
    public double Period_deg { get; set; } = 360;
    public int FluteNum { get; set; }
    /// <summary>
    /// Defaults to -1, so an unassigned id differs from a real id of 0.
    /// </summary>
    public int ToolId { get; set; } = -1;
    public double ScaleRatio { get; set; } = double.NaN;
    public double FixedScaleAngle_deg { get; set; } = double.NaN;
    public bool ScaleFixed { get; set; }
    public double AlternativeAngle_deg { get; set; } = double.NaN;
    public double AlternativeObjectiveRatio { get; set; } = double.NaN;
    public double ChannelToModelRatio { get; set; } = double.NaN;
    public double MagnitudeSensitivity_deg { get; set; } = double.NaN;

    public bool CandidatePickedAtTorqueTiming { get; set; }
    public double TorqueTimedResidualRatio { get; set; } = double.NaN;
    public double TorqueTimingTieShift_deg { get; set; } = double.NaN;
    public double TorqueTimingMargin_deg { get; set; } = double.NaN;
    public double TorqueTimingMargin_ms { get; set; } = double.NaN;
    public double TorqueTimedOwnShift_deg { get; set; } = double.NaN;

    public double MzChannelLead_ms { get; set; } = double.NaN;

    public bool AngleFromFourierFit { get; set; }

    /// <summary>
    /// Null unless set.
    /// </summary>
    public string? FourierFitRefusal { get; set; }

    public double AngleBeforeFourierFit_deg { get; set; } = double.NaN;
    public string? FourierFitToolIds { get; set; }
    public double FourierFitCost { get; set; } = double.NaN;
    public double FourierFitTorqueResidual { get; set; } = double.NaN;
    public double FourierFitBendingResidual { get; set; } = double.NaN;
    public double FourierFitScale { get; set; } = double.NaN;
    public double FourierFitRunnerUpRatio { get; set; } = double.NaN;
    public double FourierFitOtherCandidateRatio { get; set; } = double.NaN;
    /// <summary>
    /// Get-only and created with the object, so callers add to this list rather than replace it;
    /// the same holds for Curve and Steps.
    /// </summary>
    public List<(double Angle_deg, double Cost)> FourierFitCurve { get; } = new();

    public double HolderZeroAzimuth_deg { get; set; } = double.NaN;
    public bool HolderZeroAzimuthFromTool { get; set; }
    public bool HolderZeroHalfTurn { get; set; }
    public string? HolderZeroAzimuthStand { get; set; }
    public double HolderZeroPeakMargin { get; set; } = double.NaN;
    public double HolderZeroPeakToNoise { get; set; } = double.NaN;
    public double HolderTurnRate_Hz { get; set; } = double.NaN;
    public double HolderZeroAtFirstRow_deg { get; set; } = double.NaN;

    public double BendingLagShared_ms { get; set; } = double.NaN;
    public double BendingLagShared_deg { get; set; } = double.NaN;
    public double BendingLagOwn_ms { get; set; } = double.NaN;
    public double BendingLagOwn_deg { get; set; } = double.NaN;

    public double Contrast { get; set; } = double.NaN;
    public double Scatter_deg { get; set; } = double.NaN;
    public double MeanModelRipple { get; set; } = double.NaN;
    public double CorrelationR { get; set; } = double.NaN;
    public bool MirrorPreferred { get; set; }
    public double MirrorAngle_deg { get; set; } = double.NaN;
    public double MirrorObjectiveRatio { get; set; } = double.NaN;

    public SampleFlag TransverseChannels { get; set; }
    public SampleFlag SelectedChannels { get; set; }
    public double ModelIsotropy { get; set; } = double.NaN;
    public double TransverseEnergyRatio { get; set; } = double.NaN;
    public SampleFlag LowSignalChannel { get; set; }

    /// <summary>
    /// Stored separately from Steps; nothing here keeps these counts equal to Steps.Count or to the
    /// number of steps with Used set.
    /// </summary>
    public int StepNum { get; set; }
    public int UsedStepNum { get; set; }
    public double Objective { get; set; } = double.NaN;
    public List<(double Angle_deg, double Score)> Curve { get; } = new();
    public List<SetupAngleStepEstimate> Steps { get; } = new();
    public string? Note { get; set; }
    /// <summary>
    /// Defaults to false, so an estimate counts as failed until explicitly marked.
    /// </summary>
    public bool Succeeded { get; set; }
}
