using Hi.Common.Messages;
using Hi.MillingForces.Fittings;

namespace Hi.MillingForces.Training;

/// <summary>
/// Estimates a tool's setup angle from the measured moments of its steps: the angle by which the
/// model moments must be turned to match the measured ones best, with one common scale.
/// Also holds the safety limits that decide whether an estimate may be applied to the tool.
/// </summary>
public static class SetupAngleEstimation
{
    /// <summary>Sign that turns an estimate into a change of the tool's setup angle.</summary>
    public const int RotationSignConvention = 1;
    /// <summary>Changes smaller than this are not applied.</summary>
    public const double MinDeltaToApply_deg = 0.1;
    /// <summary>Default largest step scatter of an estimate that may be applied.</summary>
    public const double MaxScatterToApply_deg = 5;
    /// <summary>Smallest contrast (mean objective over best objective) of an estimate that may be applied.</summary>
    public const double MinContrastToApply = 1.5;
    public const double MinTorqueTimedResidualRatioToApply = 0.5;
    public const double MinTorqueTimingMarginToApply_deg = 2;
    public const double MaxTorqueTimedOwnShiftToApply_deg = 10;
    /// <summary>A transverse channel with less than this share of the other's energy is low-signal.</summary>
    public const double LowSignalEnergyRatio = 0.05;
    /// <summary>An estimate needs at least this many measured samples over all its steps.</summary>
    public const int MinSampleNumToEstimate = 16;

    /// <summary>
    /// Returns why the estimate must not be applied to the tool, or null when it may be.
    /// </summary>
    public static string GetApplyRefusal(SetupAngleEstimate estimate, double maxScatter_deg)
    {
        if (estimate == null)
            return "There is no estimate.";
        if (!estimate.Succeeded || !double.IsFinite(estimate.Angle_deg))
            return $"The estimate did not succeed: {estimate.Note}";
        if (estimate.FourierFitRefusal != null)
            return estimate.FourierFitRefusal;
        if (estimate.CandidatePickedAtTorqueTiming
            && estimate.TorqueTimedResidualRatio >= MinTorqueTimedResidualRatioToApply
            && estimate.TorqueTimingMargin_deg >= MinTorqueTimingMarginToApply_deg
            && estimate.TorqueTimedOwnShift_deg > MaxTorqueTimedOwnShiftToApply_deg)
            return FormattableString.Invariant($"The candidate lies {estimate.TorqueTimedOwnShift_deg:0.#} deg off the torque timing.");
        if (estimate.AngleFromFourierFit)
            return null;
        if (!estimate.ScaleFixed)
            return "The model scale of the estimate is not fixed.";
        // The negated comparisons also refuse a NaN scatter or contrast.
        if (!(estimate.Scatter_deg <= maxScatter_deg))
            return FormattableString.Invariant($"The steps scatter by {estimate.Scatter_deg:0.##} deg, more than {maxScatter_deg:0.##} deg.");
        if (!(estimate.Contrast >= MinContrastToApply))
            return FormattableString.Invariant($"The contrast {estimate.Contrast:0.##} is below {MinContrastToApply:0.##}.");
        return null;
    }

