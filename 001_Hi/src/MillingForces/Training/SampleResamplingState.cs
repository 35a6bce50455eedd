using Hi.Common.Messages;
using Hi.MachiningSteps;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>
/// State of one resampling pass: the sample buckets and their settings, and the last sign
/// statistics. <see cref="Resample"/> turns a phase grouping into one bucket per step.
/// </summary>
internal sealed class SampleResamplingState
{
    public IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> SamplesBuckets { get; set; }
    public SampleFlag SampleFlag { get; set; }
    public IProgress<IMessage>? Progress { get; set; }
    public CancellationToken Token { get; set; }
    public int BucketNum { get; set; }
    public int ElementNum { get; set; }
    /// <summary>Coefficient index whose sign fixes an undetermined global sign; -1 for none.</summary>
    public int Dimension { get; set; }
    /// <summary>Coefficient index used when the one at <see cref="Dimension"/> is zero; -1 for none.</summary>
    public int ComponentNum { get; set; }
    public global::A.SignResolution Statistics { get; set; }
    public double DegreePerBucket { get; set; }

    /// <summary>
    /// Resolves the signs of the grouped steps on their pooled samples, takes each step's final
    /// bucket and returns the bucket index by step, the samples of those buckets and the statistics.
    /// </summary>
    public (Dictionary<int, int> Shifts, List<TrainingSample> Samples, global::A.SignResolution Statistics) Resample(global::A.PhaseGrouping grouping)
    {
        var buckets = SamplesBuckets.Where(kv => grouping.CodeOfStep().ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        var pooled = grouping.CodeOfStep().Where(kv => buckets.ContainsKey(kv.Key))
            .SelectMany(kv => buckets[kv.Key][kv.Value]).Where(IsSelected).ToList();
        var statistics = global::A.StepPhaseFitting.ResolveSigns(pooled, grouping.RegionOfStep(), grouping.Regions(), ElementNum, Dimension, ComponentNum, Progress, Token);
        var shifts = global::A.StepPhaseFitting.FinalCodes(grouping, statistics);
        var samples = shifts.Where(kv => buckets.ContainsKey(kv.Key))
            .SelectMany(kv => buckets[kv.Key][kv.Value]).Where(IsSelected).ToList();
        statistics.ResampledCount = shifts.Count;
        statistics.DroppedCount = grouping.Dropped().Count;
        statistics.AnyResampled = grouping.Groups.Any(z => z.IsResampled);
        statistics.AllResampled = grouping.Groups.Count > 0 && grouping.Groups.All(z => z.IsResampled) && grouping.Dropped().Count == 0;
        return (shifts, samples, statistics);
    }

    private bool IsSelected(TrainingSample sample) => (SampleFlag & sample.Category.SampleDataEnum) != 0;

    public string FormatGroup(global::A.PhaseRegion group) => FormattableString.Invariant(
        $"{group.Contexts().Count} steps, {group.Divisions()} divisions, period {group.Period()}, phase {group.Phase() * DegreePerBucket:0.#} deg, band {group.BandFraction():0.##}, coverage {group.Coverage():0.##}, {(group.IsResampled ? "resampled" : "not resampled")}");

    /// <summary>The step's angle offset: its bucket index in degrees.</summary>
    public StepVariableWrite ToStepVariableWrite(KeyValuePair<int, int> shift)
        => new(shift.Key, MillingTraining.TextAngleOffset_deg, shift.Value * DegreePerBucket);
}
