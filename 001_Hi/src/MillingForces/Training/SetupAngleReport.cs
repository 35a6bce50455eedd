/*
 * Flattens one setup-angle estimate, plus the caller's fit context, into an immutable export row,
 * and writes or reads lists of such rows as JSON. From copies each estimate value into the
 * matching property, turns enum values into text and copies the curve and step collections into
 * new lists. ToJson and FromJson share one options object, so a batch written by ToJson reads back
 * through FromJson with the same number handling. That includes the NaN values many properties
 * carry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;


/// <summary>
/// Every property is init-only, so a row is fixed once From or the deserializer has filled it.
/// Property initializers only take effect when a value is not supplied, such as a JSON document
/// that lacks that property.
/// </summary>
public sealed record SetupAngleReport
{
    /// <summary>
    /// Research-export serializer: indented JSON, and named floating-point literal support so a rejected angle's NaN objective
    /// round-trips instead of aborting the run.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// A row whose tool id was never set, for example one read from JSON without this property,
    /// carries -1 rather than 0.
    /// </summary>
    public int ToolId { get; init; } = -1;
    public int FluteNum { get; init; }
    public double Period_deg { get; init; }
    public double Angle_deg { get; init; }
    /// <summary>
    /// Unlike the neighbouring properties, From does not read this from the estimate, so every row
    /// it builds holds the same value.
    /// </summary>
    public int SetupAngleSign { get; init; }
    public double ScaleRatio { get; init; }
    public double FixedScaleAngle_deg { get; init; }
    public double Contrast { get; init; }
    public double MeanModelRipple { get; init; }
    public double Scatter_deg { get; init; }
    public double CorrelationR { get; init; }
    public bool MirrorPreferred { get; init; }
    public double MirrorAngle_deg { get; init; }
    public double MirrorObjectiveRatio { get; init; }
    public int StepNum { get; init; }
    public int UsedStepNum { get; init; }
    public double Objective { get; init; }
    public bool Succeeded { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Filled from the caller's argument rather than the estimate, and stays null when the caller
    /// passes no name.
    /// </summary>
    public string? KnownPara { get; init; }
    /// <summary>
    /// Holds the text form of the flags, or of the estimate's selected channels when the caller
    /// passed SampleFlag.None.
    /// </summary>
    public string? SampleFlags { get; init; }
    /// <summary>
    /// Taken from the caller's argument as given; From does no range check on it.
    /// </summary>
    public double OutlierRatio { get; init; }
    public string? TransverseChannels { get; init; }
    public double ModelIsotropy { get; init; }
    public double TransverseEnergyRatio { get; init; }
    /// <summary>
    /// Null here means the estimate reported SampleFlag.None, whereas TransverseChannels writes the
    /// enum text even for None.
    /// </summary>
    public string? LowSignalChannel { get; init; }
    public bool ScaleFixed { get; init; }
    /// <summary>
    /// NaN marks a value that was not filled in. System.Text.Json refuses to write NaN by default,
    /// so these defaults rely on AllowNamedFloatingPointLiterals in SerializerOptions to serialize
    /// as the string "NaN".
    /// </summary>
    public double AlternativeAngle_deg { get; init; } = double.NaN;
    public double AlternativeObjectiveRatio { get; init; } = double.NaN;
    public double ChannelToModelRatio { get; init; } = double.NaN;
    public double MagnitudeSensitivity_deg { get; init; } = double.NaN;
    public bool CandidatePickedAtTorqueTiming { get; init; }
    public double TorqueTimedResidualRatio { get; init; } = double.NaN;
    public double TorqueTimingTieShift_deg { get; init; } = double.NaN;
    public double TorqueTimingMargin_deg { get; init; } = double.NaN;
    public double TorqueTimingMargin_ms { get; init; } = double.NaN;
    public double TorqueTimedOwnShift_deg { get; init; } = double.NaN;
    public double MzChannelLead_ms { get; init; } = double.NaN;
    public bool AngleFromFourierFit { get; init; }
    public string? FourierFitRefusal { get; init; }
    public double AngleBeforeFourierFit_deg { get; init; } = double.NaN;
    public string? FourierFitToolIds { get; init; }
    public double FourierFitCost { get; init; } = double.NaN;
    public double FourierFitTorqueResidual { get; init; } = double.NaN;
    public double FourierFitBendingResidual { get; init; } = double.NaN;
    public double FourierFitScale { get; init; } = double.NaN;
    public double FourierFitRunnerUpRatio { get; init; } = double.NaN;
    public double FourierFitOtherCandidateRatio { get; init; } = double.NaN;
    public double HolderZeroAzimuth_deg { get; init; } = double.NaN;
    public bool HolderZeroAzimuthFromTool { get; init; }
    public bool HolderZeroHalfTurn { get; init; }
    public string? HolderZeroAzimuthStand { get; init; }
    public double HolderZeroPeakMargin { get; init; } = double.NaN;
    public double HolderZeroPeakToNoise { get; init; } = double.NaN;
    public double HolderTurnRate_Hz { get; init; } = double.NaN;
    public double HolderZeroAtFirstRow_deg { get; init; } = double.NaN;
    public double BendingLagShared_ms { get; init; } = double.NaN;
    public double BendingLagShared_deg { get; init; } = double.NaN;
    public double BendingLagOwn_ms { get; init; } = double.NaN;
    public double BendingLagOwn_deg { get; init; } = double.NaN;
    /// <summary>
    /// Both curves and Steps default to empty collections rather than null, so readers can
    /// enumerate them on rows that never received data.
    /// </summary>
    public IReadOnlyList<SetupAngleReportCurvePoint> FourierFitCurve { get; init; } = Array.Empty<SetupAngleReportCurvePoint>();
    public IReadOnlyList<SetupAngleReportCurvePoint> Curve { get; init; } = Array.Empty<SetupAngleReportCurvePoint>();
    public IReadOnlyList<SetupAngleStepEstimate> Steps { get; init; } = Array.Empty<SetupAngleStepEstimate>();

    /// <summary>
    /// Projects a setup-angle estimate plus the fit context onto the stable export row.
    /// </summary>
    public static SetupAngleReport From(
        SetupAngleEstimate estimate,
        string? knownParaName,
        SampleFlag sampleFlags,
        double outlierRatio)
    {
        // Fails before any field is read, so a null estimate never produces a half-filled row.
        ArgumentNullException.ThrowIfNull(estimate);

        // callers without the fit context keep the old call shape; they claim nothing more than the estimate itself
        if (sampleFlags == SampleFlag.None)
        {
            // SampleFlag.None stands for "no context supplied". A caller that truly means an empty
            // flag set therefore gets the estimate's selected channels written instead.
            sampleFlags = estimate.SelectedChannels;
        }

        // The enum-valued fields are stored through ToString, so the JSON carries their text form
        // rather than raw integers. Each curve point is rebuilt from its tuple: Item1 becomes
        // Angle_deg and Item2 becomes Objective. For example, a curve entry (12.5, 0.8) is
        // exported as Angle_deg 12.5 and Objective 0.8. The ToList calls give the row its own
        // lists, so later changes to the estimate's collections do not reach an already built
        // report.
        return new SetupAngleReport
        {
            ToolId = estimate.ToolId,
            FluteNum = estimate.FluteNum,
            Period_deg = estimate.Period_deg,
            Angle_deg = estimate.Angle_deg,
            // key the export to the rotation sign convention, not to whatever this angle happens to be
            SetupAngleSign = SetupAngleEstimation.RotationSignConvention,
            ScaleRatio = estimate.ScaleRatio,
            FixedScaleAngle_deg = estimate.FixedScaleAngle_deg,
            Contrast = estimate.Contrast,
            MeanModelRipple = estimate.MeanModelRipple,
            Scatter_deg = estimate.Scatter_deg,
            CorrelationR = estimate.CorrelationR,
            MirrorPreferred = estimate.MirrorPreferred,
            MirrorAngle_deg = estimate.MirrorAngle_deg,
            MirrorObjectiveRatio = estimate.MirrorObjectiveRatio,
            StepNum = estimate.StepNum,
            UsedStepNum = estimate.UsedStepNum,
            Objective = estimate.Objective,
            Succeeded = estimate.Succeeded,
            Note = estimate.Note,
            KnownPara = knownParaName,
            SampleFlags = sampleFlags.ToString(),
            OutlierRatio = outlierRatio,
            TransverseChannels = estimate.TransverseChannels.ToString(),
            ModelIsotropy = estimate.ModelIsotropy,
            TransverseEnergyRatio = estimate.TransverseEnergyRatio,
            LowSignalChannel = estimate.LowSignalChannel == SampleFlag.None ?
                null :
                estimate.LowSignalChannel.ToString(),
            ScaleFixed = estimate.ScaleFixed,
            AlternativeAngle_deg = estimate.AlternativeAngle_deg,
            AlternativeObjectiveRatio = estimate.AlternativeObjectiveRatio,
            ChannelToModelRatio = estimate.ChannelToModelRatio,
            MagnitudeSensitivity_deg = estimate.MagnitudeSensitivity_deg,
            CandidatePickedAtTorqueTiming = estimate.CandidatePickedAtTorqueTiming,
            TorqueTimedResidualRatio = estimate.TorqueTimedResidualRatio,
            TorqueTimingTieShift_deg = estimate.TorqueTimingTieShift_deg,
            TorqueTimingMargin_deg = estimate.TorqueTimingMargin_deg,
            TorqueTimingMargin_ms = estimate.TorqueTimingMargin_ms,
            TorqueTimedOwnShift_deg = estimate.TorqueTimedOwnShift_deg,
            MzChannelLead_ms = estimate.MzChannelLead_ms,
            AngleFromFourierFit = estimate.AngleFromFourierFit,
            FourierFitRefusal = estimate.FourierFitRefusal,
            AngleBeforeFourierFit_deg = estimate.AngleBeforeFourierFit_deg,
            FourierFitToolIds = estimate.FourierFitToolIds,
            FourierFitCost = estimate.FourierFitCost,
            FourierFitTorqueResidual = estimate.FourierFitTorqueResidual,
            FourierFitBendingResidual = estimate.FourierFitBendingResidual,
            FourierFitScale = estimate.FourierFitScale,
            FourierFitRunnerUpRatio = estimate.FourierFitRunnerUpRatio,
            FourierFitOtherCandidateRatio = estimate.FourierFitOtherCandidateRatio,
            HolderZeroAzimuth_deg = estimate.HolderZeroAzimuth_deg,
            HolderZeroAzimuthFromTool = estimate.HolderZeroAzimuthFromTool,
            HolderZeroHalfTurn = estimate.HolderZeroHalfTurn,
            HolderZeroAzimuthStand = estimate.HolderZeroAzimuthStand,
            HolderZeroPeakMargin = estimate.HolderZeroPeakMargin,
            HolderZeroPeakToNoise = estimate.HolderZeroPeakToNoise,
            HolderTurnRate_Hz = estimate.HolderTurnRate_Hz,
            HolderZeroAtFirstRow_deg = estimate.HolderZeroAtFirstRow_deg,
            // the measured bending lag, both estimator depths, milliseconds and degrees
            BendingLagShared_ms = estimate.BendingLagShared_ms,
            BendingLagShared_deg = estimate.BendingLagShared_deg,
            BendingLagOwn_ms = estimate.BendingLagOwn_ms,
            BendingLagOwn_deg = estimate.BendingLagOwn_deg,
            // copy the points of the Fourier fit curve forward
            FourierFitCurve = estimate.FourierFitCurve
                .Select(point => new SetupAngleReportCurvePoint
                {
                    Angle_deg = point.Item1,
                    Objective = point.Item2
                })
                .ToList(),
            // Copy the curve points straight from the estimate, so reporting needs no re-walk of every candidate angle.
            Curve = estimate.Curve
                .Select(point => new SetupAngleReportCurvePoint
                {
                    Angle_deg = point.Item1,
                    Objective = point.Item2
                })
                .ToList(),

            Steps = estimate.Steps.ToList()
        };
    }

    /// <summary>
    /// The shared serializer settings for this export. By making this public, downstream tooling can read the schema without
    /// reverse-engineering the reference script's exact serializer options.
    /// </summary>
    public static JsonSerializerOptions JsonOptions => SerializerOptions;

    /// <summary>
    /// Builds the same JSON the reference research script writes to disk: an indented array with named floating-point literals
    /// enabled.
    /// </summary>
    public static string ToJson(IEnumerable<SetupAngleReport> reports)
    {
        // A null argument serializes as an empty array "[]" rather than the JSON literal null. The
        // enumerable is materialized once here, so a lazy sequence is walked only a single time.
        var list = reports?.ToList() ?? [];
        // The options write indented output and emit NaN as a string token. Without them, any row
        // still holding a NaN default would make this call throw. FromJson uses the same options
        // to parse those tokens back, and it returns an empty list when the document is the JSON
        // literal null.
        return JsonSerializer.Serialize(list, JsonOptions);
    }

    /// <summary>
    /// Reads a report array back in. Use this instead of guessing at property names; a null document reads as an empty batch,
    /// matching the serializer this mirrors.
    /// </summary>
    public static List<SetupAngleReport> FromJson(string json) =>
        JsonSerializer.Deserialize<List<SetupAngleReport>>(json, JsonOptions) ?? [];
}
