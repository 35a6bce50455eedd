/*
 * Gathers per-cutter samples for a setup-angle Fourier fit and checks stored estimate records
 * against the conditions they were taken under. GatherZeroUncutSpindle splits the step list into
 * runs of counterclockwise spindle motion at one speed per tool. For each run it collects cut-step
 * samples and idle moment shots, and it estimates a zero azimuth from the angular progression. It
 * then groups tools by holder key and calls SetupAngleFourierFit.Fit once per group.
 * CheckEstimateConsistency reads a '|'-separated key=value record and is used both before and
 * after the fit. The remaining methods apply engagement and sampling policies, updating a
 * TrainingReport or posting messages to the progress sink.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.MillingForces.Fittings;
using Hi.Milling.Engagements;
using Hi.Milling.MillingTools;
using Hi.Mapping;
using Hi.Numerical;
using Hi.Vibrations;

namespace Hi.MillingForces.Training
{
    /// <summary>Orchestrates per-cutter handle fitting across a full run.</summary>
    public static partial class MillingTraining
    {
        /// <summary>All algorithm-driving estimate fields must be constant across the group.</summary>
        /// <returns>A refusal message when the record should be declined, otherwise null (accepted).</returns>
        internal static string CheckEstimateConsistency(
            string record, string field, SampleFlag group,
            vec3d_t direction, double zeroAzimuth_deg,
            IReadOnlyList<string> algorithmSelectorKeys, double[] algorithmSelectorValues)
        {
            // A null or empty record has nothing to contradict, so it is accepted.
            if (string.IsNullOrEmpty(record)) return null;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Every entry must match, and the first mismatching or unparsable entry ends the scan
            // with its refusal.
            foreach (var part in record.Split('|'))
            {
                int eq = part.IndexOf('=');
                // eq <= 0 covers both a missing '=' and an empty key, and either one refuses the
                // record with the parse-failure message.
                if (eq <= 0) return refR.get_s0();
                string key = part.Substring(0, eq);
                string raw = part.Substring(eq + 1);
                if (key == refR.get_s1())
                {
                    // The field value is URI-escaped in the record, so it is unescaped before the
                    // ordinal comparison. A null field is compared against the same default text
                    // used for a cutter without a holder id.
                    string val = System.Uri.UnescapeDataString(raw);
                    if (!string.Equals(val, field ?? refR.get_s2(), StringComparison.Ordinal))
                        return refR.get_s10() + val + refR.get_s11() + field + refR.get_s12();
                }
                else if (key == refR.get_s4())
                {
                    // The group is compared through its ToString text, so the record must hold
                    // exactly that spelling.
                    if (!string.Equals(raw, group.ToString(), StringComparison.Ordinal))
                        return refR.get_s13() + raw + refR.get_s14() + group;
                }
                else if (key == refR.get_s17())
                {
                    if (!double.TryParse(raw, NumberStyles.Float, inv, out double azS))
                        return refR.get_s0();
                    // A NaN zero azimuth means no estimate could be formed, so a stored hand-zero
                    // entry is refused rather than skipped.
                    if (!double.IsFinite(zeroAzimuth_deg)) // no hand to compare: flag it
                        return FormattableString.Invariant($"hand-zero estimate {azS} deg but no finite cutter hand azimuth to compare");
                    // IEEERemainder folds the difference into [-180, 180]. For example, 359.8
                    // against 0.1 gives 359.7, which folds to -0.3 and passes, while a 1-degree
                    // gap refuses. The negated comparison also refuses an infinite or NaN
                    // difference.
                    if (!(Math.Abs(Math.IEEERemainder(azS - zeroAzimuth_deg, 360.0)) <= 0.5))
                        return FormattableString.Invariant($"hand-zero estimate {azS} deg but cutter hand azimuth {zeroAzimuth_deg} deg (mod 360)");
                }
                else if (key == refR.get_s16())
                {
                    // The direction entry must be exactly three comma-separated invariant-culture
                    // numbers.
                    var a = raw.Split(',');
                    if (a.Length != 3
                        || !double.TryParse(a[0], System.Globalization.NumberStyles.Float, inv, out double x)
                        || !double.TryParse(a[1], NumberStyles.Float, inv, out double y)
                        || !double.TryParse(a[2], NumberStyles.Float, inv, out double z))
                        return refR.get_s0();
                    // The stored vector and the current direction agree when their dot product
                    // reaches CosineLimit. A NaN component makes the dot product NaN, and that
                    // refuses the record.
                    if (!(new vec3d_t(x, y, z).Dot(direction) >= CosineLimit))
                        return refR.get_s18();
                }
                else
                {
                    // Any other key must hold a number. If it names a selector case-insensitively,
                    // it must nearly equal that selector's value. Keys that match no selector are
                    // accepted unchecked.
                    if (!double.TryParse(raw, System.Globalization.NumberStyles.Float, inv, out double got)) return refR.get_s0();
                    // A null list skips the check, and the loop stops at the shorter of the two
                    // lists.
                    for (int i = 0; algorithmSelectorKeys != null && algorithmSelectorValues != null
                                    && i < algorithmSelectorKeys.Count && i < algorithmSelectorValues.Length; i++)
                        if (string.Equals(algorithmSelectorKeys[i], key, StringComparison.OrdinalIgnoreCase)
                            && !NearlyEqualComparer.Equals(got, algorithmSelectorValues[i]))
                            return FormattableString.Invariant(
                                $"{key} estimate {got * 180.0 / Math.PI:0.########} deg but cutter {key} {algorithmSelectorValues[i] * 180.0 / Math.PI:0.########} deg");
                }
            }
            // Reached only when no entry refused.
            return null;
        }
        /// <summary>
        /// Builds one SetupAngleFourierFitTool per cutter in ascending ToolId order, fills its
        /// stretches from cycles of consecutive steps, fits each holder group, and writes refusals
        /// and accepted stand text back onto the cutters' estimates. Cancellation is checked
        /// between cutters and between groups.
        /// </summary>
        static void GatherZeroUncutSpindle(List<ValidatableSetupAngleEstimate> allCutters, List<MachiningStep> steps,
            ConcurrentDictionary<int, List<ITimeShot>> shotsById, ConcurrentDictionary<int, SetupAngleStepSamples> setupStepsByStep,
            IReadOnlyList<string> algorithmSelectorKeys, IProgress<IMessage> progress, CancellationToken ct)
        {
            // With no cutters there is nothing to fit and no estimate is touched.
            if (allCutters.Count == 0) return;
            var contributors = allCutters.Select(s => s.ToolId).ToHashSet();
            // Group the contributing cut motion steps into cycles and carry that group's
            // applied speed — a body may contribute two cycles at different speeds.
            var cyclesByTool = new Dictionary<int, List<(double speed_radds, List<int> idx)>>();
            // cur is the open cycle; null means no cycle is open.
            int curTool = -1; double curSpeed = double.NaN; List<int> cur = null;
            for (int sIdx = 0; sIdx < steps.Count; sIdx++)
            {
                var mms = steps[sIdx]?.MachineMotionStep;
                // A step joins a cycle only if its tool contributes and it turns counterclockwise
                // at a positive, finite speed.
                bool ok = mms != null && contributors.Contains(mms.ToolId)
                    && mms.SpindleDirection == SpindleDirection.Counterclockwise
                    && mms.SpindleSpeed_radds > 0.0 && double.IsFinite(mms.SpindleSpeed_radds);
                // The cycle is extended when tool and speed match within a relative 1e-9: 100
                // rad/s and 100.00000005 rad/s differ by 5e-8, which is at most 1e-7, so they
                // join. Any other step closes the cycle, so the same tool appearing again later
                // starts a new cycle.
                if (ok && cur != null && mms.ToolId == curTool
                    && Math.Abs(mms.SpindleSpeed_radds - curSpeed) <= 1e-9 * curSpeed)
                { cur.Add(sIdx); continue; }
                cur = null;
                if (!ok) continue;
                curTool = mms.ToolId; curSpeed = mms.SpindleSpeed_radds;
                cur = new List<int> { sIdx };
                // The stored tuple holds the same list instance as cur, so later cur.Add calls
                // land in it.
                if (!cyclesByTool.TryGetValue(curTool, out var list)) cyclesByTool[curTool] = list = new List<(double, List<int>)>();
                list.Add((curSpeed, cur));
            }
            // Positions of selector keys matching any of three fixed names; these positions pick
            // AccelAxesValues entries for each cut step.
            var algorithmIndices = new List<int>();
            var algorithmKeys = new List<string>();
            if (algorithmSelectorKeys != null)
                for (int i = 0; i < algorithmSelectorKeys.Count; i++)
                {
                    var key = algorithmSelectorKeys[i];
                    if (key != null && (key.Equals(refR.get_s39(), StringComparison.OrdinalIgnoreCase)
                        || key.Equals(refR.get_s40(), StringComparison.OrdinalIgnoreCase)
                        || key.Equals(refR.get_s41(), StringComparison.OrdinalIgnoreCase)))
                    { algorithmIndices.Add(i); algorithmKeys.Add(key); }
                }
            // If a key appears more than once, the last match wins; -1 means the key is absent.
            int azimuthIndex = -1, azimuthCorrectionIndex = -1;
            if (algorithmSelectorKeys != null)
                for (int i = 0; i < algorithmSelectorKeys.Count; i++)
                {
                    if (string.Equals(algorithmSelectorKeys[i], refR.get__keyMachineAzimuth(), StringComparison.OrdinalIgnoreCase)) azimuthIndex = i;
                    else if (string.Equals(algorithmSelectorKeys[i], refR.get__keyMachineAzimuthCorrection(), StringComparison.OrdinalIgnoreCase)) azimuthCorrectionIndex = i;
                }
            var fitGroups = new List<(SetupAngleFourierFitTool tool, string machineKey, vec3d_t direction, double[] algoVals, double zeroAzimuth_deg)>();
            foreach (var s in allCutters.OrderBy(s => s.ToolId))
            {
                ct.ThrowIfCancellationRequested();
                // When the geometry is not a MillingTool, the Mz lead falls back to 0 and the
                // holder key to the default text.
                var mill = s.ToolGeometryElement as MillingTool;
                var tool = new SetupAngleFourierFitTool
                {
                    ToolId = s.ToolId, FluteNum = s.FluteNum,
                    Period_deg = s.Period_deg, TransverseChannel = s.TransverseChannel,
                    MzChannelLead_ms = mill?.MzChannelLead_ms ?? 0.0,
                    Estimate = s.Estimate,
                };
                // These stay NaN/null when the tool has no cut step with setup samples, and later
                // checks use that to skip the tool.
                vec3d_t direction3 = vec3d_t.NaN;
                double[] algoVals = null;
                double zeroAzimuth_rad = double.NaN;
                var progressionDataSeries = new List<double>();
                if (cyclesByTool.TryGetValue(s.ToolId, out var cyclesList))
                    foreach (var (speed, timeSimIdxs) in cyclesList)
                {
                    // A step counts as cut when it has setup samples or its IsTouched is not
                    // false.
                    bool IsCutStep(int i) => setupStepsByStep.ContainsKey(timeSimIdxs[i]) || steps[timeSimIdxs[i]]?.IsTouched != false;
                    // Converts rad/s to Hz: 314.159 rad/s gives 50 Hz.
                    var ss = new SetupAngleStretchSamples { SpindleRate_Hz = speed / (2.0 * Math.PI) };
                    var idleTimeTicks = new List<long>();
                    var idleMx = new List<double>();
                    var idleMy = new List<double>();
                    var idleMz = new List<double>();
                    // Per-step idle headroom: only idle shots inside THIS span count.
                    var idleHeadroom_s = new double[timeSimIdxs.Count];
                    TimeSpan? cycleEnd = null, cycleBegin = null;
                    // The forward pass records seconds since the last cut ended, or infinity
                    // before the first cut.
                    for (int i = 0; i < timeSimIdxs.Count; i++)
                    {
                        var mms = steps[timeSimIdxs[i]].MachineMotionStep;
                        if (IsCutStep(i)) cycleEnd = mms.EndTimecode;
                        idleHeadroom_s[i] = IsCutStep(i) ? 0.0
                            : cycleEnd.HasValue ? Math.Max(0.0, (mms.BeginTimecode - cycleEnd.Value).TotalSeconds)
                            : double.PositiveInfinity;
                    }
                    // The backward pass takes the minimum with seconds until the next cut begins.
                    // Example: a cut ends at 10 s, an idle step runs 10.5–11 s, and the next cut
                    // begins at 12 s, so forward gives 0.5, backward 1.0, and headroom is 0.5.
                    for (int i = timeSimIdxs.Count - 1; i >= 0; i--)
                    {
                        var mms = steps[timeSimIdxs[i]].MachineMotionStep;
                        if (IsCutStep(i)) cycleBegin = mms.BeginTimecode;
                        else if (cycleBegin.HasValue)
                            idleHeadroom_s[i] = Math.Min(idleHeadroom_s[i], Math.Max(0.0, (cycleBegin.Value - mms.EndTimecode).TotalSeconds));
                    }
                    for (int i = 0; i < timeSimIdxs.Count; i++)
                    {
                        var timeSimIdx = timeSimIdxs[i];
                        var step = steps[timeSimIdx];
                        if (setupStepsByStep.TryGetValue(timeSimIdx, out var xx))
                        {
                            ss.Steps.Add(xx);
                            // ??= keeps only the first refusal; any spindle force-speed ratio
                            // other than 1 refuses the tool.
                            if (step.SpindleForceSpeedRatio != 1.0)
                                tool.GatherRefusal ??= refR.get_s19();
                            CalcBaseSpindleAngle(step.MachineMotionStep, out var dir3);
                            var dir = algorithmIndices.Select(j => step.MachineMotionStep.AccelAxesValues[j]).ToArray();
                            // The first sampled cut step of the tool, across all its cycles, fixes
                            // the reference direction and selector values. Later steps must match
                            // both, or the tool gets a gather refusal.
                            if (algoVals == null)
                            {
                                direction3 = dir3; algoVals = dir;
                            }
                            else if (!(dir3.Dot(direction3) >= CosineLimit))
                            {
                                tool.GatherRefusal ??= refR.get_s21();
                            }
                            else if (!dir.SequenceEqual(algoVals, NearlyEqualComparer))
                            {
                                tool.GatherRefusal ??= refR.get_s22();
                            }
                            // The angular correction needs the preceding step, so step 0 adds no
                            // progression datum.
                            if (timeSimIdx > 0)
                            {
                                if (CalcAngularCompensatedCorrection(
                                        steps[timeSimIdx - 1]?.MachineMotionStep,
                                        step.MachineMotionStep,
                                        dir3, azimuthIndex, azimuthCorrectionIndex, out double prevAngle))
                                {
                                    // The first angle becomes the zero, so the series starts at 0
                                    // and holds later angles relative to it, folded into [-π, π].
                                    if (progressionDataSeries.Count == 0)
                                        zeroAzimuth_rad = prevAngle;
                                    progressionDataSeries.Add(Math.IEEERemainder((prevAngle - zeroAzimuth_rad), 2.0 * Math.PI));
                                }
                            }
                        }
                        else if (step is { IsTouched: false } && idleHeadroom_s[i] >= SetupAngleFourierFit.IdleGuard_s && shotsById.TryGetValue(timeSimIdx, out var shots))
                            foreach (var shot in shots)
                            {
                                if (shot is ForceAccelShot fa)
                                {
                                    // Only measured shots are kept; interpolated ones are skipped.
                                    // Ticks and moment components stay index-aligned.
                                    if (!fa.IsInterpolated)
                                    {
                                        idleTimeTicks.Add(fa.Timecode.Ticks);
                                        var m = fa.Moment_Nm;
                                        idleMx.Add(m.x);
                                        idleMy.Add(m.y);
                                        idleMz.Add(m.z);
                                    }
                                }
                            }

                    }
                    // A cycle with no sampled cut step is dropped together with its idle data.
                    if (ss.Steps.Count == 0) continue;
                    ss.IdleTimeTicks = idleTimeTicks.ToArray();
                    ss.IdleMx = idleMx.ToArray();
                    ss.IdleMy = idleMy.ToArray();
                    ss.IdleMz = idleMz.ToArray();
                    tool.Stretches.Add(ss);
                }
                var machineKey = mill?.SmartHolderId ?? refR.get_s2();
                double estimatedAngleZero = double.NaN;
                if (progressionDataSeries.Count > 0)
                {
                    // The estimated zero-azimuth is the angle of the vector sum of the
                    // progression steps, refined by the mean of the deviations near their median.
                    double sumSin = progressionDataSeries.Sum(Math.Sin), sumCos = progressionDataSeries.Sum(Math.Cos);
                    // Circular mean of the progression: for data 0 and 0.02 rad, atan2 gives 0.01.
                    var refinedData_rad = Math.Atan2(sumSin, sumCos);
                    var angularDatum_deviations = progressionDataSeries.Select(x => Math.IEEERemainder(
                        x - refinedData_rad, 2.0 * Math.PI)).ToList();
                    angularDatum_deviations.Sort();
                    // For an even count this picks the upper of the two middle deviations.
                    var datumMedian = angularDatum_deviations[angularDatum_deviations.Count / 2];
                    const double AngularDatumWindow_rad = 0.5 * Math.PI / 180.0;
                    double consensusSum = 0.0; int inliers = 0;
                    foreach (var deviation in angularDatum_deviations)
                        if (Math.Abs(deviation - datumMedian) <= AngularDatumWindow_rad)
                        { consensusSum += deviation; inliers++; }
                    // At least 90% of the deviations must lie within 0.5° of the median; with 10
                    // deviations, 9 inliers pass and 8 leave NaN. The median is always an inlier,
                    // so the division never sees zero. The result is converted to degrees and
                    // folded into [-180, 180].
                    if (inliers >= 0.9 * angularDatum_deviations.Count)
                        estimatedAngleZero = Math.IEEERemainder((zeroAzimuth_rad + refinedData_rad + consensusSum / inliers) * 180.0 / Math.PI, 360.0);
                }
                // A holder-stored zero is checked only when the cutter is a milling tool with a
                // finite stored azimuth and the tool has cut samples.
                if (mill is { } && algoVals != null && double.IsFinite(mill.HolderZeroAzimuth_deg))
                {
                    tool.StoredZeroAzimuth_deg = mill.HolderZeroAzimuth_deg;
                    tool.StoredZeroRefusal = CheckEstimateConsistency(
                        mill.HolderZeroAzimuthStand, machineKey, s.TransverseChannel,
                        direction3, estimatedAngleZero, algorithmKeys, algoVals);
                }
                fitGroups.Add((tool, machineKey, direction3, algoVals, estimatedAngleZero));
            }

            // Tools group by holder key, case-insensitively. An empty key never matches, so each
            // keyless tool forms its own group.
            var byTool = new List<List<(SetupAngleFourierFitTool tool, string machineKey, vec3d_t direction, double[] algoVals, double zeroAzimuth_deg)>>();
            foreach (var gr in fitGroups)
            {
                var group = gr.machineKey.Length == 0 ? null
                    : byTool.FirstOrDefault(g => string.Equals(g[0].machineKey, gr.machineKey, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                    byTool.Add(group = new());
                group.Add(gr);
            }
            foreach (var tg in byTool)
            {
                ct.ThrowIfCancellationRequested();
                // A tool alone on its holder gets an AloneRefusal. The message lists tools on
                // other holders that share its transverse channel, or else any tool on another
                // keyed holder, or else names none.
                if (tg.Count == 1 && tg[0].machineKey.Length > 0)
                {
                    var chs = fitGroups.Where(x => x.machineKey.Length > 0
                        && !string.Equals(x.machineKey, tg[0].machineKey, StringComparison.OrdinalIgnoreCase)).ToList();
                    var same = chs.Where(x => x.tool.TransverseChannel.Equals(tg[0].tool.TransverseChannel)).ToList();
                    tg[0].tool.AloneRefusal = same.Count <= 0
                        ? chs.Count <= 0
                            ? refR.get_s24() + tg[0].machineKey + refR.get_s25()
                            : $"{refR.get_s24()}{tg[0].machineKey}{refR.get_s27()}{string.Join(refR.get_s28(),
                                chs.Select(x => x.tool.ToolId))}{refR.get_s29()}"
                        : $"{refR.get_s24()}{tg[0].machineKey}{refR.get_s27()}{string.Join(refR.get_s28(),
                            same.Select(x => x.tool.ToolId))}{refR.get_s42()}";
                }
                // Fit runs on the whole holder group at once, and the checks below read what it
                // leaves on each tool's Estimate.
                SetupAngleFourierFit.Fit(tg.Select(x => x.Item1).ToList(), progress, ct);
                // All tools of a holder are checked against the first finite zero estimate in the
                // group. When none is finite, NaN makes CheckEstimateConsistency refuse any
                // hand-zero entry. An accepted estimate keeps the stand it was taken under; a
                // refused one keeps the refusal instead.
                var acceptedZero = tg.Select(x => x.Item5).FirstOrDefault(double.IsFinite, double.NaN);
                foreach (var g in tg)
                    if (g.Item1.Estimate.AngleFromFourierFit && g.Item4 != null)
                    {
                        var refusal = CheckEstimateConsistency(g.Item1.Estimate.HolderZeroAzimuthStand,
                            g.Item2, g.Item1.TransverseChannel, g.Item3, acceptedZero, algorithmKeys, g.Item4);
                        // An earlier fit refusal is kept; the consistency refusal only fills an
                        // empty slot.
                        g.Item1.Estimate.FourierFitRefusal ??= refusal;
                        // On acceptance the stand is rebuilt from the group's key, channel,
                        // direction, accepted zero and selector values; on refusal it is cleared.
                        g.Item1.Estimate.HolderZeroAzimuthStand = refusal == null
                            ? FormatSampleFeatureText(g.Item2, g.Item1.TransverseChannel, g.Item3, acceptedZero, algorithmKeys, g.Item4)
                            : null;
                    }
            }
        }

        internal static Dictionary<int, LayerMillingEngagement> FindFutureEngagements(Func<int, int, Dictionary<int, LayerMillingEngagement>> futureEngagementProvider,
            int now, int ahead, IProgress<IMessage> progress)
        {
            // A provider exception is reported as a system error when progress is non-null, and it
            // is turned into null, so the caller sees the same result as a provider returning
            // null.
            try { return futureEngagementProvider(now, ahead); }
            catch (Exception ex)
            {
                if (progress != null) MessageUtil.SystemError(progress, refR.get_s30(), ex.Message, ex);
                return null;
            }
        }
        /// <summary>Apply the no-utilization policy and return whether training should continue.</summary>
        internal static bool CheckEngagement(int stepIndex, bool futureProvider, LayerMillingEngagement future,
            TrainingReport report, bool warn, IProgress<IMessage> progress)
        {
            // The cutter warning is ensured on every call, before the engagement is looked at.
            report.EnsureCutterWarning();
            // A known future engagement lets the step proceed.
            if (future != null) return true;
            // Without a provider the step is counted as continued; with a provider, a missing
            // engagement is counted as declined. Both paths return false, and the warning is
            // posted only when warn is set.
            if (!futureProvider)
            {
                report.AddContinue();
                if (warn)
                    MessageUtil.SystemWarningFmt(progress, refR.get_s31(), refR.get_s32(stepIndex), null);
            }
            else
            {
                report.AddDecline();
                if (warn)
                    MessageUtil.SystemWarningFmt(progress, refR.get_s33(), refR.get_s34(stepIndex), null);
            }
            return false;
        }


        /// <summary>
        /// Apply the sampling policy to a measured ratio.
        /// </summary>
        /// <returns>True to abort the whole pass.</returns>
        internal static bool ApplySamplingPolicy(double ratio, TrainSamplingPolicy policy, IProgress<IMessage> progress)
        {
            // Take is rejected with an exception, so callers must handle that policy before
            // calling.
            if (policy == TrainSamplingPolicy.Take)
                throw new ArgumentOutOfRangeException(nameof(policy), policy, refR.get_s43());
            // A ratio below 1 or NaN does not abort: 0.8 returns false, while 1.0 warns and
            // returns true.
            if (!(ratio >= 1.0)) return false;
            // Both remaining policies warn and abort; only the message differs.
            if (policy == TrainSamplingPolicy.HaltAndWarn)
            {
                if (progress != null) MessageUtil.SystemWarningFmt(progress, refR.get_s35(),
                    refR.get_s36(ratio), null);
            }
            else
            {
                if (progress != null) MessageUtil.SystemWarningFmt(progress, refR.get_s37(),
                    refR.get_s38(ratio), null);
            }
            return true;
        }

        /// <summary>Reports a run that gathered no training sample at all.</summary>
        /// <returns>True when no training sample was gathered.</returns>
        static bool NoSamplesTrained(ConcurrentDictionary<int, List<List<TrainingSample>>> samplesByTool,
            List<MachiningStep> steps, TrainSamplingPolicy policy, IProgress<IMessage> progress)
        {
            // Any gathered sample group means training had data, so nothing is reported.
            if (samplesByTool.Values.Sum(group => group.Count) > 0) return false;
            // Steps whose IsTouched is null, or null steps, are not counted as touched.
            int touchedCount = steps.Count(step => step?.IsTouched == true);
            // The message is chosen by whether any step was touched and by the policy. Every path
            // reports a configuration error when progress is non-null and returns true.
            if (touchedCount == 0)
            {
                if (policy == TrainSamplingPolicy.Take)
                {
                    if (progress != null) MessageUtil.ConfigurationErrorFmt(progress, refR.get_s44(),
                        refR.get_s45(steps.Count), null);
                }
                else if (policy == TrainSamplingPolicy.HaltAndWarn)
                {
                    if (progress != null) MessageUtil.ConfigurationErrorFmt(progress, refR.get_s46(),
                        refR.get_s47(steps.Count), null);
                }
                else
                {
                    if (progress != null) MessageUtil.ConfigurationErrorFmt(progress, refR.get_s48(),
                        refR.get_s47(steps.Count), null);
                }
            }
            else if (policy == TrainSamplingPolicy.Take)
            {
                if (progress != null) MessageUtil.ConfigurationErrorFmt(progress, refR.get_s49(),
                    refR.get_s50(touchedCount), null);
            }
            else if (policy == TrainSamplingPolicy.HaltAndWarn)
            {
                if (progress != null) MessageUtil.ConfigurationErrorFmt(progress, refR.get_s51(),
                    refR.get_s52(touchedCount), null);
            }
            else
            {
                if (progress != null) MessageUtil.ConfigurationErrorFmt(progress, refR.get_s53(),
                    refR.get_s52(touchedCount), null);
            }
            return true;
        }
    }
}
