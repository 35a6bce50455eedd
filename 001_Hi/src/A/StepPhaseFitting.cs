/*
 * Estimates, for every step, which division of a revolution lines up with a common phase, from
 * training samples that each step has already split into divisions. GroupByPhase builds one
 * DivisionFit per step and rejects unusable steps. It then chains consecutive compatible steps
 * into regions and gives each region a phase. That phase comes from correlating per-division
 * output amplitudes with per-division input band amplitudes, and each kept step gets an integer
 * code in the result. ResolveSigns solves pooled least squares with one ±1 sign per halved region,
 * exhaustively or heuristically. Regroup and FinalCodes take that PhaseGrouping together with a
 * SignResolution to shift region codes or to add half a period for negatively signed halved
 * regions.
 */
namespace A;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using MathNet.Numerics.LinearAlgebra.Double;
using Hi.Geom.UnitUtils;
using Hi.Common.Messages;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.Training;

/// <summary>
/// Per-step phase fitting: groups consecutive steps into regions, finds each region's
/// common phase, resolves step sign ambiguities and offers a single-shift rescue pass.
/// </summary>
internal static class StepPhaseFitting
{
    // ---------------------------------------------------------------- Parameters

    private const double DurationTolerance = 0.001;  // relative step-duration tolerance within a region
    private const double TrimFraction = 0.1;         // per-end trim of the consensus mean

    private const int MinProfileDivisions = 4;       // minimum valid divisions for a profile
    private const int MinDivisions = 5;              // minimum valid divisions for coverage and drift
    private const int MinMedianCount = 3;            // minimum median sample count for drift
    private const double MaxGapRevolutions = 4.0;    // maximum gap between steps of a region
    private const double RelativeTolerance = 0.001;
    private const double MinRatio = 0.4;             // coverage/band ratio low threshold
    private const double MaxRatio = 2.5;             // coverage/band ratio high threshold
    private const double MaxActiveFraction = 0.95;   // active fraction that counts as multi-lobe
    private const double SymmetryTolerance = 0.05;   // half-period symmetry tolerance
    /// <summary>
    /// With 20 free regions the exhaustive search in ResolveSigns runs through up to 2^20 =
    /// 1,048,576 sign patterns; more regions go to the heuristic SearchSigns.
    /// </summary>
    private const int MaxExhaustiveSigns = 20;       // exact sign-search feasibility limit
    /// <summary>
    /// Regroup evaluates shifts from -3 to +3, which is seven candidates per region including the
    /// current assignment at shift 0.
    /// </summary>
    private const int MaxShift = 3;                  // rescue shift range, divisions

    private const double MaxRegionRevolutions = 512.0; // maximum region length, revolutions
    private const double MinBandFraction = 0.2;        // minimum band fraction for a reliable phase

    // ---------------------------------------------------------------- Public entry

    /// <summary>
    /// Evaluates all steps: builds one fit per step, groups them into regions and
    /// assembles one phase per region.
    /// </summary>
    internal static PhaseGrouping GroupByPhase(
        IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> evals,
        IReadOnlyDictionary<int, SampleContext> sset,
        SampleFlag flag,
        int divisions,
        IProgress<IMessage>? prog,
        CancellationToken ct)
    {
        // The result collects dropped step keys, regions and the step-to-region and step-to-code
        // maps. Every early return below leaves whatever was filled so far, plus the error.
        PhaseGrouping result = new();

        // The two chosen flags become categories 0 and 1 inside DivisionFit.Create. EHR/EOHR takes
        // precedence when all four flags are present.
        SampleFlag first, second;
        if (flag.HasFlag(SampleFlag.EHR) && flag.HasFlag(SampleFlag.EOHR))
        {
            first = SampleFlag.EHR;
            second = SampleFlag.EOHR;
        }
        else if (flag.HasFlag(SampleFlag.Prec) && flag.HasFlag(SampleFlag.Load))
        {
            first = SampleFlag.Prec;
            second = SampleFlag.Load;
        }
        else
        {
            // Neither pair is fully present in the flag, so no fit can be built and the grouping
            // stops with an error.
            result.SetError(ala.atx.fs());
            return result;
        }

        // Prec/Load combined with an EHR or EOHR flag is refused when any step's model has FluteNum ==
        // 2.
        if (first == SampleFlag.Prec &&
            (flag.HasFlag(SampleFlag.EHR) || flag.HasFlag(SampleFlag.EOHR)))
        {
            if (sset.Values.Any(s => s.FluteNum == 2))
            {
                result.SetError(ala.atx.fT());
                return result;
            }
        }

        // ---- One fit per step ----
        List<DivisionFit> fits = [];
        // These counters only pick the error or warning text after the loop. Steps dropped for
        // unknown keys or a null fit are not counted.
        int multiLobeRejected = 0, syntheticRejected = 0;
        // Steps are processed in model TimeSpan order, with unknown keys last, so regions follow time
        // order.
        foreach (var e in evals.OrderBy(e => sset.TryGetValue(e.Key, out var m) ? m.TimeSpan : TimeSpan.MaxValue))
        {
            ct.ThrowIfCancellationRequested();

            // A step without a context is dropped silently and does not abort the grouping.
            if (!sset.TryGetValue(e.Key, out var s))
            {
                result.Dropped().Add(e.Key);
                continue;
            }
            // A FluteNum other than 1 or 2 aborts the whole grouping instead of dropping only this
            // step.
            if (s.FluteNum is not 1 and not 2)
            {
                result.SetError(
                    ala.atx.ft() + ala.atx.Bq() + e.Key
                  + ala.atx.BJ() + s.FluteNum + ala.atx.aL());
                return result;
            }

            // Create returns null when the step has no divisions, or when some division lacks an
            // input vector in either category.
            DivisionFit? fit = DivisionFit.Create(e.Key, e.Value, s, first, second);
            if (fit is null)
            {
                result.Dropped().Add(e.Key);
                prog?.SystemWarningFmt(ala.atx.fU(),
                    FormattableStringFactory.Create(ala.atx.fu(), e.Key), null);
                continue;
            }

            // Multi-lobe test: with Period 8 the bound is 7.6, so all 8 positions must be active.
            // For unhalved fits ActiveCount is BandCount, so with 20 divisions 19 or more banded
            // divisions reject the step.
            if (fit.ActiveCount >= MaxActiveFraction * fit.Period)
            {
                multiLobeRejected++;
                result.Dropped().Add(e.Key);
                continue;
            }
            // Symmetric stays true for fits whose period was not halved, so this check can only
            // reject halved fits.
            if (!fit.Symmetric)
            {
                syntheticRejected++;
                result.Dropped().Add(e.Key);
                continue;
            }

            fits.Add(fit);
        }

        // Everything was rejected. The message shows the two counts only when at least one step
        // fell to the lobe or symmetry checks; otherwise a generic error is set.
        if (fits.Count == 0)
        {
            result.SetError(multiLobeRejected + syntheticRejected > 0
                ? ala.atx.fv() + multiLobeRejected
                  + ala.atx.fW() + ala.atx.fw() + syntheticRejected + ala.atx.fX() + ala.atx.fx()
                : ala.atx.fV());
            return result;
        }
        // Rejections outnumbering kept steps fail the whole grouping; for example 3 multi-lobe
        // rejections against 2 kept fits is an error.
        if (multiLobeRejected > fits.Count)
        {
            result.SetError(ala.atx.fY() + multiLobeRejected
                 + ala.atx.fy() + fits.Count + ala.atx.fZ() + ala.atx.fz());
            return result;
        }
        if (syntheticRejected > fits.Count)
        {
            result.SetError(ala.atx.GA() + ala.atx.Eb() + syntheticRejected
                 + ala.atx.Ga() + fits.Count + ala.atx.GB() + ala.atx.Gb());
            return result;
        }
        // Fewer rejections than kept steps only produce a warning, and grouping continues with the
        // kept fits.
        if (multiLobeRejected > 0 || syntheticRejected > 0)
        {
            prog?.SystemWarningFmt(ala.atx.GC(),
                FormattableStringFactory.Create(ala.atx.Gc(), multiLobeRejected, syntheticRejected), null);
        }

        // GroupRegions also writes each fit's Offset. AssembleStep and the code computation below
        // depend on it.
        foreach (var group in GroupRegions(fits, divisions))
        {
            ct.ThrowIfCancellationRequested();

            PhaseRegion step = AssembleStep(group);
            // The index is taken before Add so it equals the region's position. Unreliable regions
            // are still added, so region indices stay aligned with Regions() even though their
            // steps get no code.
            int newIndex = result.Regions().Count;
            result.Regions().Add(step);

            // An unreliable region keeps its slot but all its steps are dropped. No RegionOfStep
            // or CodeOfStep entry is made for them.
            if (!step.IsReliable())
            {
                foreach (var fit in group)
                {
                    result.Dropped().Add(fit.StepKey);
                }
                prog?.SystemWarningFmt(ala.atx.GD(),
                    FormattableStringFactory.Create(ala.atx.Gd(),
                        group.First().StepKey, group.Last().StepKey,
                        PercentText.OfRatio(step.BandFraction()),
                        PercentText.OfRatio(step.Coverage()), step.BandFraction()), null);
                continue;
            }

            foreach (var fit in group)
            {
                // RegionOfStep and CodeOfStep are filled together, so every coded step has a
                // region index, which FinalCodes relies on.
                result.RegionOfStep()[fit.StepKey] = newIndex;
                // Step code is the region phase plus this step's offset, rounded and wrapped; for
                // example phase 3.6, offset 10.2 and Divisions() = 8 give 14 mod 8 = 6.
                result.CodeOfStep()[fit.StepKey] = Mod((int)Math.Round(step.Phase() + fit.Offset), step.Divisions());
            }
        }

        // Regions may exist yet all be unreliable; in that case no step has a code and the
        // grouping reports an error.
        if (result.CodeOfStep().Count == 0)
        {
            result.SetError(ala.atx.GE());
        }
        return result;
    }

