using System.Collections.Concurrent;
using Hi.Common.Messages;
using Hi.Machining;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.Vibrations;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.RakeFaceCuttingParas;

namespace Hi.MillingForces.Training;

/// <summary>
/// The settings of the training and the per-step gather and report steps the other parts call.
/// </summary>
public static partial class MillingTraining
{
    private static ICuttingPara defaultParaTemplate = new RakeFaceCuttingPara2d();
    private static ICuttingPara activeParaTemplate;
    /// <summary>Step variable name of the aligned angle offset, degrees.</summary>
    private const string angleOffsetLabel = "AngleOffset_deg";
    /// <summary>Step variable name of the training error ratio.</summary>
    private const string trainingErrRatioLabel = "TrainingErrRatio";

    [Obsolete("Sample normalization is no longer supported; training refuses to run with it.")]
    public static bool EnableSampleNormalization { get; set; }
    /// <summary>Scales the Mz samples by the lever of the observation height over the cutter radius.</summary>
    public static bool EnableMzLeverWeighting { get; set; }
    /// <summary>Solves on the design matrix by thin QR instead of the normal matrix.</summary>
    public static bool EnableDesignMatrixSolver { get; set; } = true;
    /// <summary>Singular values below this share of the largest are dropped by the design-matrix solver.</summary>
    public static double DesignMatrixSvdRelativeTol { get; set; } = 1e-10;
    /// <summary>Pairs the phases of one- and two-flute steps when the session sets nothing for the step.</summary>
    public static bool EnableCwePhasePairing { get; set; }
    /// <summary>Total anchor weight of a retraining, as a share of the sample weight; 0 adds no anchor.</summary>
    public static double ReTrainAnchorOutputScale { get; set; }

    /// <summary>Equal doubles within a relative 1e-9, or both NaN.</summary>
    private static readonly IEqualityComparer<double> NearlyEqualComparer = EqualityComparer<double>.Create(
        (a, b) => a == b || Math.Abs(a - b) <= 1e-9 * Math.Max(Math.Abs(a), Math.Abs(b)) || (double.IsNaN(a) && double.IsNaN(b)),
        _ => 0);

    /// <summary>A new parameter of the active template, or of the default one when none is active.</summary>
    private static ICuttingPara GenNewPara() => (ActiveParaTemplate ?? DefaultParaTemplate).CloneTemplate();

    /// <summary>
    /// One anchor sample per coefficient, labelled by the source parameter's value; each row is
    /// scaled by the square root of its weight so the unweighted fit weighs it so.
    /// </summary>
    private static List<TrainingSample> GetSamplesWithTargetLabel(ICuttingPara srcPara, double totalWeight)
    {
        int n = srcPara.ElementNum;
        double weight = totalWeight / n, scale = Math.Sqrt(weight);
        return Enumerable.Range(0, n).Select(i =>
        {
            var input = new double[n];
            input[i] = scale;
            return new TrainingSample
            {
                InputArray = input,
                Output = srcPara.GetElementByIndex(i) * scale,
                Weight = weight,
                Category = new SampleCategory(-1, i, SampleFlag.None),
            };
        }).ToList();
    }

    /// <summary>The setup-angle legs to sample: the given ones, else the end face with the torque.</summary>
    private static SampleFlag GetToolSampleFlags(SampleFlag sampleFlags, IMachiningTool tool)
    {
        if (tool == null)
            return SampleFlag.None;
        var legs = sampleFlags & (SampleFlag.End | SampleFlag.Neck | SampleFlag.SSA);
        return legs != SampleFlag.None ? legs : SampleFlag.End | SampleFlag.SSA;
    }

    /// <summary>Duration of one spindle revolution at the given speed, seconds.</summary>
    private static double GetToothPeriodSec(MachineMotionStep step, double spindleSpeed_radds)
        => 2 * Math.PI / spindleSpeed_radds;

    /// <summary>Each tool of the steps once, with the first step that uses it.</summary>
    private static List<(int, IMachiningTool)> RelateToolsWithTouchedSteps(IEnumerable<int> stepIndices, List<MachiningStep> steps)
        => stepIndices.OrderBy(i => i).Select(i => (i, steps[i]?.MachiningTool))
            .Where(e => e.Item2 != null).DistinctBy(e => e.Item2).ToList();

    /// <summary>Reports the steps whose tool is not a fluted milling cutter; true when there is any.</summary>
    private static bool ReportSampleFlagMismatch(IEnumerable<(int, SampleFlag)> mismatches, SampleFlag sampleFlags, IProgress<IMessage> progress)
    {
        var list = mismatches.ToList();
        if (list.Count == 0)
            return false;
        progress?.ConfigurationErrorFmt(nameof(MillingTraining),
            $"The tools of steps {string.Join(", ", list.Select(e => e.Item1))} are not fluted milling cutters; {sampleFlags} cannot be sampled.");
        return true;
    }

    /// <summary>Reports the tools whose flute number does not divide the element number; true when there is any.</summary>
    private static bool ReportElementNumMismatch(IEnumerable<(int, int)> fluteNums, int elementNum, IProgress<IMessage> progress)
    {
        var list = fluteNums.Where(e => e.Item2 <= 0 || elementNum % e.Item2 != 0).ToList();
        if (list.Count == 0)
            return false;
        progress?.ConfigurationErrorFmt(nameof(MillingTraining),
            $"The division number {elementNum} is not a multiple of the flute number of the tools of steps {string.Join(", ", list.Select(e => $"{e.Item1} ({e.Item2})"))}.");
        return true;
    }

