/*
 * Turns per-step training sample buckets into a trained cutting parameter set for a
 * single-flute-form cutting model. The bucket indices are matched to machining steps to build
 * sample contexts, which pass through phase grouping, resampling and up to three regrouping rounds
 * before the per-step shifts are written back to the steps. The resampled samples are fitted twice
 * by least squares: the first fit picks out the valid instances, and the second fits only those.
 * Precise sample buckets take one of three routes. If every precise bucket is usable, they are
 * trained directly. If only some are, base buckets fitted with the default parameters supply
 * shifts that correct the rest. Otherwise, and whenever a route fails with a message, training
 * falls back to Run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.Numerical;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Hi.MillingForces.Training;

/// <summary>
/// Algorithms related to milling training.
/// </summary>
public static partial class MillingTraining
{
    /// <summary>
    /// Runs the precondition checks in a fixed order: normalization, missing steps or time spans,
    /// flute form count, then usable contexts. The first failing check puts its text in result and
    /// returns null. The out values are reset first, so every early exit leaves error as NaN and
    /// samples as 0. A non-null result is what lets TrainWithPreciseSamples fall back to Run; a
    /// null return with a null result stops training.
    /// </summary>
    private static ICuttingPara? TrainBySampleBuckets(
        ICuttingPara cuttingPara, SampleFlag sampleFlag, double cuttingInhibitCosine,
        List<MachiningStep>? steps, ConcurrentDictionary<int, List<List<TrainingSample>>> samplesBuckets,
        Dictionary<int, TimeSpan>? sampleTimeSpans, int bucketNum, IProgress<IMessage>? progress,
        CancellationToken token, out double error, out int samples, out string? result)
    {
        error = double.NaN;
        samples = 0;
        result = null;

#pragma warning disable CS0618
        if (EnableSampleNormalization)
#pragma warning restore CS0618
        {
            result = MillingTrainingStrings.NormalizationNoLongerSupported;
            return null;
        }

        if (steps == null || sampleTimeSpans == null)
        {
            result = MillingTrainingStrings.StepsAndSampleTimeSpansRequired;
            return null;
        }

        if (cuttingPara.FluteFormNum != 1)
        {
            result = $"{MillingTrainingStrings.OnePointToolOnlyPrefix}{MillingTrainingStrings.ModelHadFluteFormNum}{cuttingPara.FluteFormNum}{MillingTrainingStrings.ModelFluteFormNumSuffix}";
            return null;
        }

        // Only bucket keys that have both a time span and a usable step become contexts, so this
        // count can be smaller than the number of buckets.
        var sampleContexts = BuildSampleContexts(steps, samplesBuckets.Keys, sampleTimeSpans, progress);
        if (sampleContexts.Count == 0)
        {
            result = MillingTrainingStrings.NoUsableSampleContexts;
            return null;
        }

        return TrainBySampleContexts(
            cuttingPara, sampleFlag, cuttingInhibitCosine, steps, sampleContexts, samplesBuckets,
            bucketNum, progress, token, out error, out samples, out result);
    }

    /// <summary>
    /// Resamples the buckets into a flat sample list and trains on it. If TryGetAvailableSamples
    /// fails, its result text passes straight out; on success result stays null, so a later
    /// training failure reports no message.
    /// </summary>
    internal static ICuttingPara? TrainBySampleContexts(
        ICuttingPara cuttingPara, SampleFlag sampleFlag, double cuttingInhibitCosine,
        List<MachiningStep> steps, IReadOnlyDictionary<int, SampleContext> sampleContexts,
        IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> samplesBuckets, int bucketNum,
        IProgress<IMessage>? progress, CancellationToken token, out double error, out int samples, out string? result)
    {
        error = double.NaN;
        samples = 0;

        if (!TryGetAvailableSamples(
                cuttingPara, sampleFlag, steps, sampleContexts, samplesBuckets, bucketNum,
                progress, token,
                out _, out var availableSamples, out result))
        {
            return null;
        }

        // The fixed info string goes into the trained parameter's note through TrainBySamples.
        return TrainBySamples(
            cuttingPara, sampleFlag, cuttingInhibitCosine, steps, availableSamples!,
            MillingTrainingStrings.StrictIndicesAfterDegreeResampling, progress, token, out error, out samples);
    }

    /// <summary>
    /// Builds one SampleContext per bucket index, taking cycle period, flute count, tool and
    /// tangential angle from the step at that index. An index is skipped silently when it has no
    /// time span, lies outside the steps list, or its step lacks a motion step or a flute count. A
    /// usable step with no workpiece-coordinate move throws instead of skipping.
    /// </summary>
    internal static Dictionary<int, SampleContext> BuildSampleContexts(
        List<MachiningStep> steps, IEnumerable<int> sampleBucketIndices, IReadOnlyDictionary<int, TimeSpan> sampleTimeSpans,
        IProgress<IMessage>? progress)
    {
        var result = new Dictionary<int, SampleContext>();
        // Keeps the warning below to one per call, however many steps match.
        var multiToolWarningPrinted = false;

        foreach (var sampleBucketIndex in sampleBucketIndices)
        {
            if (!sampleTimeSpans.TryGetValue(sampleBucketIndex, out var timeSpan))
            {
                continue;
            }

            // A negative or too-large bucket index yields a null step and is skipped by the check
            // below, rather than throwing.
            var step = sampleBucketIndex >= 0 && sampleBucketIndex < steps.Count
                ? steps[sampleBucketIndex]
                : null;
            var machineMotionStep = step?.MachineMotionStep;
            var fluteNum = step?.MachiningTool?.GetFluteNum();
            if (machineMotionStep == null || fluteNum == null)
            {
                continue;
            }

            // Fires on the first usable step whose spindle direction is anything but Right. Steps
            // checked after that produce no further message.
            if (!multiToolWarningPrinted && machineMotionStep.SpindleDirection != SpindleDirection.Right)
            {
                multiToolWarningPrinted = true;
                if (progress != null)
                {
                    MessageUtil.SystemWarning(
                        progress, MillingTrainingStrings.MultiToolWarningTitle,
                        MillingTrainingStrings.MultiToolWarningMessage, null);
                }
            }

            if (machineMotionStep.MoveOnWorkpieceGeomCoordinate_mm is not { } move)
            {
                throw new InvalidOperationException(MillingTrainingStrings.StepMoveOnWorkpieceRequired);
            }

            // Despite the variable name, this is the XY length of the move, not its square.
            // Example: a move of (0, 1) gives length 1 and an angle of atan2(1, 0) = π/2. A purely
            // vertical move gives length 0, so the angle is NaN.
            var moveRadius2 = Math.Sqrt(move.x * move.x + move.y * move.y);
            result[sampleBucketIndex] = new SampleContext
            {
                SampleBucketIndex = sampleBucketIndex,
                TimeSpan = timeSpan,
                CyclePeriod = machineMotionStep.CyclePeriod,
                FluteNum = fluteNum.Value,
                _tangentialAngle_rad = moveRadius2 > 1e-9
                    ? Math.Atan2(move.y, move.x)
                    : double.NaN,
                MachiningTool = step!.MachiningTool,
            };
        }

        return result;
    }

    /// <summary>
    /// Groups the buckets by phase, resamples them, and regroups up to three times, each time
    /// resampling again. It reports statistics and group texts, then writes the final per-bucket
    /// shifts back to the steps. It returns false with result set only when grouping reports an
    /// error. When no samples survive it returns false with result still null, and callers treat
    /// that as a stop, not a fallback.
    /// </summary>
    internal static bool TryGetAvailableSamples(
        ICuttingPara cuttingPara, SampleFlag sampleFlag,
        List<MachiningStep> steps, IReadOnlyDictionary<int, SampleContext> sampleContexts,
        IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> samplesBuckets,
        int bucketNum, IProgress<IMessage>? progress, CancellationToken token,
        out Dictionary<int, int>? bucketShifts,
        out List<TrainingSample>? samples, out string? result)
    {
        var state = new SampleResamplingState();
        state.SamplesBuckets = samplesBuckets;
        state.SampleFlag = sampleFlag;
        state.Progress = progress;
        state.Token = token;
        state.BucketNum = bucketNum;
        bucketShifts = null;
        samples = null;
        result = null;

        if (state.Progress != null)
        {
            MessageUtil.SystemProgressFmt(
                state.Progress, MillingTrainingStrings.ResamplingTitle,
                FormattableStringFactory.Create(MillingTrainingStrings.ResamplingContextsFmt, sampleContexts.Count), null);
        }

        // Dimension and ComponentNum depend on the concrete type: RakeFaceCuttingPara3d gives 2
        // and 5, RakeFaceCuttingPara2d gives 1 and 3, and any other type gives -1 for both.
        state.ElementNum = cuttingPara.ElementNum;
        state.Dimension = cuttingPara is RakeFaceCuttingPara3d ? 2 : cuttingPara is RakeFaceCuttingPara2d ? 1 : -1;
        state.ComponentNum = cuttingPara is RakeFaceCuttingPara3d ? 5 : cuttingPara is RakeFaceCuttingPara2d ? 3 : -1;

        var grouping = global::A.StepPhaseFitting.GroupByPhase(
            state.SamplesBuckets, sampleContexts, state.SampleFlag, state.BucketNum, state.Progress, state.Token);
        if (grouping.Error != null)
        {
            result = grouping.Error;
            return false;
        }

        Dictionary<int, int> shifts;
        List<TrainingSample> resampled;
        (shifts, resampled, state.Statistics) = state.Resample(grouping);

        // Regroup changes grouping in place. Each round that returns true is followed by a fresh
        // resample, so Resample runs between one and four times, and only the last run's shifts,
        // samples and statistics are kept.
        for (var round = 0; round < 3; round++)
        {
            if (!global::A.StepPhaseFitting.Regroup(state.SamplesBuckets, grouping, state.Statistics, state.SampleFlag, state.Token))
            {
                break;
            }

            if (state.Progress != null)
            {
                MessageUtil.SystemProgressFmt(
                    state.Progress, MillingTrainingStrings.RegroupingTitle,
                    FormattableStringFactory.Create(MillingTrainingStrings.RegroupingRoundFmt, round + 1), null);
            }

            (shifts, resampled, state.Statistics) = state.Resample(grouping);
        }

        // Energy warnings are checked against the final shifts, and only when HasBothEdgeFlags
        // holds for the flag.
        if (HasBothEdgeFlags(state.SampleFlag))
        {
            ReportEnergyWarnings(
                state.SamplesBuckets, shifts, ValidationMode.ValidBasicFeed, state.Progress);
        }

        if (state.Statistics.Warning != null)
        {
            if (state.Progress != null)
            {
                MessageUtil.SystemWarningFmt(
                    state.Progress, MillingTrainingStrings.ResamplingWarningTitle,
                    FormattableStringFactory.Create(MillingTrainingStrings.ResamplingWarningFmt, state.Statistics.Warning), null);
            }
        }

        // Must be set before FormatGroup runs on the next line. Example: 72 buckets give 5 degrees
        // per bucket.
        state.DegreePerBucket = 360d / state.BucketNum;
        var groupTexts = string.Join(Environment.NewLine, grouping.Groups.Select(state.FormatGroup));
        // Picks one summary text. NoGroupResampled is used when no group is marked resampled.
        // Otherwise the statistics choose between all, some, or none resampled.
        var resampleText = grouping.Groups.Any(z => z.IsResampled)
            ? state.Statistics.AllResampled
                ? MillingTrainingStrings.AllGroupsResampled
                : state.Statistics.AnyResampled
                    ? MillingTrainingStrings.SomeGroupsResampled
                    : MillingTrainingStrings.GroupsNotResampled
            : MillingTrainingStrings.NoGroupResampled;

        if (state.Progress != null)
        {
            MessageUtil.SystemMessageFmt(
                state.Progress, MillingTrainingStrings.ResamplingResultTitle,
                FormattableStringFactory.Create(
                    MillingTrainingStrings.ResamplingResultFmt,
                    grouping.Groups.Count, state.Statistics.ResampledCount, state.Statistics.DroppedCount,
                    resampleText, Environment.NewLine, groupTexts), null);
        }

        // Reported as an error, but result is left null, so callers stop instead of falling back.
        if (resampled.Count == 0)
        {
            if (state.Progress != null)
            {
                MessageUtil.SystemError(
                    state.Progress, MillingTrainingStrings.NoAvailableSamplesTitle,
                    MillingTrainingStrings.NoAvailableSamplesMessage, null);
            }

            return false;
        }

        // Step variables are written only after all regroup rounds and only on success, so a
        // failed call leaves the steps unchanged.
        WriteStepVariablesInBatches(steps, shifts.Select(state.ToStepVariableWrite).ToList());
        bucketShifts = shifts;
        samples = resampled;
        return true;
    }

    /// <summary>
    /// Fits in two passes. The first least-squares solve over all samples gives coefficients that
    /// SelectTopInstances uses, with cuttingInhibitCosine, to choose the valid instances. The
    /// second solve uses only the samples those instances accept. The percentage error comes from
    /// EvaluateFit on that second fit, and the note records the flag, the error, the sample count
    /// and sampleInfo.
    /// </summary>
    private static ICuttingPara? TrainBySamples(
        ICuttingPara cuttingPara, SampleFlag sampleFlag, double cuttingInhibitCosine, List<MachiningStep> steps,
        List<TrainingSample> samples, string sampleInfo, IProgress<IMessage>? progress, CancellationToken token,
        out double error, out int validSampleNum)
    {
        var validity = new SampleValidityFilter();
        error = double.NaN;
        validSampleNum = 0;

        // The parameter's element count sets the size of both least-squares solves.
        var toothNum = cuttingPara.ElementNum;
        if (progress != null)
        {
            MessageUtil.SystemProgress(
                progress, MillingTrainingStrings.CoefficientTrainingTitle,
                MillingTrainingStrings.FrequencyCoefficientTrainingProgress, null);
        }

        SolveLeastSquares(samples, toothNum, null, progress, token, out var frequenciesCoefficients,
            out var vector);
        token.ThrowIfCancellationRequested();

        validity.ValidInstances = SelectTopInstances(samples, frequenciesCoefficients, cuttingInhibitCosine);
        var validSamples = samples.Where(validity.IsValid).ToList();
        // Returns null once every sample is rejected. error stays NaN and validSampleNum stays 0.
        if (validSamples.Count == 0)
        {
            if (progress != null)
            {
                MessageUtil.SystemError(
                    progress, MillingTrainingStrings.AllSamplesClassifiedInvalidTitle,
                    MillingTrainingStrings.AllSamplesClassifiedInvalidMessage, null);
            }

            return null;
        }

        SolveLeastSquares(validSamples, toothNum, null, progress, token, out var teachCoefficients,
            out vector);
        token.ThrowIfCancellationRequested();

        EvaluateFit(steps, validSamples, teachCoefficients, progress, token, out var percentageError);
        error = percentageError;

        // Counts only the samples that passed the instance filter, not the full input list.
        validSampleNum = validSamples.Count;

        // ApplyParaVector builds the result from the second-pass coefficients. The cast assumes
        // that result implements INameNote, and an invalid cast would throw.
        var result = ApplyParaVector(cuttingPara, teachCoefficients);
        ((INameNote)result).Note =
            $"{MillingTrainingStrings.TrainingCompletedPrefix}{sampleFlag}{MillingTrainingStrings.NoteLineBreak}" +
            $"{MillingTrainingStrings.EstimatedErrorPrefix}{Geom.UnitUtils.PercentText.OfRatio(percentageError)}{MillingTrainingStrings.NoteLineBreak}" +
            $"{MillingTrainingStrings.UsedSamplesPrefix}{validSamples.Count}{MillingTrainingStrings.SampleInfoPrefix}{sampleInfo}";

        return result;
    }

    /// <summary>
    /// Finds which precise bucket keys have a usable step per flute, through CollectStepsByFlute.
    /// Precise sample contexts are built only for the partial case, where some but not all precise
    /// buckets are valid and steps and time spans exist. Routing is then left to the overload
    /// below.
    /// </summary>
    private static ICuttingPara? TrainWithPreciseSamples(
        ICuttingPara defaultPara, ICuttingPara cuttingPara, SampleFlag sampleFlag,
        bool variableBasicFeedEnabled, double cuttingInhibitCosine,
        List<MachiningStep>? steps, ConcurrentDictionary<int, List<List<TrainingSample>>> samplesBuckets,
        ConcurrentDictionary<int, List<List<TrainingSample>>> preciseSamplesBuckets,
        Dictionary<int, TimeSpan>? sampleTimeSpans, int bucketNum,
        IProgress<IMessage>? progress, CancellationToken token, out double error, out int samples)
    {
        error = double.NaN;
        samples = 0;

        if (progress != null)
        {
            MessageUtil.SystemProgress(
                progress, MillingTrainingStrings.PreciseSampleTrainingTitle,
                MillingTrainingStrings.GroupingSampleBuckets, null);
        }

        var validBucketIndices = CollectStepsByFlute(steps, preciseSamplesBuckets.Keys, progress);
        Dictionary<int, SampleContext>? preciseSampleContexts = null;
        // When every precise bucket is valid the contexts stay null, because that route rebuilds
        // its own contexts inside TrainBySampleBuckets.
        if (validBucketIndices.Count > 0 && validBucketIndices.Count < preciseSamplesBuckets.Count &&
            steps != null && sampleTimeSpans != null)
        {
            preciseSampleContexts = BuildSampleContexts(steps, validBucketIndices, sampleTimeSpans, progress);
        }

        return TrainWithPreciseSamples(
            defaultPara, cuttingPara, sampleFlag, cuttingInhibitCosine, steps, validBucketIndices,
            preciseSampleContexts, samplesBuckets, preciseSamplesBuckets, sampleTimeSpans, bucketNum,
            progress, token, out error, out samples);
    }

    /// <summary>
    /// Chooses a route by how many precise bucket keys are in validBucketIndices. All valid means
    /// direct training on the precise buckets. Some valid means training on corrected samples. None
    /// valid, including an empty precise set, goes straight to Run. A route that returns null with
    /// a message logs a fallback warning and then reaches Run. A null with no message returns null
    /// at once.
    /// </summary>
    internal static ICuttingPara? TrainWithPreciseSamples(
        ICuttingPara defaultPara, ICuttingPara cuttingPara, SampleFlag sampleFlag, double cuttingInhibitCosine,
        List<MachiningStep>? steps, IReadOnlySet<int> validBucketIndices,
        IReadOnlyDictionary<int, SampleContext>? preciseSampleContexts,
        ConcurrentDictionary<int, List<List<TrainingSample>>> samplesBuckets,
        ConcurrentDictionary<int, List<List<TrainingSample>>> preciseSamplesBuckets,
        Dictionary<int, TimeSpan>? sampleTimeSpans, int bucketNum,
        IProgress<IMessage>? progress, CancellationToken token, out double error, out int samples)
    {
        error = double.NaN;
        samples = 0;

        var preciseBucketNum = preciseSamplesBuckets.Count;
        var validPreciseBucketNum = preciseSamplesBuckets.Keys.Count(validBucketIndices.Contains);
        // Example: 5 precise buckets with 5 valid take this branch. With 3 of 5 valid they take
        // the corrected-sample branch, and with 0 they go straight to Run.
        if (validPreciseBucketNum > 0 && validPreciseBucketNum == preciseBucketNum)
        {
            var trained = TrainBySampleBuckets(
                cuttingPara, sampleFlag, cuttingInhibitCosine, steps, preciseSamplesBuckets, sampleTimeSpans,
                bucketNum, progress, token, out error, out samples, out var message);
            if (trained != null)
            {
                return trained;
            }

            // A null message means training ran but failed, for example when no valid samples
            // remained. In that case there is no fallback.
            if (message == null)
            {
                return null;
            }

            if (progress != null)
            {
                MessageUtil.SystemWarningFmt(
                    progress, MillingTrainingStrings.PreciseSampleFallbackTitle,
                    FormattableStringFactory.Create(MillingTrainingStrings.PreciseSampleFallbackFmt, message), null);
            }
        }
        else if (validPreciseBucketNum > 0)
        {
            // steps is not null here whenever contexts were built. If the contexts are null,
            // TrainByCorrectedSamples returns before it uses steps.
            var trained = TrainByCorrectedSamples(
                defaultPara, cuttingPara, sampleFlag, cuttingInhibitCosine, steps!, validBucketIndices,
                preciseSampleContexts, samplesBuckets, preciseSamplesBuckets, bucketNum,
                progress, token, out error, out samples, out var message);
            if (trained != null)
            {
                return trained;
            }

            if (message == null)
            {
                return null;
            }

            if (progress != null)
            {
                MessageUtil.SystemWarningFmt(
                    progress, MillingTrainingStrings.PreciseSampleFallbackTitle,
                    FormattableStringFactory.Create(MillingTrainingStrings.PreciseSampleFallbackFmt, message), null);
            }
        }

        // Run receives both the base and the precise bucket sets.
        return Run(
            defaultPara, cuttingPara, sampleFlag, cuttingInhibitCosine, steps, samplesBuckets, preciseSamplesBuckets,
            bucketNum, progress, token, out error, out samples);
    }

    /// <summary>
    /// Builds a training set from two parts. The first part is the valid precise buckets, resampled
    /// with their own contexts. The second part is the remaining precise buckets, shifted by
    /// offsets taken from a fit of the base buckets with defaultPara. The combined list is trained
    /// by TrainBySamples, and sampleInfo records the precise, total and corrected bucket counts.
    /// </summary>
    internal static ICuttingPara? TrainByCorrectedSamples(
        ICuttingPara defaultPara, ICuttingPara cuttingPara, SampleFlag sampleFlag, double cuttingInhibitCosine,
        List<MachiningStep> steps, IReadOnlySet<int> validBucketIndices,
        IReadOnlyDictionary<int, SampleContext>? preciseSampleContexts,
        IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> samplesBuckets,
        IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> preciseSamplesBuckets,
        int bucketNum, IProgress<IMessage>? progress, CancellationToken token,
        out double error, out int samples, out string? result)
    {
        // The filter's membership tests below all read ValidBucketIndices, so it must be set
        // before any filtering.
        var bucketFilter = new PreciseBucketFilter();
        bucketFilter.ValidBucketIndices = validBucketIndices;
        error = double.NaN;
        samples = 0;
        result = null;

#pragma warning disable CS0618
        if (EnableSampleNormalization)
#pragma warning restore CS0618
        {
            result = MillingTrainingStrings.NormalizationNoLongerSupported;
            return null;
        }

        // A null or empty context map gives a message, so the caller falls back to Run.
        if (preciseSampleContexts == null || preciseSampleContexts.Count == 0)
        {
            result = MillingTrainingStrings.NoPreciseSampleContexts;
            return null;
        }

        if (cuttingPara.FluteFormNum != 1)
        {
            result = $"{MillingTrainingStrings.OnePointToolOnlyPrefix}{MillingTrainingStrings.ModelHadFluteFormNum}{cuttingPara.FluteFormNum}{MillingTrainingStrings.ModelFluteFormNumSuffix}";
            return null;
        }

        var validPreciseBuckets = preciseSamplesBuckets.Where(bucketFilter.IsValidPreciseBucket).ToList();
        // These shifts also go to the steps through TryGetAvailableSamples, before any base
        // fitting happens.
        if (!TryGetAvailableSamples(
                cuttingPara, sampleFlag, steps, preciseSampleContexts, validPreciseBuckets, bucketNum,
                progress, token, out var preciseShifts, out var preciseSamples, out result))
        {
            return null;
        }

        // Base buckets come from the ordinary sample set, and the precise buckets that were not
        // valid go on to correction.
        var baseBuckets = samplesBuckets.Where(bucketFilter.IsBaseBucket).ToList();
        var remainingPreciseBuckets = preciseSamplesBuckets.Where(bucketFilter.IsRemainingPreciseBucket).ToList();

        if (progress != null)
        {
            MessageUtil.SystemProgress(
                progress,
                MillingTrainingStrings.ExternalGroupingBasicFeedTitle,
                MillingTrainingStrings.GroupingExternalSamples, null);
        }

        // Only the base buckets are flattened; the valid precise buckets stay out of the base fit.
        var baseSamples = baseBuckets.Count > 0 ? BuildSamplesForFlags(sampleFlag, baseBuckets) : new List<TrainingSample>();

        if (progress != null)
        {
            MessageUtil.SystemProgressFmt(
                progress,
                MillingTrainingStrings.ExternalGroupingTitle,
                FormattableStringFactory.Create(MillingTrainingStrings.ExternalGroupingValidSamplesFmt, baseSamples?.Count),
                null);
        }

        // The last cancellation point before the base fit starts.
        token.ThrowIfCancellationRequested();

        var correctedSamples = new List<TrainingSample>();
        var correctedBucketNum = 0;

        // With no base samples, nothing is corrected. correctedSamples stays empty, and training
        // uses the precise samples alone.
        if (baseSamples.Count > 0)
        {
            var selection = new CorrectionSelection();

            if (progress != null)
            {
                MessageUtil.SystemProgress(
                    progress,
                    MillingTrainingStrings.ExternalFrequencyPerUnitTitle,
                    MillingTrainingStrings.GroupingValidSampleInstances, null);
            }

            // Instances are chosen using the default parameters, not the model being trained,
            // since no fit of the current model exists yet.
            selection.Instances =
                SelectTopInstancesForPara(baseSamples, defaultPara, cuttingInhibitCosine, progress, token);

            token.ThrowIfCancellationRequested();

            var validBaseSamples = baseSamples.Where(selection.IsValid).ToList();
            // An empty valid set here returns null with result still null, so the caller does not
            // fall back.
            if (validBaseSamples.Count == 0)
            {
                if (progress != null)
                {
                    MessageUtil.SystemError(
                        progress,
                        MillingTrainingStrings.ExternalFrequencyNoValidSamplesTitle,
                        MillingTrainingStrings.ExternalFrequencyNoValidSamplesMessage, null);
                }

                return null;
            }

            if (progress != null)
            {
                MessageUtil.SystemProgress(
                    progress,
                    MillingTrainingStrings.ExternalFrequencyGenerationTitle,
                    MillingTrainingStrings.Generating, null);
            }

            // The regularized SVD is sized by the default parameter's element count, and only its
            // coefficients are used. They both fill basePara for the report and drive
            // BuildStepIndexMap.
            SolveRegularizedSvd(
                validBaseSamples, null, null, defaultPara.ElementNum, progress, token,
                out var frequenciesCoefficients, out _, out _, out _, out _);

            token.ThrowIfCancellationRequested();
            var basePara = ApplyParaVector(defaultPara, frequenciesCoefficients);

            if (progress != null)
            {
                MessageUtil.SystemMessageFmt(
                    progress,
                    MillingTrainingStrings.ExternalFrequencyFinalResultsTitle,
                    FormattableStringFactory.Create(
                        MillingTrainingStrings.ExternalFrequencyFinalResultsFmt, Environment.NewLine, basePara),
                    null);
            }

            // Must be set before the IsBaseBucket, IsCorrectableBucket and IsShiftableBucket
            // filters below, which read it.
            selection.BucketIndices = selection.Instances.Select(z => z.StepIndex).ToHashSet();

            // Maps step indices to shifts from the base fit. Its count becomes correctedBucketNum.
            var baseShifts = BuildStepIndexMap(
                steps, baseBuckets.Where(selection.IsBaseBucket), frequenciesCoefficients, bucketNum);

            if (HasBothEdgeFlags(sampleFlag))
            {
                ReportEnergyWarnings(
                    remainingPreciseBuckets.Where(selection.IsCorrectableBucket), baseShifts,
                    ValidationMode.ValidBasicFeed, progress);
            }

            // Only remaining precise buckets that pass IsShiftableBucket are shifted by the base
            // shifts and filtered by flag into training samples.
            correctedSamples = FilterSamplesByFlag(
                remainingPreciseBuckets.Where(selection.IsShiftableBucket), baseShifts, sampleFlag);
            correctedBucketNum = baseShifts.Count;
        }

        var remainingBucketNum = remainingPreciseBuckets.Count;

        if (progress != null)
        {
            MessageUtil.SystemMessageFmt(
                progress,
                MillingTrainingStrings.ExternalSampleCategorizationTitle,
                FormattableStringFactory.Create(
                    MillingTrainingStrings.ExternalSampleCategorizationFmt,
                    preciseShifts!.Count, correctedBucketNum, remainingBucketNum, MillingTrainingStrings.ExternalSamplesTrainingStrategy,
                    preciseSamples!.Count, correctedSamples.Count),
                null);
        }

        // Precise samples come first, followed by the corrected ones.
        var trainingSamples = preciseSamples!.Concat(correctedSamples).ToList();

        // Example: 4 precise shifts, 6 remaining buckets and 5 corrected buckets give an info text
        // built from 4, 10 and 5.
        return TrainBySamples(
            cuttingPara, sampleFlag, cuttingInhibitCosine, steps, trainingSamples,
            $"{preciseShifts!.Count}{MillingTrainingStrings.SampleInfoPreciseSeparator}{preciseShifts.Count + remainingBucketNum}{MillingTrainingStrings.SampleInfoTotalSeparator}{correctedBucketNum}{MillingTrainingStrings.SampleInfoSuffix}",
            progress, token, out error, out samples);
    }
}
