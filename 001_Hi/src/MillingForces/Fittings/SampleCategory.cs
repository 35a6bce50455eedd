namespace Hi.MillingForces.Fittings;

/// <summary>
/// Where a training sample comes from: its instance (step and time index) and its channel.
/// </summary>
public sealed class SampleCategory
{
    public SampleCategory(int segmentNo, int localDivisionIndex, SampleFlag flag)
    {
        SampleInstance = new SampleInstance(segmentNo, localDivisionIndex);
        SampleDataEnum = flag;
    }

    public SampleInstance SampleInstance { get; }
    /// <summary>The single channel bit of the sample.</summary>
    public SampleFlag SampleDataEnum { get; }
}