    /// <summary>
    /// Estimates the setup angle of one tool. Each step's measured moments (at their positions, in
    /// elements of the model arrays) are matched with the model moments shifted by each candidate
    /// element; the shift with the least residual under one common positive scale is the angle,
    /// refined between elements and wrapped into the pass period. The given share of the worst
    /// steps is left out as outliers.
    /// </summary>
    public static SetupAngleEstimate Estimate(
        IEnumerable<SetupAngleStepSamples> stepSamples, SampleFlag sampleFlags, int fluteNum,
        double passAngleSpan_deg, double outlierRatio, IProgress<IMessage> progress,
        CancellationToken cancellationToken, double mzChannelLead_ms)
    {
        var estimate = new SetupAngleEstimate
        {
            FluteNum = fluteNum,
            Period_deg = passAngleSpan_deg > 0 && passAngleSpan_deg <= 360 ? passAngleSpan_deg : 360,
            MzChannelLead_ms = mzChannelLead_ms,
        };
        var channels = sampleFlags & (SampleFlag.Mx | SampleFlag.My | SampleFlag.Mz);
        if (channels == SampleFlag.None)
            channels = SampleFlag.Mx | SampleFlag.My;
        estimate.SelectedChannels = channels;
        estimate.TransverseChannels = channels & (SampleFlag.Mx | SampleFlag.My);

        var steps = stepSamples?.Where(s => s?.ModelMx != null && s.Position != null).ToList() ?? new();
        estimate.StepNum = steps.Count;
        int n = steps.Count > 0 ? steps[0].ModelMx.Length : 0;
        steps = steps.Where(s => s.ModelMx.Length == n && n > 0).ToList();
        int sampleNum = steps.Sum(s => s.Position.Length);
        if (sampleNum < MinSampleNumToEstimate)
            return Refuse(estimate, FormattableString.Invariant($"Too few samples: {sampleNum} measured samples, at least {MinSampleNumToEstimate} are needed."), progress);

        // Per step and shift: Σ y·m and Σ m² over the selected channels, and Σ y².
        var sxy = new double[steps.Count][];
        var sxx = new double[steps.Count][];
        var syy = new double[steps.Count];
        for (int i = 0; i < steps.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (sxy[i], sxx[i], syy[i]) = Correlate(steps[i], channels, n);
        }

        var used = Enumerable.Range(0, steps.Count).Where(i => syy[i] > 0).ToList();
        var objective = Objective(used, sxy, sxx, syy, n);
        int best = ArgMin(objective);
        // Outliers: the worst share of the steps by their residual at the common best shift.
        int dropNum = (int)Math.Floor(Math.Max(0, outlierRatio) * used.Count);
        if (dropNum > 0 && used.Count - dropNum >= 1)
        {
            used = used.OrderBy(i => StepObjective(sxy[i][best], sxx[i][best], syy[i]) / syy[i])
                .Take(used.Count - dropNum).OrderBy(i => i).ToList();
            objective = Objective(used, sxy, sxx, syy, n);
            best = ArgMin(objective);
        }
        double total = used.Sum(i => syy[i]);
        double sumXy = used.Sum(i => sxy[i][best]), sumXx = used.Sum(i => sxx[i][best]);
        estimate.UsedStepNum = used.Count;
        estimate.ScaleRatio = sumXx > 0 ? sumXy / sumXx : double.NaN;
        estimate.ScaleFixed = estimate.ScaleRatio > 0 && double.IsFinite(estimate.ScaleRatio);
        if (used.Count == 0 || !estimate.ScaleFixed)
            return Refuse(estimate, "The measured moments do not match the model moments at any angle.", progress);

        double degPerElement = 360.0 / n;
        double shift = Refine(objective, best);
        estimate.Angle_deg = Wrap(RotationSignConvention * shift * degPerElement, estimate.Period_deg);
        estimate.FixedScaleAngle_deg = estimate.Angle_deg;
        estimate.Objective = objective[best] / total;
        estimate.CorrelationR = Math.Sqrt(Math.Max(0, 1 - estimate.Objective));
        estimate.Contrast = objective.Average() / Math.Max(objective[best], 1e-12 * total);
        estimate.ChannelToModelRatio = Math.Sqrt(total / sumXx);
        int mirror = (best + n / 2) % n;
        estimate.MirrorAngle_deg = Wrap(RotationSignConvention * mirror * degPerElement, 360);
        estimate.MirrorObjectiveRatio = objective[mirror] / Math.Max(objective[best], 1e-12 * total);
        int alternative = Enumerable.Range(0, n)
            .Where(s => IsLocalMin(objective, s) && Math.Abs(Wrap((s - best) * degPerElement, estimate.Period_deg)) > 2 * degPerElement)
            .DefaultIfEmpty(-1).MinBy(s => s < 0 ? double.PositiveInfinity : objective[s]);
        if (alternative >= 0)
        {
            estimate.AlternativeAngle_deg = Wrap(RotationSignConvention * alternative * degPerElement, estimate.Period_deg);
            estimate.AlternativeObjectiveRatio = objective[alternative] / Math.Max(objective[best], 1e-12 * total);
        }
        for (int s = 0; s < n; s++)
            estimate.Curve.Add((Wrap(RotationSignConvention * s * degPerElement, 360), objective[s] / total));

        double scatterSum = 0;
        for (int i = 0; i < steps.Count; i++)
        {
            int own = ArgMin(Enumerable.Range(0, n).Select(s => StepObjective(sxy[i][s], sxx[i][s], syy[i])).ToArray());
            double ownAngle = Wrap(RotationSignConvention * own * degPerElement, estimate.Period_deg);
            bool isUsed = used.Contains(i);
            estimate.Steps.Add(new SetupAngleStepEstimate
            {
                StepIndex = steps[i].StepIndex,
                AlignedBin = own,
                Angle_deg = ownAngle,
                Weight = syy[i],
                ResidualRatio = syy[i] > 0 ? StepObjective(sxy[i][best], sxx[i][best], syy[i]) / syy[i] : double.NaN,
                InstanceNum = steps[i].Position.Length,
                ModelRipple = ModelRipple(steps[i], channels),
                Used = isUsed,
            });
            if (isUsed)
                scatterSum += syy[i] * Math.Pow(Wrap(ownAngle - estimate.Angle_deg, estimate.Period_deg), 2);
        }
        estimate.Scatter_deg = Math.Sqrt(scatterSum / total);
        estimate.MeanModelRipple = estimate.Steps.Where(s => s.Used).Average(s => s.ModelRipple);
        estimate.Succeeded = true;
        estimate.Note = FormattableString.Invariant(
            $"Setup angle {estimate.Angle_deg:0.###} deg of period {estimate.Period_deg:0.###} deg from {estimate.UsedStepNum}/{estimate.StepNum} steps, contrast {estimate.Contrast:0.##}, scatter {estimate.Scatter_deg:0.##} deg.");
        progress?.SystemProgress("Setup angle", estimate.Note);
        return estimate;
    }

