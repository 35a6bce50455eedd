namespace Hi.MillingForces.Fittings;

/// <summary>
/// One measuring instant: the step (segment) it belongs to and its time index in that step.
/// Samples of several channels taken at the same instant share one instance.
/// </summary>
public sealed record SampleInstance(int StepIndex, int LocalDivisionIndex)
{
    /// <summary>Key that merges the instances of one step, for the step variables.</summary>
    public int MergedCompositeKey() => StepIndex;
}
