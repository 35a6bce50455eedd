using System.Collections.Concurrent;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.Milling.Cutters;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.Training;

namespace Hi.MachiningProcs;

/// <summary>
/// Milling-parameter training, the setup-angle entry points and the tool angles, joined to the
/// training maths of <see cref="MillingTraining"/>.
/// </summary>
public partial class LocalProjectService
{
    private SetupAngleArming _setupAngleArming;
    private SetupAngleOnlineResult _lastSetupAngleOnlineResult;

    /// <summary>Null when setup angles can be estimated; otherwise why not.</summary>
    private string GetSetupAngleUnavailableReason()
        => MachiningProject == null ? Localize.Project_NotSet
            : MachiningSession == null ? Localize.NoSession
            : null;

    /// <summary>Runs the estimate of an arming whose contact was observed (on the player thread).</summary>
    internal void EstimateArmedSetupAngle(SetupAngleArming armed, CancellationToken cancellationToken)
        => EstimateSetupAngle(armed.Request, armed.Tracker.ResolvedToolId, armed.Tracker.FirstStepIndex, armed.Progress, cancellationToken);

    private void RunSetupAngleRecompute(PendingStepPhysicsRecompute recompute) => recompute.Run();

    /// <summary>Estimates the setup angles from the mapped shots of the steps in <paramref name="strideSet"/>.</summary>
    private List<SetupAngleEstimate> EstimateSetupAngle(SampleFlag sampleFlags, double outlierRatio, string dstRelFile,
        CancellationToken cancellationToken, MarkIngressDemands markDemands, ICuttingPara knownPara, IReadOnlySet<int> strideSet)
    {
        var shots = new ConcurrentDictionary<int, List<ITimeShot>>(
            TimeMapping.StepToTimeShotListDictionary.Where(entry => strideSet == null || strideSet.Contains(entry.Key)));
        knownPara ??= MachiningProject?.Workpiece?.CuttingPara;
        var estimates = MillingTraining.GatherAndEstimateSetupAngle(shots, ClStrip, knownPara,
            sampleFlags, outlierRatio, MachiningSession?.MillingCycleDivisionNum ?? 1, markDemands.Progress, cancellationToken);
        // The report of the estimates goes to the destination file when one is given.
        if (!string.IsNullOrEmpty(dstRelFile))
            File.WriteAllText(ResolvePath(dstRelFile, PathAccess.Write),
                SetupAngleReport.ToJson(estimates.Select(e => SetupAngleReport.From(e, knownPara?.Name, sampleFlags, outlierRatio))));
        return estimates;
    }

    /// <summary>Reports what the mark-ingress demands of an estimate left queued.</summary>
    private void DiagnoseMarkIngressOutcome(IProgress<IMessage> messageProgress, int toolId)
        => messageProgress?.SystemWarningFmt(SetupAngleOnlineTexts.Estimate, $"Tool {toolId}: the estimate waits for queued mark ingress.");

    /// <summary>True when <paramref name="step"/> of <paramref name="toolId"/> cut long enough to carry shots.</summary>
    private static bool HasShotTime(MachiningStep step, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode, int toolId)
        => step != null && step.ToolId == toolId && step.IsTouched && ShotDuration_s(step, cycleSamplingMode, toolId) > 0;

    /// <summary>The time of <paramref name="step"/> that carries shots.</summary>
    private static double ShotDuration_s(MachiningStep step, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode, int toolId)
        => step == null ? 0 : step.StepDuration.TotalSeconds;

    /// <summary>True when <paramref name="step"/> is of <paramref name="toolId"/> and as touched as the edge step.</summary>
    private static bool IsAdjacentToolStep(MachiningStep step, MachineMotionStep edgeMotion, int toolId)
        => step?.MachineMotionStep != null && step.ToolId == toolId;

    #region Training

    /// <summary>Fits a cutting parameter to the mapped shots and writes it to <paramref name="dstRelFile"/>.</summary>
    public bool TrainMillingPara(SampleFlag sampleFlag, string dstRelFile, double outlierRatio, ICuttingPara initPara,
        int templateDimension, IProgress<IMessage> progress)
    {
        var anchor = initPara ?? MachiningProject?.Workpiece?.CuttingPara;
        var para = MillingTraining.GatherAndGetUpdate(TimeMapping.StepToTimeShotListDictionary, ClStrip, anchor,
            sampleFlag, outlierRatio, MachiningSession?.MillingCycleDivisionNum ?? 1, progress, PlayerCancellationToken);
        if (para == null)
            return false;
        var path = ResolvePath(dstRelFile, PathAccess.Write);
        para.MakeXmlSource(Path.GetDirectoryName(path), Path.GetFileName(path), false).Save(path);
        return true;
    }

    /// <summary>Fits again from the workpiece's current cutting parameter.</summary>
    public bool ReTrainMillingPara(SampleFlag sampleFlag, string dstRelFile, double outlierRatio, IProgress<IMessage> progress)
        => TrainMillingPara(sampleFlag, dstRelFile, outlierRatio, MachiningProject?.Workpiece?.CuttingPara, 1, progress);

    #endregion

    #region Tool angles

    private MillingTool MillingToolOf(int toolId)
        => MachiningToolHouse?.TryGetValue(toolId, out var tool) == true && tool is MillingTool milling
            ? milling
            : throw new ArgumentException($"Tool {toolId} is not a milling tool of the tool house.", nameof(toolId));

    public double GetToolSetupAngle_deg(int toolId) => MillingToolOf(toolId).SetupAngle_deg;

    public void SetToolSetupAngle_deg(int toolId, double angle_deg) => MillingToolOf(toolId).SetupAngle_deg = angle_deg;

    public double GetUniformFlutingOffsetAngle_deg(int toolId)
        => MillingToolOf(toolId).Cutter is MillingCutter { Fluting: UniformFluting fluting } ? fluting.BaselineOneContour.FluteOffsetAngle_deg : double.NaN;

    public void SetUniformFlutingOffsetAngle_deg(int toolId, double angle_deg)
    {
        if (MillingToolOf(toolId).Cutter is MillingCutter { Fluting: UniformFluting fluting })
            fluting.BaselineOneContour.FluteOffsetAngle_deg = angle_deg;
    }

    public double GetStickMachiningToolObservationHeight_mm(int toolId) => MillingToolOf(toolId).ObservationHeightFromToolTip;

    public void SetStickMachiningToolObservationHeight_mm(int toolId, double height_mm) => MillingToolOf(toolId).ObservationHeightFromToolTip = height_mm;

    #endregion
}

/// <summary>The mark-ingress demands an estimate queues for a later retry; nothing queues them here.</summary>
internal sealed class MarkIngressDemands(IProgress<IMessage> progress)
{
    public IProgress<IMessage> Progress { get; } = progress;

    public bool QueuedAny() => false;
}