    // ---------------------------------------------------------------- Small helpers

    private static int Mod(this int n, int m) => ((n % m) + m) % m;
    /// <summary>
    /// Floor-based modulo giving a value in [0, m) for positive m; for example Mod(-0.5, 8.0) =
    /// -0.5 - 8 * (-1) = 7.5.
    /// </summary>
    private static double Mod(this double n, double m) => n - (m * Math.Floor(n / m));

    /// <summary>
    /// Robust central value of one division's outputs. It is NaN when empty, a plain mean below
    /// five values, and otherwise a mean with the extremes cut off.
    /// </summary>
    private static double Consensus(List<double> values)
    {
        int n = values.Count;
        if (n == 0)
        {
            return double.NaN;
        }
        if (n < 5)
        {
            return values.Average();
        }
        // Trimmed mean
        int trim = Math.Max(1, (int)(n * TrimFraction));
        return values.OrderBy(v => v).Skip(trim).Take(n - (2 * trim)).Average();
    }

    /// <summary>
    /// Per-division norm of both categories' input vectors; values at or below
    /// 1e-9 of the largest count as zero.
    /// </summary>
    private static double[] BandAmplitudes(double[][][] logP, int n)
    {
        // Each division's amplitude is the Euclidean norm of both categories' input vectors taken
        // together. For example, vectors [3] and [4] give 5.
        double[] amp = new double[n];
        for (int r = 0; r < n; r++)
        {
            double sum = 0;
            for (int flag = 0; flag < 2; flag++)
            {
                double[] v = logP[flag][r];
                for (int k = 0; k < v.Length; k++)
                {
                    sum += v[k] * v[k];
                }
            }
            amp[r] = Math.Sqrt(sum);
        }
        // The cutoff is relative to the largest amplitude. When every amplitude is zero the
        // threshold is zero and all entries stay zero, and BandCount then comes out as 0.
        double threshold = amp.Max() * 1e-9;
        for (int r = 0; r < n; r++)
        {
            if (amp[r] <= threshold)
            {
                amp[r] = 0.0;
            }
        }
        return amp;
    }

    // ---------------------------------------------------------------- Shift rescue

