namespace Hi.MillingForces.Fittings;

/// <summary>
/// One row of the least-squares training: the basis responses (one per coefficient) and the
/// measured output of one channel at one instant.
/// </summary>
public sealed class TrainingSample
{
    public SampleCategory Category { get; set; }
    public double[] InputArray { get; set; }
    public double Output { get; set; }
    public double Weight { get; set; } = 1;

    /// <summary>Divides inputs and output by the input norm; a zero input is left as it is.</summary>
    public void NormalizeByInput()
    {
        double norm = Math.Sqrt(InputArray.Sum(v => v * v));
        if (!(norm > 0))
            return;
        InputArray = InputArray.Select(v => v / norm).ToArray();
        Output /= norm;
    }
}