    private static SetupAngleEstimate Refuse(SetupAngleEstimate estimate, string note, IProgress<IMessage> progress)
    {
        estimate.Succeeded = false;
        estimate.Note = note;
        progress?.SystemWarning("Setup angle", note);
        return estimate;
    }

    private static (double[] Sxy, double[] Sxx, double Syy) Correlate(SetupAngleStepSamples step, SampleFlag channels, int n)
    {
        var sxy = new double[n];
        var sxx = new double[n];
        double syy = 0;
        foreach (var (flag, model, measured) in new[]
                 {
                     (SampleFlag.Mx, step.ModelMx, step.Mx),
                     (SampleFlag.My, step.ModelMy, step.My),
                     (SampleFlag.Mz, step.ModelMz, step.Mz),
                 })
        {
            if ((channels & flag) == 0 || model == null || measured == null)
                continue;
            for (int k = 0; k < step.Position.Length && k < measured.Length; k++)
            {
                double y = measured[k];
                if (!double.IsFinite(y) || !double.IsFinite(step.Position[k]))
                    continue;
                syy += y * y;
                for (int s = 0; s < n; s++)
                {
                    double m = Interpolate(model, step.Position[k] + s);
                    sxy[s] += y * m;
                    sxx[s] += m * m;
                }
            }
        }
        return (sxy, sxx, syy);
    }

    /// <summary>Linear interpolation of a periodic array at a position in elements.</summary>
    private static double Interpolate(double[] values, double position)
    {
        int n = values.Length;
        double p = position - n * Math.Floor(position / n);
        int lo = (int)Math.Floor(p) % n;
        double frac = p - Math.Floor(p);
        return values[lo] * (1 - frac) + values[(lo + 1) % n] * frac;
    }

    /// <summary>Residual of one step at one shift under its own best positive scale.</summary>
    private static double StepObjective(double sxy, double sxx, double syy)
        => sxy > 0 && sxx > 0 ? syy - sxy * sxy / sxx : syy;

    /// <summary>Residual of the used steps at each shift under one common positive scale.</summary>
    private static double[] Objective(List<int> used, double[][] sxy, double[][] sxx, double[] syy, int n)
    {
        double total = used.Sum(i => syy[i]);
        var objective = new double[n];
        for (int s = 0; s < n; s++)
            objective[s] = StepObjective(used.Sum(i => sxy[i][s]), used.Sum(i => sxx[i][s]), total);
        return objective;
    }

    private static int ArgMin(double[] values)
    {
        int best = 0;
        for (int i = 1; i < values.Length; i++)
            if (values[i] < values[best])
                best = i;
        return best;
    }

    private static bool IsLocalMin(double[] values, int i)
    {
        int n = values.Length;
        return values[i] <= values[(i - 1 + n) % n] && values[i] <= values[(i + 1) % n];
    }

    /// <summary>Parabolic refinement of a minimum between its neighbours.</summary>
    private static double Refine(double[] values, int i)
    {
        int n = values.Length;
        if (n < 3)
            return i;
        double left = values[(i - 1 + n) % n], center = values[i], right = values[(i + 1) % n];
        double curvature = left - 2 * center + right;
        return curvature > 0 ? i + 0.5 * (left - right) / curvature : i;
    }

    private static double ModelRipple(SetupAngleStepSamples step, SampleFlag channels)
    {
        var model = (channels & SampleFlag.Mx) != 0 ? step.ModelMx : (channels & SampleFlag.My) != 0 ? step.ModelMy : step.ModelMz;
        if (model == null || model.Length == 0)
            return double.NaN;
        double max = model.Max(), min = model.Min(), scale = Math.Max(Math.Abs(max), Math.Abs(min));
        return scale > 0 ? (max - min) / (2 * scale) : 0;
    }

    /// <summary>Wraps an angle into [-period/2, period/2).</summary>
    internal static double Wrap(double angle_deg, double period_deg)
        => angle_deg - period_deg * Math.Floor((angle_deg + period_deg / 2) / period_deg);
}
