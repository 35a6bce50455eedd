/*
 * Runs the online setup-angle workflow for one milling tool and also holds the step-key absence
 * cache and step refresh helpers of the project service. RunSetupAngleOnline first waits for
 * machining acts and time mapping to settle. It then picks the first contact window of the tool
 * from a step snapshot, widens it over nearby steps of the same tool, and maps the shot file onto
 * those steps. It estimates the angle from the mapped steps and then reports it, refuses it, skips
 * a tiny change or applies it to the tool. Every exit goes through Done, which prefixes the note
 * with the window text. Only an applied run hands back a PendingStepPhysicsRecompute, whose
 * outcome OverlayAndDiagnose later folds into the same result.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Mapping;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;
using Hi.MachiningSteps;
using Hi.MillingForces.Training;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    /// <summary>
    /// Online setup-angle workflow on the loaded project: select the first contact window,
    /// map the shot file onto it, estimate, and apply the estimate to the tool.
    /// </summary>
    private SetupAngleOnlineResult RunSetupAngleOnline(
        SetupAngleOnlineResult result, int toolId, int fromStepIndex,
        IProgress<IMessage> messageProgress,
        CancellationToken cancellationToken,
        out PendingStepPhysicsRecompute pendingRecompute)
    {
        // Assigned first so that every early return leaves the out value null; only the applied
        // path at the end replaces it.
        pendingRecompute = null;
        SetupAngleOnlineRequest request = result.Request;
        // An invalid request stops the run before any project state is read or waited on.
        if (!ValidateSetupAngleRequest(request, messageProgress))
            return Done(result, SetupAngleOnlineTexts.RequestInvalid);

        // Read once into a local so the null check and the busy check below test the same session
        // object.
        var session = MachiningSession;
        if (session is null || ClStrip is null)
        {
            if (messageProgress is not null)
                MessageUtil.SystemError(messageProgress, SetupAngleOnlineTexts.Pipeline, SetupAngleOnlineTexts.NoProjectLoaded);
            return Done(result, SetupAngleOnlineTexts.NoProjectLoadedNote);
        }

        // the NC run must have finished: the shots of a live run are incomplete
        if (session.IsRunningNcLinesOnOtherThreads)
        {
            if (messageProgress is not null)
                MessageUtil.SystemError(messageProgress, SetupAngleOnlineTexts.NcRunBusy, SetupAngleOnlineTexts.NcRunBusyMessage);
            return Done(result, SetupAngleOnlineTexts.NcRunBusyNote);
        }

        // Announces the run with the tool, the requested contact seconds, the start step and the
        // shot file before any waiting begins.
        if (messageProgress is not null)
            MessageUtil.SystemProgressFmt(messageProgress, SetupAngleOnlineTexts.Run,
                $"{toolId}号工具の設定角を求めます （待機{request.ContactSeconds}秒, "
                + $"開始工程{fromStepIndex}, シコット:{request.ShotRelFile}）");

        // Order matters: pending machining acts are awaited, then cancellation is checked, then
        // the mapping tasks are awaited, so the step snapshot below reflects finished work.
        MachiningActRunner.WaitAll();
        cancellationToken.ThrowIfCancellationRequested();
        WaitMappingTask(cancellationToken);

        // Snapshot of each pose's machining step, with null entries for null poses; the list index
        // is used as the step number both here and as the key of the time-shot dictionary.
        List<MachiningStep> steps = ClStrip.StripPosesThreadSafeSelect(p => p?.MachiningStep);
        // Result.Window is still unset until the next line, so an exception raised here leaves
        // Done's window text unknown.
        FirstContactWindow window = SelectFirstContactWindow(steps, toolId, request.ContactSeconds, fromStepIndex);
        result.Window = window;
        // No contact at all means nothing can be mapped, and the tool's setup angle is left
        // unchanged.
        if (!window.HasContact)
        {
            if (messageProgress is not null)
                MessageUtil.SystemErrorFmt(messageProgress, SetupAngleOnlineTexts.Window,
                    $"{toolId}号工具が工程{fromStepIndex}から突入に達しません "
                    + $"（工程{steps.Count}まで走査。設定角をそのままにしました）");
            return Done(result, SetupAngleOnlineTexts.WindowNotReachedMessage);
        }
        // Contact that falls short of the requested seconds only warns; the run goes on and
        // applies any estimate it finds.
        if (!window.Reached && messageProgress is not null)
            MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.Window,
                $"{window.ResolvedToolId}号工具の最初の工程が{window.Accumulated.TotalSeconds}秒です "
                + $"（要求{request.ContactSeconds}秒・工程{window.TouchedStepNum}個・工程{fromStepIndex}から）。"
                + "ある程度の突入と見て、求まった値があれば適用します");

        // ---- map ----
        Range<int> mappingSection = new Range<int>(window.FirstStepIndex, window.LastStepIndex);
        // The widened range is only used for mapping and for the estimation stride; the
        // mapped-step count below still covers just the original window.
        Range<int> mapTargets = EnsureWindowInclusionForTool(steps, mappingSection, window.ResolvedToolId);

        MapShotFileOntoSteps(
            shotRelFile: request.ShotRelFile,
            stepSection: mapTargets,
            toolId: window.ResolvedToolId,
            cycleSamplingMode: request.CycleSamplingMode,
            steps: steps,
            messageProgress: messageProgress,
            cancellationToken: cancellationToken);

        // Counts the original window steps that carry shots after mapping, e.g. window 10-14 with
        // shots on 10, 11 and 13 gives 3.
        result.MappedStepNum = 0;
        for (int sn = mappingSection.Min; sn <= mappingSection.Max; sn++)
        {
            if (TimeMapping.StepToTimeShotListDictionary.ContainsKey(sn))
                result.MappedStepNum++;
        }
        // With zero mapped steps there is nothing to estimate, so the run stops before calling
        // EstimateSetupAngle.
        if (result.MappedStepNum == 0)
        {
            if (messageProgress is not null)
                MessageUtil.SystemErrorFmt(messageProgress, SetupAngleOnlineTexts.Map,
                    $"{window.ResolvedToolId}号工具の工程 {mappingSection.Min}-{mappingSection.Max} にシコットが1個も載りません（シコットF：{request.ShotRelFile}）。"
                    + "シコットF・シコット参照値を合わせる値（相対Z座標・旋回角）をご確認ください");
            return Done(result, SetupAngleOnlineTexts.MapProducedUsableShots);
        }

        // ---- estimate ----
        var strideSet = new HashSet<int>();
        // The stride set keeps only the widened-range steps that exist in the snapshot and belong
        // to the resolved tool, so steps of other tools inside the range are left out of the
        // estimate.
        for (var sn = mapTargets.Min; sn <= mapTargets.Max; sn++)
        {
            if (sn < steps.Count && steps[sn]?.ToolId == window.ResolvedToolId)
                strideSet.Add(sn);
        }
        var markDemands = new MarkIngressDemands(messageProgress);
        // Estimation may return estimates for several tools; only the one whose ToolId matches the
        // resolved tool is kept, or null when none does.
        SetupAngleEstimate estimate = EstimateSetupAngle(request.SampleFlags, request.OutlierRatio,
            request.DstRelFile, cancellationToken, markDemands, request.KnownPara, strideSet)
            .FirstOrDefault(e => e.ToolId == window.ResolvedToolId);
        result.Estimate = estimate;
        // A missing estimate together with queued ingress demands is reported as a deferred retry
        // rather than a failure.
        if (estimate is null && markDemands.QueuedAny())
        {
            DiagnoseMarkIngressOutcome(messageProgress, window.ResolvedToolId);
            return Done(result, SetupAngleOnlineTexts.MarkIngressDeferredRetryMessage);
        }
        // A missing estimate with nothing queued is reported as an estimation failure, together
        // with the mapped count and the window range.
        if (estimate is null)
        {
            if (messageProgress is not null)
                MessageUtil.SystemErrorFmt(messageProgress, SetupAngleOnlineTexts.Estimate,
                    $"工具{window.ResolvedToolId} 設定角: 推定に失敗（工程 {result.MappedStepNum}/{mappingSection.Min}-{mappingSection.Max}）");
            return Done(result, SetupAngleOnlineTexts.NoScatterObjectsWithSpindleFeedReadout);
        }

        // ---- report only ----
        if (!request.ApplyToTool && estimate.AngleFromFourierFit)
        {
            if (messageProgress is not null)
                MessageUtil.SystemSuccessFmt(messageProgress, SetupAngleOnlineTexts.EstimateFourier,
                    FormattableStringFactory.Create(SetupAngleOnlineTexts.EstimateFourierFormat, new object[]
                    {
                        window.ResolvedToolId, estimate.Angle_deg, estimate.Period_deg,
                        window.Accumulated.TotalSeconds, mappingSection.Min, mappingSection.Max
                    }));
            return Done(result, SetupAngleOnlineTexts.NotAppliedNote);
        }
        // Report-only mode for a non-Fourier estimate also reports the used and total step counts,
        // the contrast and the scatter.
        if (!request.ApplyToTool)
        {
            if (messageProgress is not null)
                MessageUtil.SystemSuccessFmt(messageProgress, SetupAngleOnlineTexts.EstimateOnly,
                    FormattableStringFactory.Create(SetupAngleOnlineTexts.EstimateOnlyFormat, new object[]
                    {
                        window.ResolvedToolId, estimate.Angle_deg, estimate.Period_deg,
                        window.Accumulated.TotalSeconds, mappingSection.Min, mappingSection.Max,
                        estimate.UsedStepNum, estimate.StepNum, estimate.Contrast, estimate.Scatter_deg
                    }));
            return Done(result, SetupAngleOnlineTexts.NotAppliedNote);
        }

        // ---- safety gate ----
        string refusal = SetupAngleEstimation.GetApplyRefusal(estimate, request.MaxScatterToApply_deg);
        if (refusal is not null)
        {
            result.RefusalReason = refusal;
            // The alternative hint is given only for a scale-fixed, non-Fourier estimate that has
            // an alternative angle and a readable current tool angle.
            if (estimate.ScaleFixed && !double.IsNaN(estimate.AlternativeAngle_deg)
                && !estimate.AngleFromFourierFit
                && TryGetToolSetupAngle(window.ResolvedToolId, out double current_deg))
            {
                int sign = SetupAngleEstimation.RotationSignConvention;
                // Both candidates are absolute tool angles in [0, 360), e.g. current 350 with sign
                // +1 and angle 20 gives 10.
                double candidate_deg = WrapDegrees(current_deg + sign * estimate.Angle_deg);
                double alternative_deg = WrapDegrees(current_deg + sign * estimate.AlternativeAngle_deg);
                if (messageProgress is not null)
                    MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.RefusedAlternative,
                        FormattableStringFactory.Create(SetupAngleOnlineTexts.RefusedAlternativeFormat, new object[]
                        {
                            window.ResolvedToolId, estimate.Angle_deg, refusal,
                            candidate_deg, alternative_deg, candidate_deg
                        }));
            }
            else if (messageProgress is not null)
                MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.Refused,
                    FormattableStringFactory.Create(SetupAngleOnlineTexts.RefusedFormat, new object[]
                    {
                        window.ResolvedToolId, estimate.Angle_deg, refusal
                    }));
            return Done(result, SetupAngleOnlineTexts.RefusedNotePrefix + refusal);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A non-positive period is treated as a full turn of 360 degrees.
        double period_deg = estimate.Period_deg > 0d ? estimate.Period_deg : 360d;
        double delta = SetupAngleEstimation.RotationSignConvention * estimate.Angle_deg;
        // Wraps delta into [-period/2, period/2): with period 90, delta 100 becomes 10 and delta
        // -50 becomes 40, so a shift of one whole period counts as no change.
        delta -= period_deg * Math.Floor((delta + period_deg / 2d) / period_deg);
        // A wrapped change smaller than the minimum is reported as done without touching the tool,
        // and no recompute is scheduled.
        if (Math.Abs(delta) < SetupAngleEstimation.MinDeltaToApply_deg)
        {
            if (messageProgress is not null)
                MessageUtil.SystemSuccessFmt(messageProgress, SetupAngleOnlineTexts.SmallDelta,
                    FormattableStringFactory.Create(SetupAngleOnlineTexts.SmallDeltaFormat, new object[]
                    {
                        window.ResolvedToolId, delta, period_deg, SetupAngleEstimation.MinDeltaToApply_deg
                    }));
            return Done(result, SetupAngleOnlineTexts.SmallDeltaNotePrefix + delta.ToString("0.###") + SetupAngleOnlineTexts.SmallDeltaNoteSuffix);
        }

        // ---- apply ----
        if (!TryApplySetupAngleEstimate(estimate, messageProgress, out double delta_deg))
        {
            result.RefusalReason = SetupAngleOnlineTexts.MillingToolRejected;
            return Done(result, result.RefusalReason);
        }
        result.Applied = true;
        result.AppliedDelta_deg = delta_deg;
        // The recompute is only created here and returned to the caller, so the physics values are
        // not refreshed inside this method.
        pendingRecompute = new PendingStepPhysicsRecompute(this, null, messageProgress, cancellationToken);

        return Done(result, SetupAngleOnlineTexts.AppliedNotePrefix + delta_deg.ToString("0.###") + SetupAngleOnlineTexts.AppliedNoteSuffix);
    }

    /// <summary>
    /// Builds the note as the window text, or the unknown-window text when result.Window is null,
    /// then the separator and the given note; it sets result.Note and returns the same object.
    /// </summary>
    private static SetupAngleOnlineResult Done(SetupAngleOnlineResult result, string note)
    {
        result.Note = (result.Window?.ToString() ?? SetupAngleOnlineTexts.WindowUnknown) + SetupAngleOnlineTexts.NoteSeparator + note;
        return result;
    }

    /// <summary>
    /// Records the recompute outcome on <paramref name="result"/> and reports it.
    /// </summary>
    private SetupAngleOnlineResult OverlayAndDiagnose(SetupAngleOnlineResult result, StepPhysicsRecomputeResult recompute,
        IProgress<IMessage> messageProgress)
    {
        // A null recompute result is treated as if the recompute had thrown.
        result.Recompute = recompute ?? Recompute(StepPhysicsRecomputeOutcome.Threw);

        // Expects Window and Estimate to be set, as they are when RunSetupAngleOnline reaches the
        // apply step; the branches below read both without null checks.
        FirstContactWindow window = result.Window;
        var estimate = result.Estimate;
        double delta = result.AppliedDelta_deg;

        // A missing project means no physics values were updated, and this is reported as a
        // warning with the end step of the recompute.
        if (result.Recompute.Outcome == StepPhysicsRecomputeOutcome.NoProject)
        {
            if (messageProgress is not null)
                MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.Recompute,
                    $"ツール{window.ResolvedToolId}（{delta:+0.###;-0.###;0}°）: 物理値を再計算できません（プロジェクト未ロード）。物理値は更新していません（工程{result.Recompute.EndStepIndex}）");
            return Done(result, SetupAngleOnlineTexts.AppliedNotePrefix + delta.ToString("0.###") + SetupAngleOnlineTexts.RecomputeNoProjectNoteSuffix);
        }
        // An unavailable cycle period and a thrown recompute share one warning, which names the
        // outcome.
        if (result.Recompute.Outcome is StepPhysicsRecomputeOutcome.CyclePeriodUnavailable or StepPhysicsRecomputeOutcome.Threw)
        {
            if (messageProgress is not null)
                MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.Recompute,
                    $"ツール{window.ResolvedToolId}（{delta:+0.###;-0.###;0}°, {window.Accumulated.TotalSeconds}秒, 工程{window.FirstStepIndex}-{window.LastStepIndex}）: 物理値を再計算できません（{result.Recompute.Outcome}）");
            return Done(result, SetupAngleOnlineTexts.AppliedNotePrefix + delta.ToString("0.###")
                + SetupAngleOnlineTexts.RecomputeOutcomeNoteSeparator + result.Recompute.Outcome + SetupAngleOnlineTexts.RecomputeFailedNoteSuffix);
        }
        // A Fourier-fit estimate is reported with the recompute range and force step count, but
        // without the candidate statistics used in the final branch.
        if (estimate.AngleFromFourierFit)
        {
            if (messageProgress is not null)
                MessageUtil.SystemSuccessFmt(messageProgress, SetupAngleOnlineTexts.Recompute,
                    $"ツール{window.ResolvedToolId}（{delta:+0.###;-0.###;0}°, {window.Accumulated.TotalSeconds}秒, 工程{window.FirstStepIndex}-{window.LastStepIndex}, Fourier½ 2倍フィット）: 物理値を再計算（{result.Recompute.Outcome}, 工程{result.Recompute.BeginStepIndex}-{result.Recompute.EndStepIndex}, 力抽出{result.Recompute.ForceStepCount}）");
            return Done(result, SetupAngleOnlineTexts.AppliedNotePrefix + delta.ToString("0.###")
                + SetupAngleOnlineTexts.RecomputeOutcomeNoteSeparator + result.Recompute.Outcome);
        }
        if (messageProgress is not null)
            MessageUtil.SystemSuccessFmt(messageProgress, SetupAngleOnlineTexts.Recompute,
                $"ツール{window.ResolvedToolId}（{delta:+0.###;-0.###;0}°, {window.Accumulated.TotalSeconds}秒, 工程{window.FirstStepIndex}-{window.LastStepIndex}）: 候補{estimate.UsedStepNum}/{estimate.StepNum} コントラスト{estimate.Contrast:0.0}, スキャッター{estimate.Scatter_deg:0.0}°, 物理値を再計算（{result.Recompute.Outcome}, 工程{result.Recompute.BeginStepIndex}-{result.Recompute.EndStepIndex}, 力抽出{result.Recompute.ForceStepCount}）");
        return Done(result, SetupAngleOnlineTexts.AppliedNotePrefix + delta.ToString("0.###")
            + SetupAngleOnlineTexts.RecomputeOutcomeNoteSeparator + result.Recompute.Outcome);
    }

    /// <summary>
    /// Waits for the session's mapping task and the time mapping to finish.
    /// </summary>
    private void WaitMappingTask(CancellationToken cancellationToken)
    {
        // A missing or already finished map task is not waited on.
        Task mapTask = SessionShell?.MapTask;
        if (mapTask is not null && !mapTask.IsCompleted)
        {
            try
            {
                // A faulted map task surfaces as AggregateException and is swallowed, so the run
                // still goes on to the time mapping wait; a cancelled token makes Wait throw
                // OperationCanceledException, which is not caught here.
                mapTask.Wait(cancellationToken);
            }
            catch (AggregateException)
            {
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The time mapping has its own wait, done only after the session map task so that mapping
        // it queues is included.
        TimeMapping?.WaitMapping(cancellationToken);
    }

    /// <summary>
    /// Scans the steps from <paramref name="fromStepIndex"/> and lets the window observe each step
    /// until it reports that its contact window is closed.
    /// </summary>
    public static FirstContactWindow SelectFirstContactWindow(
        IReadOnlyList<MachiningStep> steps, int toolId,
        double contactSeconds, int fromStepIndex)
    {
        // The window holds all state; this method only feeds it steps in index order.
        var window = new FirstContactWindow(toolId, TimeSpan.FromSeconds(contactSeconds), fromStepIndex);
        // A negative start index is clamped to 0, and a start past the end feeds no steps, leaving
        // the window with no contact.
        for (int sn = Math.Max(0, fromStepIndex); sn < steps.Count; sn++)
        {
            var step = steps[sn];
            // Null steps are skipped; the step's own StepIndex is passed rather than the loop
            // index, and Observe returning true ends the scan.
            if (step is not null && window.Observe(step.StepIndex, step.ToolId, step.IsTouched, step.StepDuration))
                break;
        }
        return window;
    }

    /// <summary>
    /// Maps the shot file's shots onto the steps of <paramref name="stepSection"/> only and returns
    /// the number of steps in the section that carry shots afterwards.
    /// </summary>
    public int MapShotFileOntoSteps(
        string shotRelFile, Range<int> stepSection, int toolId,
        StepTimeShotUtil.CycleSamplingMode cycleSamplingMode,
        IReadOnlyList<MachiningStep> steps,
        IProgress<IMessage> messageProgress,
        CancellationToken cancellationToken)
    {
        // Read once so a concurrent swap of these properties cannot change the objects between the
        // checks and the mapping.
        TimeMapping timeMapping = TimeMapping;
        ClStrip clStrip = ClStrip;
        // A section that is empty, reversed, negative or past the end of the step list maps
        // nothing and returns 0.
        if (timeMapping is null || clStrip is null || steps is null
            || stepSection.Min < 0 || stepSection.Max < stepSection.Min || stepSection.Max >= steps.Count)
            return 0;

        // fresh per run and section: drop the shot file from the mapping cache and every step in the section
        timeMapping.EvictTimeShotFile(shotRelFile);
        // Clearing the section's entries means the count returned at the end reflects only shots
        // mapped in this call.
        for (int sn = stepSection.Min; sn <= stepSection.Max; sn++)
            timeMapping.StepToTimeShotListDictionary.TryRemove(sn, out _);

        // Any step from 0 up to the section end that has an actual timecode switches the whole
        // section to mapping by actual time.
        bool actualTimecodes = steps.Take(stepSection.Max + 1).Any(s => s?.ActualTimecode is not null);
        if (actualTimecodes)
        {
            timeMapping.MapSeriesByActualTime(
                shotRelFile, cycleSamplingMode, clStrip,
                messageProgress, cancellationToken,
                stepSection, null);
        }
        else
        {
            // Without actual timecodes, each maximal run of consecutive steps for which
            // HasShotTime holds becomes one bank mapped on its own. For example, with section
            // 10-15 and shot time on 11, 12 and 14, the banks are 11-12 and 14-14.
            int separatedBanks = 0;
            int stepIndex = stepSection.Min;
            while (stepIndex <= stepSection.Max)
            {
                if (!HasShotTime(steps[stepIndex], cycleSamplingMode, toolId))
                {
                    // Steps without shot time are skipped and never mapped.
                    stepIndex++;
                    continue;
                }
                int first = stepIndex;
                while (stepIndex + 1 <= stepSection.Max
                    && HasShotTime(steps[stepIndex + 1], cycleSamplingMode, toolId))
                    stepIndex++;
                // Records the bank's last step and moves past it, so the outer loop resumes after
                // the bank.
                int last = stepIndex++;

                // A bank spans from its first step's begin timecode to its last step's begin
                // timecode plus that step's shot duration.
                var begin = steps[first].MachineMotionStep.BeginTimecode;
                var end = steps[last].MachineMotionStep.BeginTimecode
                    + TimeSpan.FromSeconds(ShotDuration_s(steps[last], cycleSamplingMode, toolId));
                timeMapping.Map(
                    new Range<int>(first, last),
                    new FileTimecodeSection(shotRelFile, begin, end),
                        cycleSamplingMode, clStrip, messageProgress,
                        cancellationToken);
                separatedBanks++;
            }

            // Only reports when no step of the section had shot time; the count of mapped steps is
            // still returned below.
            if (separatedBanks == 0 && messageProgress is not null)
                MessageUtil.SystemErrorFmt(messageProgress, SetupAngleOnlineTexts.Map,
                    $"工具{toolId}の "
                        + $"工程 {stepSection.Min}-{stepSection.Max} の 時刻 に シコット が載らないシコットファイルです。"
                        + "シコットF・工具指定 が正しいかご確認ください");
        }

        // Mapping can finish in the background, so the count is taken only after waiting for it.
        timeMapping.WaitMapping(cancellationToken);
        return MappedInSection();

        int MappedInSection()
        {
            var mappedInSection = 0;
            for (int sn = stepSection.Min; sn <= stepSection.Max; sn++)
            {
                if (timeMapping.StepToTimeShotListDictionary.ContainsKey(sn))
                    mappedInSection++;
            }
            return mappedInSection;
        }
    }

    /// <summary>
    /// Widens <paramref name="section"/> over the neighbouring steps of <paramref name="toolId"/>
    /// that lie within <see cref="SetupAngleFourierFit.IdleSpan_s"/> of the section's edges.
    /// </summary>
    static Range<int> EnsureWindowInclusionForTool(
        IReadOnlyList<MachiningStep> steps, Range<int> section, int toolId)
    {
        // A non-positive or NaN idle span disables widening, as do an out-of-range section and a
        // null motion step at either edge.
        double idleSpan_s = SetupAngleFourierFit.IdleSpan_s;
        if (steps is null || !(idleSpan_s > 0d) || section.Min < 0 || section.Max >= steps.Count)
            return section;
        MachineMotionStep firstMotion = steps[section.Min]?.MachineMotionStep;
        if (firstMotion is null)
            return section;
        MachineMotionStep lastMotion = steps[section.Max]?.MachineMotionStep;
        if (lastMotion is null)
            return section;

        // The bounds grow one step at a time, but each candidate is timed against the original
        // edge motions rather than the last step added.
        int doneLow = section.Min;
        int doneHigh = section.Max;

        // Grows downward while the preceding step passes IsAdjacentToolStep and its begin lies
        // within the idle span of the first edge's begin. For example, with a span of 2 s and an
        // edge at 100 s, a step beginning at 98.5 s joins while one at 97.9 s stops the growth.
        while (doneLow > 0 && IsAdjacentToolStep(steps[doneLow - 1], firstMotion, toolId)
            && (firstMotion.BeginTimecode - steps[doneLow - 1].MachineMotionStep.BeginTimecode).TotalSeconds <= idleSpan_s)
            doneLow--;
        // Grows upward the same way, comparing end timecodes against the last edge's end timecode.
        while (doneHigh + 1 < steps.Count && IsAdjacentToolStep(steps[doneHigh + 1], lastMotion, toolId)
            && (steps[doneHigh + 1].MachineMotionStep.EndTimecode - lastMotion.EndTimecode).TotalSeconds <= idleSpan_s)
            doneHigh++;
        return new Range<int>(doneLow, doneHigh);
    }

    /// <summary>
    /// Apply the estimate to the tool: <c>SetupAngle = SetupAngle + delta_deg</c> (mod 360).
    /// Returns false when the tool is not in the house, is not a milling tool, or the estimate is unusable.
    /// </summary>
    public bool TryApplySetupAngleEstimate(
        SetupAngleEstimate estimate, IProgress<IMessage> messageProgress, out double delta_deg)
    {
        delta_deg = 0;
        // An estimate that is null, not successful or has a NaN angle is rejected before any tool
        // lookup.
        if (estimate is null || !estimate.Succeeded || double.IsNaN(estimate.Angle_deg))
            return false;

        double delta = SetupAngleEstimation.RotationSignConvention * estimate.Angle_deg;
        // Only a MillingTool whose cutter is a MillingCutter can take the new angle; any other
        // tool, or a missing tool house, gives null.
        var tool = MachiningToolHouse?.TryGetValue(estimate.ToolId, out var t) == true
                   && t is MillingTool { Cutter: MillingCutter } mt ? mt : null;
        if (tool is null)
        {
            if (messageProgress is not null)
                MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.AngleApply,
                    $"工具{estimate.ToolId} 設定角: 適用先工具不明（処理中映像ファイル入力・ClStrip接続中のみ適用可）");
            return false;
        }

        double old = tool.SetupAngle_deg;
        // The new angle is kept in [0, 360), e.g. 350 plus 20 becomes 10.
        double updated = WrapDegrees(old + delta);
        tool.SetupAngle_deg = updated;
        if (messageProgress is not null)
            MessageUtil.SystemSuccessFmt(messageProgress, SetupAngleOnlineTexts.AngleApply,
                $"工具{estimate.ToolId} 設定角: {old}° → {updated}°（処理中映像推定 {estimate.Angle_deg:+.##;-.##;0}°, 周期 {estimate.Period_deg}°）");

        // Only Fourier-fit estimates can write the holder zero azimuth; the other branches below
        // only send messages.
        if (estimate.AngleFromFourierFit)
        {
            if (messageProgress is not null)
                MessageUtil.SystemMessageFmt(messageProgress, SetupAngleOnlineTexts.Fit,
                    $"工具{estimate.ToolId} 設定角は高調波フィットの2倍周期候補 {estimate.FourierFitToolIds} から採用 "
                    + $"（適用前 {WrapDegrees(old + SetupAngleEstimation.RotationSignConvention * estimate.AngleBeforeFourierFit_deg)}°）");
            // The azimuth is written only when it was not taken from the tool, is finite and has a
            // non-empty stand, and it is stamped with the current UTC time.
            if (!estimate.HolderZeroAzimuthFromTool
                && double.IsFinite(estimate.HolderZeroAzimuth_deg)
                && !string.IsNullOrEmpty(estimate.HolderZeroAzimuthStand))
            {
                tool.HolderZeroAzimuth_deg = estimate.HolderZeroAzimuth_deg;
                tool.HolderZeroAzimuthDate = DateTime.UtcNow;
                tool.HolderZeroAzimuthStand = estimate.HolderZeroAzimuthStand;
                if (messageProgress is not null)
                    MessageUtil.SystemMessageFmt(messageProgress, SetupAngleOnlineTexts.RunHolder,
                        $"工具{estimate.ToolId} ホルダー 0°方位: {estimate.HolderZeroAzimuth_deg}° をツールに記録（{estimate.TransverseChannels} から推定）");
            }
        }
        else if (estimate.ScaleFixed && !double.IsNaN(estimate.AlternativeAngle_deg)
            && estimate.CandidatePickedAtTorqueTiming)
        {
            if (messageProgress is not null)
                MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.TorqueTimed,
                    $"工具{estimate.ToolId} →{estimate.FluteNum} 本の60..840類で 溝 {estimate.TorqueTimedResidualRatio:0.####}（{SetupAngleEstimation.MinTorqueTimedResidualRatioToApply}以上）と "
                    + $"時期余裕 {estimate.TorqueTimingMargin_deg:0.#}°（{SetupAngleEstimation.MinTorqueTimingMarginToApply_deg:0.#}°以上）が保たれ、トルク畦点と {estimate.TorqueTimedOwnShift_deg:0.#}°（{SetupAngleEstimation.MaxTorqueTimedOwnShiftToApply_deg}°超）ずれる候補でした。"
                    + $"適用で残るコーナーヨウセキ残差が加工点にも残る角度です。(適用値 {WrapDegrees(old + SetupAngleEstimation.RotationSignConvention * estimate.AlternativeAngle_deg)}°)");
        }
        else if (estimate.ScaleFixed && !double.IsNaN(estimate.AlternativeAngle_deg) && messageProgress is not null)
            MessageUtil.SystemWarningFmt(messageProgress, SetupAngleOnlineTexts.TorqueTimed,
                $"工具{estimate.ToolId} コーナーヨウセキ数 {estimate.FluteNum}歯の60..840類で 設定角の決定候補は {WrapDegrees(old + SetupAngleEstimation.RotationSignConvention * estimate.AlternativeAngle_deg)}° — 未判別の設定角縁として扱いません");

        // The returned delta is the rotation-signed estimate angle, not the wrapped difference
        // between the old and new angles.
        delta_deg = delta;
        return true;
    }

    /// <summary>
    /// Maps any finite angle into [0, 360) by subtracting whole turns: 370 becomes 10 and -30
    /// becomes 330.
    /// </summary>
    private static double WrapDegrees(double angle_deg)
        => angle_deg - 360d * Math.Floor(angle_deg / 360d);

    private bool TryGetToolSetupAngle(int toolId, out double setupAngle_deg)
    {
        // NaN marks the failure case, so the out value is never a usable angle when false is
        // returned.
        setupAngle_deg = double.NaN;
        // The same milling-tool test as TryApplySetupAngleEstimate, so a tool readable here is
        // also one the apply step accepts.
        if (MachiningToolHouse?.TryGetValue(toolId, out var t) != true
            || t is not MillingTool { Cutter: MillingCutter } tool)
            return false;
        setupAngle_deg = tool.SetupAngle_deg;
        return true;
    }

    /// <summary>
    /// Lazily built: a volatile read serves the cached value, and only when none exists is it
    /// rebuilt under the lock and read again.
    /// </summary>
    public StepKeyAbsence StepKeyAbsence
    {
        get
        {
            var absence = Volatile.Read(ref stepKeyAbsence);
            if (absence is not null)
                return absence;
            RefreshStepKeyAbsence();
            return Volatile.Read(ref stepKeyAbsence);
        }
    }

    /// <summary>
    /// Absent keys always come from the current absence, so reading them may trigger the first
    /// build.
    /// </summary>
    internal IReadOnlySet<string> AbsentStepKeys => StepKeyAbsence.Keys;

    /// <summary>
    /// A null tree compiles to null; otherwise the tree is compiled against the current absent
    /// keys.
    /// </summary>
    public CompiledStepColorTree CompileStepColorTree(StepColorTree tree)
        => tree?.Compile(AbsentStepKeys);

    /// <summary>
    /// Rebuilds the step-key absence from the current equipment; returns true when the absent keys changed.
    /// </summary>
    private bool RefreshStepKeyAbsence()
    {
        // The lock serialises rebuilds, while readers use volatile reads and never take it.
        lock (stepKeyAbsenceLock)
        {
            var equipment = MachiningEquipment;
            // Without equipment the absence is None; otherwise it is derived from the spindle
            // capability and the setup equipment's capability file, if any.
            var absence = equipment is null
                ? Hi.MachiningSteps.StepKeyAbsence.None
                : Hi.MachiningSteps.StepKeyAbsence.Of(equipment.SpindleCapability, SetupEquipment?.SpindleCapabilityFile);
            var previous = Volatile.Read(ref stepKeyAbsence);
            // An absence equal to the cached one is not stored and reports no change.
            if (absence.IsSameAs(previous))
                return false;
            Volatile.Write(ref stepKeyAbsence, absence);
            // A different absence is always stored, but true is returned only when its key set
            // differs; a null previous value is compared as None.
            return !(previous ?? Hi.MachiningSteps.StepKeyAbsence.None).Keys.SetEquals(absence.Keys);
        }
    }

    /// <summary>
    /// Properties are refreshed before colours.
    /// </summary>
    private void RefreshStepState()
    {
        RefreshStepProperties();
        RefreshStepColors();
    }

    private void RequestStepRefresh()
    {
        // On the player thread the refresh is only flagged as pending and not applied here; on any
        // other thread it is applied at once.
        if (PacePlayer.IsOnPlayerThread)
        {
            stepRefreshPending = true;
            return;
        }
        ApplyStepRefresh();
    }
}