    /// <summary>
    /// Tries a single shift of each step's division assignment and keeps it where it
    /// lowers the least-squares residual of the pooled samples.
    /// </summary>
    internal static bool Regroup(
        IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> evals,
        PhaseGrouping result,
        SignResolution signs,
        SampleFlag flag,
        CancellationToken ct)
    {
        // Without solved coefficients there is nothing to measure residuals against, so no shift
        // is attempted.
        if (signs.Coefficients() == null)
        {
            return false;
        }
        double[] coef = signs.Coefficients();
        int dim = coef.Length;
        // Only steps that received a code take part, so steps dropped by GroupByPhase, including
        // those in unreliable regions, are left out.
        Dictionary<int, List<List<TrainingSample>>> samples = evals
            .Where(e => result.CodeOfStep().ContainsKey(e.Key))
            .ToDictionary(e => e.Key, e => e.Value);
        // Builds one member list per region index. Regions whose steps got no code keep an empty
        // list and are skipped in the shift loop.
        List<List<int>> members = result.Regions().Select(_ => new List<int>()).ToList();
        foreach (var kv in result.RegionOfStep())
        {
            if (samples.ContainsKey(kv.Key))
            {
                members[kv.Value].Add(kv.Key);
            }
        }

        // Residual of each sample against the current coefficients at the current codes (shift 0).
        // Only the first min(InputArray.Length, dim) inputs enter the prediction.
        var residuals = new List<(SampleInstance Instance, double Residual)>();
        for (int z = 0; z < result.Regions().Count; z++)
        {
            foreach (var sample in StepSamples(z, 0))
            {
                double pred = 0;
                for (int k = 0; k < Math.Min(sample.InputArray.Length, dim); k++)
                {
                    pred += sample.InputArray[k] * coef[k];
                }
                residuals.Add((sample.Category.SampleInstance, Math.Abs(pred - sample.Output)));
            }
        }
        if (residuals.Count == 0)
        {
            return false;
        }
        // Outlier cut is five times the upper median residual; for residuals 1, 2, 3, 4
        // ElementAt(2) = 3 gives threshold 15. The outlier set is fixed here and reused for every
        // shift tried below.
        double threshold = 5.0 * residuals.Select(r => r.Residual).OrderBy(v => v).ElementAt(residuals.Count / 2);
        // A zero median makes the threshold zero, and then no sample is treated as an outlier.
        HashSet<SampleInstance> outliers = threshold > 0
            ? residuals.Where(r => r.Residual > threshold).Select(r => r.Instance).ToHashSet()
            : new HashSet<SampleInstance>();

        // Pooled normal equations of all regions at their current codes. Each region's term is
        // later swapped out against shifted versions of itself.
        double[,] ata = new double[dim, dim];
        double[] atb = new double[dim];
        double btb = 0;
        for (int z = 0; z < result.Regions().Count; z++)
        {
            AddNormalTerm(ata, atb, ref btb, Normal(z, 0), 1, dim);
        }

        bool changed = false;
        // A single greedy pass in region order. An accepted shift updates the pooled system before
        // the next region is tried, so later regions are judged against earlier changes.
        for (int z = 0; z < result.Regions().Count; z++)
        {
            if (members[z].Count == 0)
            {
                continue;
            }
            ct.ThrowIfCancellationRequested();

            // Removing the region's own term gives the system of all other regions, so each
            // candidate shift is judged with only this region moved.
            var own = Normal(z, 0);
            double[,] baseAta = (double[,])ata.Clone();
            double[] baseAtb = (double[])atb.Clone();
            double baseBtb = btb;
            AddNormalTerm(baseAta, baseAtb, ref baseBtb, own, -1, dim);

            int bestShift = 0;
            double bestResidual = double.PositiveInfinity;
            var bestTerm = own;
            for (int shift = -MaxShift; shift <= MaxShift; shift++)
            {
                var term = shift == 0 ? own : Normal(z, shift);
                double[,] tryAta = (double[,])baseAta.Clone();
                double[] tryAtb = (double[])baseAtb.Clone();
                double tryBtb = baseBtb;
                AddNormalTerm(tryAta, tryAtb, ref tryBtb, term, 1, dim);
                double residual = Residual(tryAta, tryAtb, tryBtb);
                // Ties go to shift 0. It replaces an equal earlier result through <=, and shifts
                // after it need a strictly lower residual.
                if (residual < bestResidual || (shift == 0 && residual <= bestResidual))
                {
                    bestResidual = residual;
                    bestShift = shift;
                    bestTerm = term;
                }
            }

            // The phase wraps modulo Period() while codes wrap modulo each step's division count;
            // for example phase 7.4, shift 2 and Period 8 give 1.4, and code 6 with 8 divisions
            // gives 0.
            if (bestShift != 0)
            {
                changed = true;
                PhaseRegion step = result.Regions()[z];
                // Step phase wraps modulo Period(), while member codes wrap modulo each step's own
                // division count.
                step.SetPhase(Mod(step.Phase() + bestShift, step.Period()));
                foreach (int key in members[z])
                {
                    result.CodeOfStep()[key] = Mod(result.CodeOfStep()[key] + bestShift, samples[key].Count);
                }
                // The base system plus the winning term becomes the new pooled system, so the next
                // region starts from the accepted state.
                ata = baseAta;
                atb = baseAtb;
                btb = baseBtb;
                AddNormalTerm(ata, atb, ref btb, bestTerm, 1, dim);
            }
        }
        return changed;

        // A halved region with a negative sign reads its samples half a revolution away, Period()
        // divisions further on, which is the same offset FinalCodes applies. All other regions use
        // no extra offset.
        int SignShift(int step)
        {
            if (!result.Regions()[step].IsHalved() || !signs.Signs().TryGetValue(step, out int sign) || sign >= 0)
            {
                return 0;
            }
            return result.Regions()[step].Period();
        }

        // Each member step contributes the samples of one division, at index code + sign offset +
        // shift wrapped by that step's division count. Only samples whose category shares a bit
        // with flag are kept.
        IEnumerable<TrainingSample> StepSamples(int step, int shift)
        {
            int extra = SignShift(step);
            foreach (int key in members[step])
            {
                List<List<TrainingSample>> divs = samples[key];
                int index = Mod(result.CodeOfStep()[key] + extra + shift, divs.Count);
                foreach (var sample in divs[index])
                {
                    if ((flag & sample.Category.SampleDataEnum) != 0)
                    {
                        yield return sample;
                    }
                }
            }
        }

        (double[,], double[], double) Normal(int step, int shift)
        {
            double[,] m = new double[dim, dim];
            double[] v = new double[dim];
            double yy = 0;
            foreach (var sample in StepSamples(step, shift))
            {
                if (outliers.Contains(sample.Category.SampleInstance))
                {
                    continue;
                }
                double[] x = sample.InputArray;
                double y = sample.Output;
                yy += y * y;
                for (int r = 0; r < dim; r++)
                {
                    v[r] += x[r] * y;
                    for (int c = r; c < dim; c++)
                    {
                        m[r, c] += x[r] * x[c];
                    }
                }
            }
            return (m, v, yy);
        }

        // Mirrors the upper triangle into a full symmetric matrix. It returns y^T y - b^T A^+ b,
        // the least-squares sum of squared residuals. The pseudo-inverse keeps this defined when
        // the pooled system is singular.
        double Residual(double[,] m, double[] v, double yy)
        {
            double[,] full = new double[dim, dim];
            for (int r = 0; r < dim; r++)
            {
                for (int c = r; c < dim; c++)
                {
                    full[r, c] = m[r, c];
                    full[c, r] = m[r, c];
                }
            }
            double[,] inverse = DenseMatrix.OfArray(full).PseudoInverse().ToArray();
            double explained = 0;
            for (int r = 0; r < dim; r++)
            {
                double acc = 0;
                for (int c = 0; c < dim; c++)
                {
                    acc += inverse[r, c] * v[c];
                }
                explained += v[r] * acc;
            }
            return yy - explained;
        }
    }

    // ------------------------------------------------------------------ Regions

