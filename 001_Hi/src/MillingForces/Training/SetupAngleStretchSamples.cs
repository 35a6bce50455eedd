namespace Hi.MillingForces.Training;

/// <summary>
/// The composite sample of a whole setup-angle stretch (<see cref="SetupAngleStretchBuilder"/>): N
/// steps, each one channel-aligned force table taken at one commanded setup angle θ₀ (its detrended
/// steady segment, on a common <c>TicksFromStart</c> base), and the spindle rate. Pure data; the
/// estimator (<see cref="SetupAngleEstimator"/>) works on a list of these.
/// </summary>
public sealed class SetupAngleStretchSamples
{
    /// <summary>The cutter rotation rate, Hz (from the tool record's RPM): <c>cutter_hz</c>.</summary>
    public double SpindleRate_Hz { get; set; }
    
    /// <summary>The steps, one per commanded setup angle θ₀ — the θ₀ is each step's <see cref="SetupAngleStepSamples.Gate"/>.<see cref="Spans.GateSample.ToolAngleInRequestedSystem_deg"/>.</summary>
    public List<SetupAngleStepSamples> Steps { get; } = new();
    
    /// <summary>
    /// The CNC's idle (theoretical cutter-zero) channel-aligned MX / MY / MZ as a
    /// function of wall-clock tick — master's ACQ-calibrated tool-record samples at the
    /// stretch's run_number, extended a half-stud on each end (see
    /// <see cref="SetupAngleStretchBuilder"/>). The tolerance / kinematics loss path uses
    /// this for the §11.9 ε-tolerance-taint detection. Optional; default null.
    /// </summary>
    public long[]? IdleTimeTicks { get; set; }
    /// <summary>
    /// Each IdleMx, IdleMy and IdleMz entry is read against the IdleTimeTicks entry at the same
    /// index, so all four arrays should be set together and share one length.
    /// </summary>
    public double[]? IdleMx { get; set; }
    /// <summary>
    /// Same indexing as IdleMx: one MY value per IdleTimeTicks entry.
    /// </summary>
    public double[]? IdleMy { get; set; }
    /// <summary>
    /// Same indexing as IdleMx: one MZ value per IdleTimeTicks entry; null when the idle reference
    /// is absent.
    /// </summary>
    public double[]? IdleMz { get; set; }
}