    /// <summary>Reports a gather that collected no sample; true when there is none.</summary>
    private static bool ReportAndTerminateIfNoTrainingData(BucketizeErrorModulateData aggregated, string paraName, IProgress<IMessage> progress)
    {
        if (aggregated.SampleCount > 0)
            return false;
        progress?.SystemError(nameof(MillingTraining), $"No {paraName} training data was gathered. Finish.");
        return true;
    }

    /// <summary>
    /// Reports the samples of the selected channels per step (when asked) and in total; true when
    /// there is none to train on.
    /// </summary>
    private static bool Report_TrainableTrainingSetsByStepAndTotal(
        ConcurrentDictionary<int, List<List<TrainingSample>>> trainingSets, SampleFlag sampleFlags,
        TrainingPurpose purpose, bool byStep, IProgress<IMessage> progress)
    {
        var counts = trainingSets.OrderBy(kv => kv.Key)
            .Select(kv => (kv.Key, Count: kv.Value.FirstOrDefault()?.Count(s => (s.Category.SampleDataEnum & sampleFlags) != 0) ?? 0))
            .ToList();
        int total = counts.Sum(c => c.Count);
        if (byStep && progress != null)
            foreach (var (step, count) in counts)
                progress.SystemProgressFmt(nameof(MillingTraining), $"{purpose}: step {step} has {count} trainable samples.");
        if (total == 0)
        {
            progress?.ConfigurationErrorFmt(nameof(MillingTraining), $"{purpose}: no sample of {sampleFlags} can be trained. Finish.");
            return true;
        }
        progress?.SystemMessageFmt(nameof(MillingTraining), $"{purpose}: {total} trainable samples in {counts.Count} steps.");
        return false;
    }

    /// <summary>Samples one touched step into its angle buckets; a step without engagement is skipped.</summary>
    private static void TrainCutterStep(int stepIndex, List<ForceAccelShot> shots, List<MachiningStep> steps,
        Dictionary<int, LayerMillingEngagement> layerEngagements, ICuttingPara cutter, List<ICuttingPara> basisParas,
        SampleFlag sampleFlags, bool stepBased, int elementNum,
        ConcurrentDictionary<int, List<List<TrainingSample>>> filteredPositions, BucketizeErrorModulateData aggregated,
        bool removeRefusalSamples, IProgress<IMessage> progress, ref int trainedCount)
    {
        var step = steps[stepIndex];
        var engagement = layerEngagements?.GetValueOrDefault(stepIndex);
        if (!CheckEngagement(stepIndex, layerEngagements != null, engagement, new TrainingReport(), true, progress))
            return;
        CollectShotSamples(stepIndex, shots, step.MachiningTool, step.MachineMotionStep, 1, engagement, cutter, basisParas,
            sampleFlags, removeRefusalSamples, elementNum, filteredPositions,
            text => progress?.SystemWarning(nameof(MillingTraining), text));
        if (filteredPositions.TryGetValue(stepIndex, out var buckets))
            aggregated?.Add(buckets.FirstOrDefault()?.Count ?? 0);
        Interlocked.Increment(ref trainedCount);
    }

    /// <summary>Takes the setup-angle samples of one touched step; a step without engagement or samples is skipped.</summary>
    private static void FilterAngleStep(int stepIndex, List<ForceAccelShot> shots, List<MachiningStep> steps,
        Dictionary<int, LayerMillingEngagement> layerEngagements, ICuttingPara cutter, int elementNum,
        ConcurrentDictionary<int, SetupAngleStepSamples> cutAngle, BucketizeErrorModulateData aggregated,
        bool useCoMask, IProgress<IMessage> progress, ref int filteredCount)
    {
        var step = steps[stepIndex];
        var motion = step.MachineMotionStep;
        var engagement = layerEngagements?.GetValueOrDefault(stepIndex);
        if (motion == null || !CheckEngagement(stepIndex, layerEngagements != null, engagement, new TrainingReport(), true, progress))
            return;
        var samples = GenerateAngleFilters(stepIndex, shots, step.MachiningTool, motion, motion.SpindleSpeed_radds,
            engagement, cutter, elementNum, text => progress?.SystemWarning(nameof(MillingTraining), text));
        if (samples == null || !cutAngle.TryAdd(stepIndex, samples))
            return;
        aggregated?.Add(samples.Position.Length);
        Interlocked.Increment(ref filteredCount);
    }

    /// <summary>Replays the buffered messages of each estimate, then those of the validation.</summary>
    private static void FlushBufferedMessages(List<(SetupAngleEstimate Estimate, MessageCollector Messages)> buffered,
        MessageCollector validationMessages, IProgress<IMessage> progress)
    {
        if (progress == null)
            return;
        foreach (var message in buffered.SelectMany(b => b.Messages.Messages).Concat(validationMessages.Messages))
            progress.Report(message);
    }
}

/// <summary>Splits step indices into aligned blocks, so the engagements of a block are read at once.</summary>
internal static class SegmentedReadUtil
{
    /// <summary>For each block of <paramref name="size"/> indices that holds any: its first index, the index past its end, and its indices.</summary>
    public static IEnumerable<(int, int, List<int>)> AlignedSegments(IEnumerable<int> indices, int size)
        => indices.OrderBy(i => i).GroupBy(i => i / size).Select(g => (g.Key * size, (g.Key + 1) * size, g.ToList()));
}