    private static List<List<DivisionFit>> GroupRegions(List<DivisionFit> fits, int divisions)
    {
        // One linear scan in the incoming order, which GroupByPhase has sorted by TimeSpan. A new
        // region starts whenever any continuation test fails, beginning with the first fit.
        List<List<DivisionFit>> groups = [];
        List<DivisionFit>? current = null;
        DivisionFit? prev = null;
        foreach (var fit in fits)
        {
            bool split;
            // A region continues only while MachiningTool, division count, FluteNum and step duration (within
            // 0.1%) match, the gap from the previous step's end is at most 4 revolutions and the
            // region spans at most 512 revolutions.
            if (prev != null
                && prev.Model.MachiningTool == fit.Model.MachiningTool
                && prev.Divisions == fit.Divisions
                && prev.Model.FluteNum == fit.Model.FluteNum
                && !(Math.Abs((prev.Model.CyclePeriod - fit.Model.CyclePeriod).TotalSeconds) > DurationTolerance * fit.Model.CyclePeriod.TotalSeconds)
                && !(fit.Model.TimeSpan - RegionEnd(prev, divisions) > MaxGapRevolutions * fit.Model.CyclePeriod)
                && !(fit.Model.TimeSpan - current![0].Model.TimeSpan > MaxRegionRevolutions * fit.Model.CyclePeriod))
            {
                // Steps with and without a _tangentialAngle_rad phase are never mixed, because offsets between them
                // cannot use that phase.
                split = double.IsNaN(prev.Model._tangentialAngle_rad) != double.IsNaN(fit.Model._tangentialAngle_rad);
            }
            else
            {
                split = true;
            }
            if (split)
            {
                current = [];
                groups.Add(current);
            }
            current!.Add(fit);
            prev = fit;
        }

        // Within each region, Offset counts divisions elapsed since the region's first step. It
        // uses the divisions argument and not each fit's own Divisions.
        double radPerDivision = 2 * Math.PI / divisions;
        foreach (var group in groups)
        {
            DivisionFit first = group[0];
            double elapsed = 0;
            DivisionFit? last = null;
            foreach (var fit in group)
            {
                if (last != null)
                {
                    // Example: 8 divisions and CyclePeriod 0.1 s make one division 0.0125 s, so a
                    // step starting 0.05 s after the previous one adds 4 divisions.
                    elapsed += (fit.Model.TimeSpan - last.Model.TimeSpan).TotalSeconds / (fit.Model.CyclePeriod.TotalSeconds / divisions);
                }
                double phase = 0;
                if (!double.IsNaN(fit.Model._tangentialAngle_rad) && !double.IsNaN(first.Model._tangentialAngle_rad))
                {
                    // _tangentialAngle_rad is in radians; the difference from the first step is converted to
                    // divisions and added to elapsed.
                    phase = (fit.Model._tangentialAngle_rad - first.Model._tangentialAngle_rad) / radPerDivision;
                }
                // The angle term adds, for example, 2 divisions when the angle differs by π/2 rad
                // with 8 divisions, since one division is π/4 rad.
                fit.Offset = elapsed + phase;
                last = fit;
            }
        }
        return groups;
    }

    /// <summary>
    /// A step's end is its start plus DivisionSpan divisions of its cycle period; DivisionSpan
    /// comes from the largest LocalDivisionIndex in division 0.
    /// </summary>
    private static TimeSpan RegionEnd(DivisionFit fit, int divisions)
        => fit.Model.TimeSpan + fit.DivisionSpan * (fit.Model.CyclePeriod / divisions);

    // ------------------------------------------------------------------ Step assembly

    /// <summary>
    /// Combines the region's per-step correlation profiles into one phase, estimates the
    /// noise level and coverage, and fits the phase drift over time.
    /// </summary>
    private static PhaseRegion AssembleStep(List<DivisionFit> fits)
    {
        // Division count, period and FluteNum are taken from the first fit; GroupRegions only
        // groups fits with equal division count and FluteNum, so they are shared by the region.
        DivisionFit first = fits[0];
        PhaseRegion step = new();
        step.SetDivisions(first.Divisions);
        step.SetPeriod(first.Period);
        step.Contexts().AddRange(fits.Select(f => f.Model));
        // The flag holds only for FluteNum == 2 steps whose period was halved.
        step.SetHalved(first.Model.FluteNum == 2 && step.Period() < step.Divisions());
        // Provisional band fraction as the median of BandCount / Divisions. It is replaced further
        // down when at least one fit has five or more valid divisions.
        step.SetBandFraction(Median(fits.Select(f => (double)f.BandCount / f.Divisions)));

        int period = step.Period();

        // Profiles can be null when a fit has fewer than four valid divisions or flat amplitudes.
        // Such fits are skipped in the mean and in the drift fit.
        foreach (var fit in fits)
        {
            var (profile, weight) = ModelProfile(fit);
            fit.Profile = profile;
            fit.Weight = weight;
        }

        // ---- weighted mean profile over the region ----
        double[] sum = new double[period];
        double[] weights = new double[period];
        foreach (var fit in fits)
        {
            if (fit.Profile == null)
            {
                continue;
            }
            for (int k = 0; k < period; k++)
            {
                double pos = Mod(k + fit.Offset, period);
                int lo = (int)Math.Floor(pos);
                double frac = pos - lo;
                double value = fit.Profile[lo % period] * (1.0 - frac) + fit.Profile[(lo + 1) % period] * frac;
                sum[k] += fit.Weight * value;
                weights[k] += fit.Weight;
            }
        }

        // When no fit contributed positive weight, every entry is negative infinity, peak stays -1
        // and the region is marked unreliable.
        int peak = -1;
        double peakValue = double.NegativeInfinity;
        for (int k = 0; k < period; k++)
        {
            sum[k] = weights[k] > 0 ? sum[k] / weights[k] : double.NegativeInfinity;
            if (sum[k] > peakValue)
            {
                peakValue = sum[k];
                peak = k;
            }
        }
        if (peak < 0)
        {
            step.SetReliable(false);
            return step;
        }
        step.SetPeak(peakValue);

        // Refines the integer peak with the vertex of a parabola through its two neighbours. For
        // example left 0.2, center 0.8 and right 0.6 give curvature -0.8 and an offset of
        // 0.5·(-0.4)/(-0.8) = 0.25.
        double phase = peak;
        if (period >= 3)
        {
            double left = sum[(peak - 1 + period) % period];
            double center = sum[peak];
            double right = sum[(peak + 1) % period];
            double curvature = left - 2.0 * center + right;
            if (curvature < 0 && !double.IsInfinity(left) && !double.IsInfinity(right))
            {
                phase = Mod(peak + 0.5 * (left - right) / curvature, period);
            }
        }
        step.SetPhase(phase);

        // ---- noise level from divisions without band signal ----
        List<double> quiet = [];
        foreach (var fit in fits)
        {
            int shift = Mod((int)Math.Round(phase + fit.Offset), fit.Divisions);
            for (int d = 0; d < fit.Divisions; d++)
            {
                if (!double.IsNaN(fit.Amplitudes[d]) && fit.Band[(d + shift) % fit.Divisions] <= 0)
                {
                    quiet.Add(fit.Amplitudes[d]);
                }
            }
        }
        double noise = 0;
        // Fewer than eight quiet divisions leave noise at zero. That also skips the coverage ratio
        // test below.
        if (quiet.Count >= 8)
        {
            // Rayleigh median to scale
            noise = Median(quiet) / 1.17741002251547;
        }
        step.SetNoise(noise);
        // For Rayleigh amplitudes with scale σ, P(A > σ·sqrt(2·ln 1000)) = 1/1000. The detection
        // level is therefore about 3.72σ.
        double level = noise * Math.Sqrt(2.0 * Math.Log(1000.0));

        // ---- coverage above the noise level against band coverage ----
        List<double> coverage = [];
        List<double> banded = [];
        foreach (var fit in fits)
        {
            int shift = Mod((int)Math.Round(phase + fit.Offset), fit.Divisions);
            bool[] above = new bool[fit.Divisions];
            int valid = 0;
            int withBand = 0;
            for (int d = 0; d < fit.Divisions; d++)
            {
                if (!double.IsNaN(fit.Amplitudes[d]))
                {
                    valid++;
                    above[d] = fit.Amplitudes[d] > level;
                    if (fit.Band[(d + shift) % fit.Divisions] > 0)
                    {
                        withBand++;
                    }
                }
            }
            if (valid >= MinDivisions)
            {
                // Single-division dips are filled: a valid division below the level between two
                // above it counts as above. The array is updated in place, left to right.
                for (int d = 0; d < fit.Divisions; d++)
                {
                    if (!above[d] && !double.IsNaN(fit.Amplitudes[d])
                        && above[(d - 1 + fit.Divisions) % fit.Divisions]
                        && above[(d + 1) % fit.Divisions])
                    {
                        above[d] = true;
                    }
                }
                coverage.Add((double)above.Count(x => x) / valid);
                banded.Add((double)withBand / valid);
            }
        }
        step.SetCoverage(coverage.Count > 0 ? Median(coverage) : double.NaN);
        if (banded.Count > 0)
        {
            step.SetBandFraction(Median(banded));
        }
        // The ratio test only runs with measured noise, a coverage value and a positive band
        // fraction; for example coverage 0.3 and band fraction 0.5 give 0.6, inside [0.4, 2.5].
        if (noise > 0 && !double.IsNaN(step.Coverage()) && step.BandFraction() > 0)
        {
            double ratio = step.Coverage() / step.BandFraction();
            step.SetReliable(ratio >= MinRatio && ratio <= MaxRatio);
        }
        // A band fraction below 0.2 marks the region unreliable whatever the ratio test decided.
        if (step.BandFraction() < MinBandFraction)
        {
            step.SetReliable(false);
        }

        // ---- phase drift over time ----
        List<(double Shift, double Time)> drift = [];
        foreach (var fit in fits)
        {
            if (fit.Profile == null)
            {
                continue;
            }
            // Drift uses only fits with a profile, at least five divisions with samples, and an
            // upper median sample count of at least three.
            List<int> counts = fit.Counts.Where(c => c > 0).OrderBy(c => c).ToList();
            int medianCount = counts.Count > 0 ? counts[counts.Count / 2] : 0;
            if (counts.Count >= MinDivisions && medianCount >= MinMedianCount)
            {
                int argMax = 0;
                double max = double.NegativeInfinity;
                for (int k = 0; k < period; k++)
                {
                    if (fit.Profile[k] > max)
                    {
                        max = fit.Profile[k];
                        argMax = k;
                    }
                }
                // Shift of this fit's own peak from the region phase, wrapped into (-period/2,
                // period/2]. With period 8, argMax 7 and phase + Offset 1 the raw 6 becomes -2.
                double shift = Mod(argMax - (phase + fit.Offset), period);
                if (shift > period / 2.0)
                {
                    shift -= period;
                }
                drift.Add((shift, (fit.Model.TimeSpan - first.Model.TimeSpan).TotalSeconds));
            }
        }
        // Drift spread is the population standard deviation of the shifts. The slope is the
        // least-squares regression of shift on seconds since the region's first step, in divisions
        // per second, and needs two points at different times.
        if (drift.Count >= 2)
        {
            double meanShift = drift.Average(d => d.Shift);
            step.SetDriftSpread(Math.Sqrt(drift.Average(d => (d.Shift - meanShift) * (d.Shift - meanShift))));
            double meanTime = drift.Average(d => d.Time);
            double timeSpread = drift.Sum(d => (d.Time - meanTime) * (d.Time - meanTime));
            if (timeSpread > 0)
            {
                step.SetDriftSlope(drift.Sum(d => (d.Time - meanTime) * (d.Shift - meanShift)) / timeSpread);
            }
        }
        return step;
    }

