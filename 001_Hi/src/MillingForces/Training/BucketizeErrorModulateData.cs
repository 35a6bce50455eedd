namespace Hi.MillingForces.Training;

/// <summary>
/// What a gather pass collected: the steps that gave samples and the number of samples.
/// The gather runs its steps in parallel, so the counts are added atomically.
/// </summary>
public sealed class BucketizeErrorModulateData
{
    private int stepCount;
    private int sampleCount;

    public int StepCount => stepCount;
    public int SampleCount => sampleCount;

    public void Add(int samples)
    {
        Interlocked.Increment(ref stepCount);
        Interlocked.Add(ref sampleCount, samples);
    }
}
