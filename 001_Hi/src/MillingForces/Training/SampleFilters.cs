using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>Keeps the samples of the valid instances.</summary>
internal sealed class SampleValidityFilter
{
    public HashSet<SampleInstance> ValidInstances { get; set; } = new();
    public bool IsValid(TrainingSample sample) => ValidInstances.Contains(sample.Category.SampleInstance);
}

/// <summary>Splits precise and base buckets by the set of valid precise bucket indices.</summary>
internal sealed class PreciseBucketFilter
{
    public IReadOnlySet<int> ValidBucketIndices { get; set; }
    public bool IsValidPreciseBucket(KeyValuePair<int, List<List<TrainingSample>>> bucket) => ValidBucketIndices.Contains(bucket.Key);
    public bool IsBaseBucket(KeyValuePair<int, List<List<TrainingSample>>> bucket) => !ValidBucketIndices.Contains(bucket.Key);
    public bool IsRemainingPreciseBucket(KeyValuePair<int, List<List<TrainingSample>>> bucket) => IsBaseBucket(bucket);
}

/// <summary>
/// The valid base instances and the buckets they come from; only those buckets get a base shift,
/// so only they are corrected and shifted.
/// </summary>
internal sealed class CorrectionSelection
{
    public HashSet<SampleInstance> Instances { get; set; } = new();
    public HashSet<int> BucketIndices { get; set; } = new();
    public bool IsValid(TrainingSample sample) => Instances.Contains(sample.Category.SampleInstance);
    public bool IsBaseBucket(KeyValuePair<int, List<List<TrainingSample>>> bucket) => BucketIndices.Contains(bucket.Key);
    public bool IsCorrectableBucket(KeyValuePair<int, List<List<TrainingSample>>> bucket) => IsBaseBucket(bucket);
    public bool IsShiftableBucket(KeyValuePair<int, List<List<TrainingSample>>> bucket) => IsBaseBucket(bucket);
}
