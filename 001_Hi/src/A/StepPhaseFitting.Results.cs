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

    internal void A(string error) => Error = error;
    internal List<PhaseRegion> a() => regions;
    internal Dictionary<int, int> B() => regionOfStep;
    internal Dictionary<int, int> b() => codeOfStep;
    internal List<int> C() => dropped;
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

    internal List<SampleContext> A() => models;
    internal void A(int value) => divisions = value;
    internal int a() => divisions;
    internal void a(int value) => period = value;
    internal int B() => period;
    /// <summary>Set for a two-flute region whose period is half the divisions; its steps carry a sign.</summary>
    internal void a(bool value) => halved = value;
    internal bool G() => halved;
    internal void A(bool value) => reliable = value;
    internal bool E() => reliable;
    internal void A(double value) => phase = value;
    internal double b() => phase;
    internal void a(double value) => peak = value;
    internal void C(double value) => bandFraction = value;
    internal double C() => bandFraction;
    internal double e() => bandFraction;
    internal void c(double value) => coverage = value;
    internal double F() => coverage;
    internal void D(double value) => noise = value;
    internal void B(double value) => driftSpread = value;
    internal void b(double value) => driftSlope = value;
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

    internal Dictionary<int, int> A() => signs;
    internal double[] a() => coefficients;
    internal void A(double[] value) => coefficients = value;
    internal void a(bool value) => observable = value;
    internal void A(bool value) => flipped = value;
    internal void A(double value) => residual = value;
    internal void a(double value) => secondResidual = value;
    internal void A(string value) => Warning = value;
}