    /// <summary>
    /// Correlation of the per-division amplitudes with the band amplitudes at each lag,
    /// folded onto the period; the weight is the count-weighted signal power.
    /// </summary>
    private static (double[]? Profile, double Weight) ModelProfile(DivisionFit fit)
    {
        // Needs at least four valid divisions. The weight Σ count·amplitude² is returned even when
        // the amplitudes are flat and no profile can be formed.
        List<int> valid = [];
        for (int d = 0; d < fit.Divisions; d++)
        {
            if (!double.IsNaN(fit.Amplitudes[d]))
            {
                valid.Add(d);
            }
        }
        if (valid.Count < MinProfileDivisions)
        {
            return (null, 0.0);
        }
        double weight = valid.Sum(d => fit.Counts[d] * fit.Amplitudes[d] * fit.Amplitudes[d]);
        double mean = valid.Average(d => fit.Amplitudes[d]);
        double spread = valid.Sum(d => (fit.Amplitudes[d] - mean) * (fit.Amplitudes[d] - mean));
        if (spread <= 0)
        {
            return (null, weight);
        }

        double[] corr = new double[fit.Divisions];
        // corr[lag] is the Pearson correlation, over valid divisions d, between amplitude d and
        // band value d + lag. A constant band at some lag gives 0.
        for (int lag = 0; lag < fit.Divisions; lag++)
        {
            double bandMean = valid.Average(d => fit.Band[(d + lag) % fit.Divisions]);
            double cov = 0;
            double bandSpread = 0;
            foreach (int d in valid)
            {
                double z = fit.Band[(d + lag) % fit.Divisions] - bandMean;
                cov += (fit.Amplitudes[d] - mean) * z;
                bandSpread += z * z;
            }
            corr[lag] = bandSpread > 0 ? cov / Math.Sqrt(spread * bandSpread) : 0.0;
        }
        if (fit.Period == fit.Divisions)
        {
            return (corr, weight);
        }
        // For halved fits lags k and k + Period are averaged; for example with 8 divisions and
        // Period 4, folded[1] = 0.5·(corr[1] + corr[5]). Create halves only even counts, so k +
        // Period stays in range.
        double[] folded = new double[fit.Period];
        for (int k = 0; k < fit.Period; k++)
        {
            folded[k] = 0.5 * (corr[k] + corr[k + fit.Period]);
        }
        return (folded, weight);
    }

