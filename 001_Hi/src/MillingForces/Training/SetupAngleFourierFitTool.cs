using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>
/// The setup-angle fit for ONE tool: its record fields, its setup data (the stretches, each of whose
/// steps' detrended segments are channel-aligned and packed at their own shift accumulations), and
/// the estimate (the tool's own φ_j, φ_ij, shifts) — see
/// <c>PLAN-MILLING-FORCES-SETUP-ANGLES-2026-05-16.md</c> §3.3, §6. Pure data. Mirrors
/// <c>FourierFitTool_deltax</c> (the ΔX bank's tool record).
/// </summary>
public sealed class SetupAngleFourierFitTool
{
    /// <summary>The tool's record id (master's <c>TOOL_HM1_ID</c>) — the join handle for the
    /// estimate's frozen per-tool record (cutter geometry, feeds, RPM). -1 if unknown.</summary>
    public int ToolId { get; set; } = -1;
    
    /// <summary>The number of flutes. >= 2 (the Fourier path's single-flute guard).</summary>
    public int FluteNum { get; set; }
    
    /// <summary>The full integration period, degrees (<c>+360</c>, or the tool's <c>PVF_MISS_DIST</c>).</summary>
    public double Period_deg { get; set; } = 360d;
    
    /// <summary>
    /// Which stalk carries the lateral cutting force — the same channel as the ΔX bank
    /// (<see cref="TrainArtifact.TransverseChannel"/>): <c>YRipple</c> ⇒ MX, <c>XRipple</c> ⇒ MY.
    /// </summary>
    public SampleFlag TransverseChannel { get; set; } = SampleFlag.YRipple;
    
    /// <summary>
    /// The configured milling-moment lead, ms — how far the MZ shift sits ahead of the lateral shift
    /// (<see cref="SpindleTimeStep.MzChannelLead_ms"/>), MEASURED on the stored parameter-zero bank;
    /// the spindle angular rate from the tool record (<see cref="SetupAngleStretchSamples.SpindleRate_Hz"/>).
    /// 0 on banks predating the measurement. The §6.4 / §11.3 spin-derivative term applies when this is nonzero.
    /// </summary>
    public double MzChannelLead_ms { get; set; }
    
    /// <summary>
    /// The stored parameter-zero curve's gauge azimuth at the period rise (inverted from its own
    /// spin derivative at a strictly ramping shift); <c>NaN</c> when it cannot be pinned. The
    /// externally-pinnable φ_j base: resume adopts φ_j ≡ this (§5.6, §11.8) and solves only
    /// the setup angles. See <see cref="SpindleKinematics.GaugeAzimuthAtPeriodRise(double[],double[])"/>.
    /// </summary>
    public double StoredZeroAzimuth_deg { get; set; } = double.NaN;
    
    /// <summary>
    /// User-actionable refusal for <see cref="StoredZeroAzimuth_deg"/>; else null. Resume
    /// refuses on it unless an external φ_j basis pin is given (§5.6, §11.8).
    /// </summary>
    public string? StoredZeroRefusal { get; set; }

    /// <summary>The setup data: one entry per θ₀ stretch (its steps, each channel-aligned at its own shifts) + the spindle rate.</summary>
    public List<SetupAngleStretchSamples> Stretches { get; } = new();

    /// <summary>The estimate (θ₀,set/θ₀/δ_θ₀/φ_ij per tool plus the shifts); null until fit, and on a structured refusal.</summary>
    public SetupAngleEstimate? Estimate { get; set; }

    /// <summary>User-actionable refusal when <see cref="Estimate"/> is null for the same-run gather (setup-data defects: too few θ₀, too few harmonics, excluded/non-finite steps); else null.</summary>
    public string? GatherRefusal { get; set; }

    /// <summary>The solo-tool refusal when <see cref="Estimate"/> is null for a single-tool set
    /// (§11.16): its own period's nominal is NOT globally identifiable, though the others still fit; else null.</summary>
    public string? AloneRefusal { get; set; }
}
