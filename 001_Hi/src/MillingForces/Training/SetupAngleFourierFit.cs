using System.Numerics;
using Hi.Common.Messages;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>
/// Refits the setup angles of the tools of one holder on the flute harmonic of their transverse
/// moment: the phase of the measured harmonic (idle baseline removed) against the phase of the
/// model harmonic gives the angle, modulo one flute pitch.
/// </summary>
public static class SetupAngleFourierFit
{
    /// <summary>An idle step counts for the idle baseline only this far from the nearest cut, seconds.</summary>
    public const double IdleGuard_s = 0.5;
    /// <summary>Idle time kept on each side of a mapped section for the idle baseline, seconds.</summary>
    public const double IdleSpan_s = 2.0;

    /// <summary>
    /// Fits each tool's estimate in place. A tool with a gather, solo or stored-zero refusal, or
    /// with fewer than two flutes, keeps its estimate and gets the refusal instead.
    /// </summary>
    public static void Fit(List<SetupAngleFourierFitTool> tools, IProgress<IMessage> progress, CancellationToken cancellationToken)
    {
        string toolIds = string.Join(",", tools.Select(t => t.ToolId));
        foreach (var tool in tools)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var estimate = tool.Estimate;
            if (estimate == null)
                continue;
            estimate.FourierFitToolIds = toolIds;
            estimate.MzChannelLead_ms = tool.MzChannelLead_ms;
            estimate.HolderZeroAzimuth_deg = tool.StoredZeroAzimuth_deg;
            estimate.HolderTurnRate_Hz = tool.Stretches.Select(s => s.SpindleRate_Hz).DefaultIfEmpty(double.NaN).First();
            estimate.FourierFitRefusal = tool.GatherRefusal ?? tool.AloneRefusal ?? tool.StoredZeroRefusal
                ?? (tool.FluteNum < 2 ? $"Tool {tool.ToolId} has {tool.FluteNum} flute; the Fourier fit needs two or more." : null);
            if (estimate.FourierFitRefusal != null)
                continue;

            // Σ Y·conj(M) over the steps: its phase is the flute number times the angle.
            int harmonic = tool.FluteNum;
            Complex sum = Complex.Zero;
            double measuredEnergy = 0, modelEnergy = 0;
            foreach (var stretch in tool.Stretches)
            {
                bool isMx = (tool.TransverseChannel & SampleFlag.Mx) != 0;
                var idle = isMx ? stretch.IdleMx : stretch.IdleMy;
                double baseline = idle is { Length: > 0 } ? idle.Average() : 0;
                foreach (var step in stretch.Steps)
                {
                    var model = isMx ? step.ModelMx : step.ModelMy;
                    var measured = isMx ? step.Mx : step.My;
                    if (model == null || measured == null || step.Position == null || model.Length == 0)
                        continue;
                    int n = model.Length;
                    Complex y = Complex.Zero, m = Complex.Zero;
                    for (int k = 0; k < measured.Length && k < step.Position.Length; k++)
                        y += (measured[k] - baseline) * Complex.FromPolarCoordinates(1, -harmonic * 2 * Math.PI * step.Position[k] / n);
                    for (int e = 0; e < n; e++)
                        m += model[e] * Complex.FromPolarCoordinates(1, -harmonic * 2 * Math.PI * e / n);
                    // The measured harmonic is a sum over the shots, the model one over the elements.
                    y /= Math.Max(1, Math.Min(measured.Length, step.Position.Length));
                    m /= n;
                    sum += y * Complex.Conjugate(m);
                    measuredEnergy += y.Magnitude * y.Magnitude;
                    modelEnergy += m.Magnitude * m.Magnitude;
                }
            }
            if (!(sum.Magnitude > 0))
            {
                estimate.FourierFitRefusal = $"Tool {tool.ToolId} has no flute harmonic to fit.";
                continue;
            }
            double pitch_deg = 360.0 / harmonic;
            double angle_deg = SetupAngleEstimation.RotationSignConvention * sum.Phase * 180 / Math.PI / harmonic;
            for (double a = 0; a < pitch_deg; a += 1)
                estimate.FourierFitCurve.Add((a, 1 - Math.Cos((a - angle_deg) * harmonic * Math.PI / 180)));
            estimate.AngleBeforeFourierFit_deg = estimate.Angle_deg;
            estimate.Angle_deg = SetupAngleEstimation.Wrap(angle_deg, Math.Min(estimate.Period_deg, pitch_deg));
            estimate.FourierFitScale = sum.Magnitude / modelEnergy;
            estimate.FourierFitCost = 1 - sum.Magnitude / Math.Sqrt(measuredEnergy * modelEnergy);
            estimate.AngleFromFourierFit = true;
            progress?.SystemProgressFmt("Fourier fit", $"Tool {tool.ToolId}: setup angle {estimate.Angle_deg:0.###} deg (before {estimate.AngleBeforeFourierFit_deg:0.###} deg), cost {estimate.FourierFitCost:0.####}.");
        }
    }
}