    /// <summary>
    /// Returns NaN on empty input. An even count averages the two middle values, so [1, 2, 3, 4]
    /// gives 2.5.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        List<double> sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0)
        {
            return double.NaN;
        }
        int mid = sorted.Count / 2;
        if (sorted.Count % 2 != 1)
        {
            return 0.5 * (sorted[mid - 1] + sorted[mid]);
        }
        return sorted[mid];
    }

    // ------------------------------------------------------------------ Sign resolution

    /// <summary>
    /// Solves the common coefficients with one sign per eligible step, choosing the signs
    /// that minimise the residual (exhaustively when few, heuristically otherwise).
    /// </summary>
    internal static SignResolution ResolveSigns(
        List<TrainingSample> samples,
        IReadOnlyDictionary<int, int> stepOf,
        IReadOnlyList<PhaseRegion> steps,
        int dim,
        int primaryIndex,
        int secondaryIndex,
        IProgress<IMessage>? prog,
        CancellationToken ct)
    {
        // Every region starts with sign +1; only free regions can have it changed below.
        SignResolution result = new();
        for (int k = 0; k < steps.Count; k++)
        {
            result.Signs()[k] = 1;
        }
        HashSet<int> used = stepOf.Values.ToHashSet();
        // Free regions are halved regions that at least one sample's step maps to. slot gives each
        // its position in perStep and in the sign arrays.
        List<int> free = Enumerable.Range(0, steps.Count).Where(k => steps[k].IsHalved() && used.Contains(k)).ToList();
        Dictionary<int, int> slot = free.Select((k, index) => (k, index)).ToDictionary(e => e.k, e => e.index);

        double[,] ata = new double[dim, dim];
        double btb = 0;
        double[] common = new double[dim];
        double[][] perStep = free.Select(_ => new double[dim]).ToArray();
        // All samples share one X^T X. The right-hand side is split: EHR/EOHR samples of a free
        // region go into that region's vector, all others into common. Negating a region's sign
        // then equals negating those outputs, and btb stays unchanged because it uses y².
        foreach (var sample in samples)
        {
            double[] x = sample.InputArray;
            double y = sample.Output;
            btb += y * y;
            for (int r = 0; r < dim; r++)
            {
                for (int c = r; c < dim; c++)
                {
                    ata[r, c] += x[r] * x[c];
                }
            }
            double[] target = common;
            if (sample.Category.SampleDataEnum == SampleFlag.EHR || sample.Category.SampleDataEnum == SampleFlag.EOHR)
            {
                if (stepOf.TryGetValue(sample.Category.SampleInstance.StepIndex, out int stepIndex)
                    && slot.TryGetValue(stepIndex, out int stepSlot))
                {
                    target = perStep[stepSlot];
                }
            }
            for (int r = 0; r < dim; r++)
            {
                target[r] += x[r] * y;
            }
        }
        for (int r = 0; r < dim; r++)
        {
            for (int c = 0; c < r; c++)
            {
                ata[r, c] = ata[c, r];
            }
        }
        ct.ThrowIfCancellationRequested();
        // The pseudo-inverse is computed once; only the right-hand side depends on the signs, so
        // every sign trial reuses it.
        double[,] inverse = DenseMatrix.OfArray(ata).PseudoInverse().ToArray();

        // Degenerate means the common part is negligible against the largest per-step vector.
        // Negating all signs then gives the mirrored solution with the same residual, so the
        // overall sign cannot be observed.
        double commonNorm = Math.Sqrt(common.Sum(v => v * v));
        double maxStepNorm = perStep.Length == 0 ? 0.0 : perStep.Max(v => Math.Sqrt(v.Sum(e => e * e)));
        bool degenerate = perStep.Length != 0 && commonNorm <= 1e-9 * Math.Max(1.0, maxStepNorm);
        result.SetObservable(perStep.Length != 0 && !degenerate);

        int count = free.Count;
        int[] best = Enumerable.Repeat(1, count).ToArray();
        double bestResidual = double.PositiveInfinity;
        double secondResidual = double.PositiveInfinity;
        // With no free regions a single solve with all signs +1 is returned, and the second
        // residual is not set.
        if (count == 0)
        {
            double[] rhs = Rhs(best);
            result.SetCoefficients(Solve(rhs));
            result.SetResidual(Residual(rhs, result.Coefficients()));
            return result;
        }

        if (count <= MaxExhaustiveSigns)
        {
            // In the degenerate case the last free sign is held at +1, because a global flip is
            // equivalent; this halves the combinations. For example 3 non-degenerate regions give
            // 8 masks, and mask 5 tries [-1, +1, -1].
            int flippable = degenerate ? count - 1 : count;
            long combos = 1L << flippable;
            int[] trial = new int[count];
            for (long mask = 0; mask < combos; mask++)
            {
                for (int k = 0; k < count; k++)
                {
                    trial[k] = k < flippable && ((mask >> k) & 1L) != 0 ? -1 : 1;
                }
                double[] rhs = Rhs(trial);
                double residual = Residual(rhs, Solve(rhs));
                // Equal residuals do not replace the best, so among ties the lowest mask wins. The
                // runner-up residual is kept to show how distinct the choice is.
                if (residual < bestResidual)
                {
                    secondResidual = bestResidual;
                    bestResidual = residual;
                    trial.CopyTo(best, 0);
                }
                else if (residual < secondResidual)
                {
                    secondResidual = residual;
                }
                // Cancellation is checked once every 4096 masks to keep the inner loop cheap.
                if ((mask & 4095L) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
            }
        }
        else
        {
            (best, bestResidual, secondResidual) = SearchSigns(perStep, common, inverse, btb, dim, ct);
            prog?.SystemProgressFmt(ala.atx.Ge(),
                FormattableStringFactory.Create(ala.atx.GF(), count, MaxExhaustiveSigns), null);
        }

        double[] finalRhs = Rhs(best);
        double[] coef = Solve(finalRhs);
        // The overall sign is fixed by convention: a positive primary coefficient triggers a flip,
        // or the secondary one when the primary is NaN or near zero. If neither decides, a warning
        // is set and nothing is flipped.
        if (degenerate)
        {
            double primary = primaryIndex >= 0 && primaryIndex < dim ? coef[primaryIndex] : double.NaN;
            double secondary = secondaryIndex >= 0 && secondaryIndex < dim ? coef[secondaryIndex] : double.NaN;
            bool flip;
            if (!double.IsNaN(primary) && Math.Abs(primary) > 1e-12)
            {
                flip = primary > 0;
            }
            else if (!double.IsNaN(secondary) && Math.Abs(secondary) > 1e-12)
            {
                flip = secondary > 0;
            }
            else
            {
                flip = false;
                result.SetWarning(ala.atx.Gf());
            }
            // Negating every sign and every coefficient together leaves the residual unchanged, so
            // bestResidual stays valid.
            if (flip)
            {
                for (int k = 0; k < count; k++)
                {
                    best[k] = -best[k];
                }
                for (int k = 0; k < dim; k++)
                {
                    coef[k] = -coef[k];
                }
                result.SetFlipped(true);
            }
        }
        result.SetCoefficients(coef);
        result.SetResidual(bestResidual);
        result.SetSecondResidual(secondResidual);
        // Signs are written back by region index; non-free regions keep the initial +1.
        for (int k = 0; k < count; k++)
        {
            result.Signs()[free[k]] = best[k];
        }
        return result;

        // Combined right-hand side: common plus each free region's vector times its sign.
        double[] Rhs(int[] signs)
        {
            double[] rhs = (double[])common.Clone();
            for (int n = 0; n < signs.Length; n++)
            {
                double[] v = perStep[n];
                for (int k = 0; k < dim; k++)
                {
                    rhs[k] += signs[n] * v[k];
                }
            }
            return rhs;
        }

        // Coefficients are A^+ times the right-hand side, using the inverse computed above.
        double[] Solve(double[] rhs)
        {
            double[] solution = new double[dim];
            for (int r = 0; r < dim; r++)
            {
                double acc = 0;
                for (int c = 0; c < dim; c++)
                {
                    acc += inverse[r, c] * rhs[c];
                }
                solution[r] = acc;
            }
            return solution;
        }

        // With the solution A^+ rhs, btb - rhs^T solution is the least-squares sum of squared
        // residuals for that sign pattern.
        double Residual(double[] rhs, double[] solution)
        {
            double explained = 0;
            for (int k = 0; k < dim; k++)
            {
                explained += rhs[k] * solution[k];
            }
            return btb - explained;
        }
    }

    /// <summary>
    /// Heuristic sign search: power-iteration and random starts, each refined by single
    /// and pairwise flips. Returns the best signs and the best and second-best residuals.
    /// </summary>
    private static (int[] Signs, double Best, double Second) SearchSigns(
        double[][] perStep, double[] common, double[,] inverse, double btb, int dim, CancellationToken ct)
    {
        // Expands the residual for signs s as btb - (baseline + 2 Σ s_n·linear_n + Σ s_n
        // s_o·gram_no). Minimising the residual therefore becomes maximising Objective. projected
        // holds A^+ times each per-step vector.
        int count = perStep.Length;
        double[][] projected = new double[count][];
        for (int z = 0; z < count; z++)
        {
            double[] row = new double[dim];
            for (int r = 0; r < dim; r++)
            {
                for (int c = 0; c < dim; c++)
                {
                    row[r] += inverse[r, c] * perStep[z][c];
                }
            }
            projected[z] = row;
        }

        // gram[r, c] = p_r^T A^+ p_c and linear[r] = c^T A^+ p_r, with p the per-step vectors and
        // c the common vector. The matrix is filled symmetrically.
        double[,] gram = new double[count, count];
        double[] linear = new double[count];
        for (int r = 0; r < count; r++)
        {
            for (int c = r; c < count; c++)
            {
                double acc = 0;
                for (int k = 0; k < dim; k++)
                {
                    acc += perStep[r][k] * projected[c][k];
                }
                gram[r, c] = acc;
                gram[c, r] = acc;
            }
            double lin = 0;
            for (int k = 0; k < dim; k++)
            {
                lin += common[k] * projected[r][k];
            }
            linear[r] = lin;
        }

        // baseline = c^T A^+ c is the sign-independent part of the explained sum, added back when
        // residuals are returned.
        double baseline = 0;
        double[] commonProjected = new double[dim];
        for (int r = 0; r < dim; r++)
        {
            for (int c = 0; c < dim; c++)
            {
                commonProjected[r] += inverse[r, c] * common[c];
            }
        }
        for (int k = 0; k < dim; k++)
        {
            baseline += common[k] * commonProjected[k];
        }

        // Sixty power iterations from the start vector 1/(k+1) approximate the dominant
        // eigenvector of gram. Its sign pattern is a first guess at the best signs. A zero product
        // stops the iteration early.
        double[] vector = Enumerable.Range(0, count).Select(k => 1.0 / (k + 1)).ToArray();
        for (int iter = 0; iter < 60; iter++)
        {
            double[] next = new double[count];
            for (int r = 0; r < count; r++)
            {
                for (int c = 0; c < count; c++)
                {
                    next[r] += gram[r, c] * vector[c];
                }
            }
            double norm = Math.Sqrt(next.Sum(v => v * v));
            if (norm <= 0)
            {
                break;
            }
            for (int k = 0; k < count; k++)
            {
                vector[k] = next[k] / norm;
            }
        }

        // Starts are the eigenvector signs, their negation and all +1, plus eight random patterns.
        // The fixed seed makes the search repeat exactly.
        List<int[]> starts =
        [
            vector.Select(v => v >= 0 ? 1 : -1).ToArray(),
            vector.Select(v => v >= 0 ? -1 : 1).ToArray(),
            Enumerable.Repeat(1, count).ToArray(),
        ];
        Random random = new(12345);
        for (int k = 0; k < 8; k++)
        {
            starts.Add(Enumerable.Range(0, count).Select(_ => random.Next(2) != 0 ? -1 : 1).ToArray());
        }

        int[]? best = null;
        double bestScore = double.NegativeInfinity;
        double secondScore = double.NegativeInfinity;
        foreach (int[] start in starts)
        {
            int[] signs = (int[])start.Clone();
            Descend(signs);
            double score = Objective(signs);
            // After single-flip descent, each pair of signs is flipped together. The pair is kept
            // and descent rerun only when the objective rises; otherwise both flips are undone.
            for (int r = 0; r < count; r++)
            {
                for (int c = r + 1; c < count; c++)
                {
                    signs[r] = -signs[r];
                    signs[c] = -signs[c];
                    if (Objective(signs) > score)
                    {
                        Descend(signs);
                        score = Objective(signs);
                    }
                    else
                    {
                        signs[r] = -signs[r];
                        signs[c] = -signs[c];
                    }
                }
            }
            // The second score is only taken from sign patterns that differ from the current best,
            // so a start that ends at the same pattern does not count as a runner-up.
            if (best == null || score > bestScore)
            {
                if (best != null && !signs.AsSpan().SequenceEqual(best))
                {
                    secondScore = bestScore;
                }
                bestScore = score;
                best = (int[])signs.Clone();
            }
            else if (score > secondScore && !signs.AsSpan().SequenceEqual(best))
            {
                secondScore = score;
            }
            ct.ThrowIfCancellationRequested();
        }

        // Scores are turned back into residuals. The second residual is NaN when no distinct
        // second pattern was found.
        return (best!, btb - (bestScore + baseline),
            double.IsNegativeInfinity(secondScore) ? double.NaN : btb - (secondScore + baseline));

        // Objective 2·linear·s + s^T·gram·s; larger means a smaller residual.
        double Objective(int[] signs)
        {
            double value = 0;
            for (int n = 0; n < count; n++)
            {
                value += 2.0 * linear[n] * signs[n];
                for (int o = 0; o < count; o++)
                {
                    value += signs[n] * gram[n, o] * signs[o];
                }
            }
            return value;
        }

        // Coordinate ascent. Flipping s_n changes the objective by -4·s_n·field, since the
        // diagonal term is unchanged by s_n² = 1. A flip is made only when s_n·field < 0, so each
        // flip strictly raises the objective and the loop ends.
        void Descend(int[] signs)
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int n = 0; n < count; n++)
                {
                    double field = linear[n];
                    for (int p = 0; p < count; p++)
                    {
                        if (p != n)
                        {
                            field += gram[n, p] * signs[p];
                        }
                    }
                    if (signs[n] * field < 0)
                    {
                        signs[n] = -signs[n];
                        changed = true;
                    }
                }
                ct.ThrowIfCancellationRequested();
            }
        }
    }

    /// <summary>
    /// Final division codes: steps whose sign was flipped are shifted by half a period.
    /// </summary>
    internal static Dictionary<int, int> FinalCodes(PhaseGrouping result, SignResolution signs)
    {
        // Halved regions with a negative sign move their codes by half a revolution; for example 8
        // divisions, Period 4 and code 6 give (6 + 4) % 8 = 2. Every coded step has a RegionOfStep
        // entry because GroupByPhase fills both together.
        Dictionary<int, int> codes = [];
        foreach (var kv in result.CodeOfStep())
        {
            int stepIndex = result.RegionOfStep()[kv.Key];
            PhaseRegion step = result.Regions()[stepIndex];
            int code = kv.Value;
            if (step.IsHalved() && signs.Signs().TryGetValue(stepIndex, out int sign) && sign < 0)
            {
                code = (code + step.Period()) % step.Divisions();
            }
            codes[kv.Key] = code;
        }
        return codes;
    }

    /// <summary>
    /// Adds (sign = 1) or removes (sign = -1) a normal-equation term; only the upper
    /// triangle of the matrix is kept.
    /// </summary>
    internal static void AddNormalTerm(double[,] ata, double[] atb, ref double btb,
        (double[,], double[], double) src, int sign, int dim)
    {
        // Only the upper triangle (c ≥ r) is touched, matching Normal; Residual mirrors it before
        // inverting.
        btb += sign * src.Item3;
        for (int r = 0; r < dim; r++)
        {
            atb[r] += sign * src.Item2[r];
            for (int c = r; c < dim; c++)
            {
                ata[r, c] += sign * src.Item1[r, c];
            }
        }
    }

    // ------------------------------------------------------------------ Per-step fit

    private sealed class DivisionFit
    {
        public int StepKey;
        public SampleContext Model = null!;
        public int Divisions;
        public int Period;
        public double[] Amplitudes = [];
        public int[] Counts = [];
        public double[] Band = [];
        public int BandCount;
        public int ActiveCount;
        public double Offset;
        public int DivisionSpan;
        public double[]? Profile;
        public double Weight;
        public bool Symmetric = true;

        public static DivisionFit? Create(
            int key,
            List<List<TrainingSample>> divisions,
            SampleContext model,
            SampleFlag first,
            SampleFlag second)
        {
            int count = divisions.Count;
            if (count == 0)
            {
                return null;
            }

            // Input vectors per category and division, at index y + LocalDivisionIndex wrapped by
            // the division count. For example count 8, y 6 and local index 3 land at 1. The first
            // vector found for an index is kept.
            double[][][] inputs = [new double[count][], new double[count][]];
            for (int y = 0; y < count; y++)
            {
                foreach (var sample in divisions[y])
                {
                    int category = sample.Category.SampleDataEnum == first ? 0
                        : sample.Category.SampleDataEnum == second ? 1 : -1;
                    if (category < 0)
                    {
                        continue;
                    }
                    int index = Mod(y + sample.Category.SampleInstance.LocalDivisionIndex, count);
                    inputs[category][index] ??= sample.InputArray;
                }
            }
            // Every division needs an input vector in both categories, otherwise the step cannot
            // be fitted.
            if (inputs[0].Any(v => v == null) || inputs[1].Any(v => v == null))
            {
                return null;
            }

            List<double>[] firstOutputs = new List<double>[count];
            List<double>[] secondOutputs = new List<double>[count];
            for (int k = 0; k < count; k++)
            {
                firstOutputs[k] = [];
                secondOutputs[k] = [];
            }
            // Outputs are read only from division 0, bucketed by LocalDivisionIndex modulo the
            // count. span, the largest local index plus one, feeds RegionEnd.
            int span = 0;
            foreach (var sample in divisions[0])
            {
                int local = sample.Category.SampleInstance.LocalDivisionIndex;
                span = Math.Max(span, local + 1);
                int index = local % count;
                if (sample.Category.SampleDataEnum == first)
                {
                    firstOutputs[index].Add(sample.Output);
                }
                else if (sample.Category.SampleDataEnum == second)
                {
                    secondOutputs[index].Add(sample.Output);
                }
            }

            double[] amplitudes = new double[count];
            int[] counts = new int[count];
            // A division's amplitude is the hypotenuse of the two categories' consensus outputs.
            // It is NaN when either category has no output there, and its count is the smaller of
            // the two sample counts.
            for (int k = 0; k < count; k++)
            {
                counts[k] = Math.Min(firstOutputs[k].Count, secondOutputs[k].Count);
                if (counts[k] == 0)
                {
                    amplitudes[k] = double.NaN;
                }
                else
                {
                    double f = Consensus(firstOutputs[k]);
                    double s = Consensus(secondOutputs[k]);
                    amplitudes[k] = Math.Sqrt(f * f + s * s);
                }
            }

            DivisionFit fit = new()
            {
                StepKey = key,
                Model = model,
                Divisions = count,
                Amplitudes = amplitudes,
                Counts = counts,
                DivisionSpan = span,
            };
            // Period is halved only for FluteNum == 2 EHR fits with an even division count.
            fit.Period = model.FluteNum == 2 && first == SampleFlag.EHR && count % 2 == 0 ? count / 2 : count;
            // Band values come from the inputs of all divisions, while amplitudes come from
            // division 0's outputs; ModelProfile correlates the two.
            fit.Band = BandAmplitudes(inputs, count);
            fit.BandCount = fit.Band.Count(v => v > 0);

            // For a halved period, a position k is active when either half has band. Asymmetry is
            // the largest difference between band values half a revolution apart; for example a
            // maximum band of 10 allows at most 0.5.
            if (fit.Period < count)
            {
                int active = 0;
                double max = fit.Band.Max();
                double asymmetry = 0;
                int peak = 0;
                for (int k = 0; k < fit.Period; k++)
                {
                    if (fit.Band[k] > 0 || fit.Band[k + fit.Period] > 0)
                    {
                        active++;
                    }
                    asymmetry = Math.Max(asymmetry, Math.Abs(fit.Band[k] - fit.Band[k + fit.Period]));
                    if (fit.Band[k] > fit.Band[peak])
                    {
                        peak = k;
                    }
                }
                fit.ActiveCount = active;
                fit.Symmetric = asymmetry <= SymmetryTolerance * max;
                // At the band peak the input vectors half a revolution apart must nearly cancel:
                // the norm of their sum may be at most 5% of their combined norm. [1, 0] and [-1,
                // 0] pass, while two equal vectors fail.
                if (fit.Symmetric && max > 0)
                {
                    for (int category = 0; category < 2 && fit.Symmetric; category++)
                    {
                        double[] lower = inputs[category][peak];
                        double[] upper = inputs[category][peak + fit.Period];
                        double sumSquared = 0;
                        double norms = 0;
                        for (int v = 0; v < lower.Length; v++)
                        {
                            double s = lower[v] + upper[v];
                            sumSquared += s * s;
                            norms += lower[v] * lower[v] + upper[v] * upper[v];
                        }
                        if (norms > 0 && Math.Sqrt(sumSquared) > SymmetryTolerance * Math.Sqrt(norms))
                        {
                            fit.Symmetric = false;
                        }
                    }
                }
            }
            else
            {
                // Without halving, the active count is simply the number of banded divisions.
                fit.ActiveCount = fit.BandCount;
            }
            return fit;
        }
    }
}
