using Hi.MillingForces.Training;

namespace A;

/// <summary>
/// Result of the phase grouping (<see cref="StepPhaseFitting"/>): the regions, each step's region and division
/// code, the steps left out, and the refusal text when grouping failed.
/// </summary>
internal sealed class PhaseGrouping
{
    private readonly List<PhaseRegion> regions = new();
    private readonly Dictionary<int, int> regionOfStep = new();
    private readonly Dictionary<int, int> codeOfStep = new();
    private readonly List<int> dropped = new();

    /// <summary>Refusal text; null when the grouping succeeded.</summary>
    public string Error { get; private set; }
    public List<PhaseRegion> Groups => regions;

    internal void SetError(string error) => Error = error;
    internal List<PhaseRegion> Regions() => regions;
    internal Dictionary<int, int> RegionOfStep() => regionOfStep;
    internal Dictionary<int, int> CodeOfStep() => codeOfStep;
    internal List<int> Dropped() => dropped;
}

/// <summary>
/// One region of consecutive steps sharing a phase: its division count and period, the step
/// contexts, the phase (in divisions) and the checks of its reliability.
/// </summary>
internal sealed class PhaseRegion
{
    private readonly List<SampleContext> models = new();
    private int divisions;
    private int period;
    private bool halved;
    private bool reliable = true;
    private double phase;
    private double peak = double.NaN;
    private double bandFraction = double.NaN;
    private double coverage = double.NaN;
    private double noise = double.NaN;
    private double driftSpread = double.NaN;
    /// <summary>Phase drift, divisions per second.</summary>
    private double driftSlope = double.NaN;

    /// <summary>True when the region's phase is reliable, so its steps are resampled.</summary>
    public bool IsResampled => reliable;

    internal List<SampleContext> Contexts() => models;
    internal void SetDivisions(int value) => divisions = value;
    internal int Divisions() => divisions;
    internal void SetPeriod(int value) => period = value;
    internal int Period() => period;
    /// <summary>Set for a two-flute region whose period is half the divisions; its steps carry a sign.</summary>
    internal void SetHalved(bool value) => halved = value;
    internal bool IsHalved() => halved;
    internal void SetReliable(bool value) => reliable = value;
    internal bool IsReliable() => reliable;
    internal void SetPhase(double value) => phase = value;
    internal double Phase() => phase;
    internal void SetPeak(double value) => peak = value;
    internal void SetBandFraction(double value) => bandFraction = value;
    internal double BandFraction() => bandFraction;
    internal void SetCoverage(double value) => coverage = value;
    internal double Coverage() => coverage;
    internal void SetNoise(double value) => noise = value;
    internal void SetDriftSpread(double value) => driftSpread = value;
    internal void SetDriftSlope(double value) => driftSlope = value;
}

/// <summary>
/// Result of the sign resolution (<see cref="StepPhaseFitting"/>): the common coefficients, one sign per region,
/// the best and second-best residuals, and what the resampling made of it.
/// </summary>
internal sealed class SignResolution
{
    private readonly Dictionary<int, int> signs = new();
    private double[] coefficients;
    private bool observable;
    private bool flipped;

    private double residual = double.NaN;
    private double secondResidual = double.NaN;
    /// <summary>Note of an undetermined global sign; null when none.</summary>
    public string Warning { get; private set; }
    public int ResampledCount { get; set; }
    public int DroppedCount { get; set; }
    public bool AnyResampled { get; set; }
    public bool AllResampled { get; set; }

    internal Dictionary<int, int> Signs() => signs;
    internal double[] Coefficients() => coefficients;
    internal void SetCoefficients(double[] value) => coefficients = value;
    internal void SetObservable(bool value) => observable = value;
    internal void SetFlipped(bool value) => flipped = value;
    internal void SetResidual(double value) => residual = value;
    internal void SetSecondResidual(double value) => secondResidual = value;
    internal void SetWarning(string value) => Warning = value;
}
