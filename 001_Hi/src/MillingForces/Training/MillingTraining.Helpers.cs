/*
 * Fits and checks cutting-force coefficients. A coefficient vector predicts each training sample
 * as its dot product with the sample's InputArray. From that prediction the code derives a
 * correlation ratio, a normalized residual per sample instance, and the highest-error instances.
 * Results go back to machining steps as step variables, written in batches through the first step
 * whose host is an IMachiningService. Other helpers average block samples per flag, pick the best
 * angle index for each instance, fit diagonal coefficients with SolverUtil.DeepSolveArray, and
 * warn about low signal energy or CWE pairing on unsupported flute counts.
 */
using Analysis;
using App.Resources;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Geom.Solvers;
using Hi.MachiningSteps;
using Hi.MillingForces.Fittings;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Hi.MillingForces.Training {
    /// <summary>铣削力系数训练：根据训练样本求解刀具切削力系数。</summary>
    public static partial class MillingTraining {
        /// <summary>
        /// Static properties, so one value is shared by every caller in the process.
        /// </summary>
        public static ICuttingPara DefaultParaTemplate { get => defaultParaTemplate; set => defaultParaTemplate = value; }
        private static ICuttingPara ActiveParaTemplate { get => activeParaTemplate; set => activeParaTemplate = value; }
        /// <summary>样本输出 p 与预测值 m 的相关比 R = |Σ(pᵢ−p̄)(mᵢ−m̄)| / √(Σ(pᵢ−p̄)² · Σ(mᵢ−m̄)²)，[0,1]，越高越好。</summary>
        private static void ComputeCorrelation(List<TrainingSample> samples, Vector<double> best,
            out double ratio) {
            var ps = samples.Select(it => it.Output).ToList();
            // Average throws InvalidOperationException when there are no samples.
            var pBar = ps.Average();
            var ms = samples.Select(it => best.DotProduct(Vector<double>.Build.DenseOfArray(it.InputArray))).ToList();
            var mBar = ms.Average();
            var num = Enumerable.Range(0, samples.Count).Sum(i => (ps[i] - pBar) * (ms[i] - mBar));
            var denomP = ps.Sum(p => (p - pBar) * (p - pBar));
            var denomM = ms.Sum(m => (m - mBar) * (m - mBar));
            // Squaring the numerator drops its sign, so a perfectly inverse prediction also gives
            // 1. If outputs or predictions are all equal, a denominator is zero and the result is
            // NaN or infinity. Example: p={1,2,3}, m={2,4,6} gives num=4, denomP=2, denomM=8,
            // r2=16/16=1.
            var r2 = (num * num) / (denomP * denomM);
            ratio = Math.Sqrt(r2);
        }
        /// <summary>按采样实例分组，求每个实例的归一化残差 Err = ‖y−ŷ‖/‖y‖；输出为零的实例不计入。</summary>
        private static List<(double p, SampleInstance inst)> RankSampleInstances(
            List<TrainingSample> samples, Vector<double> best) {
            // Groups by SampleInstance and returns sqrt(Σdiff²/Σoutput²) for each group. Example:
            // outputs {3,4} with predictions {3,3} give den=25, num=1, p=0.2.
            return samples.GroupBy(it => it.Category.SampleInstance).Select(g => {
                var triples = g.Select(it => {
                    var pred = best.DotProduct(Vector<double>.Build.DenseOfArray(it.InputArray));
                    return (output: it.Output, pred, diff: it.Output - pred);
                }).ToList();
                var den = triples.Sum(t => t.output * t.output);
                var num = triples.Sum(t => t.diff * t.diff);
                // A group whose outputs are all zero has den=0, is marked not ok and is dropped by
                // the Where below.
                return (ok: den > 0, p: den > 0 ? Math.Sqrt(num / den) : 0.0, inst: g.Key);
            }).Where(it => it.ok).Select(it => (it.p, it.inst)).ToList();
        }
        /// <summary>按 b 比例取 Err 最大的实例：b=1 全集、b=0.5 取按 Err 降序前半、b=0 空集。</summary>
        private static HashSet<SampleInstance> SelectTopInstances(
            List<TrainingSample> samples, Vector<double> best, double b) {
            var pool = RankSampleInstances(samples, best);
            // The cast truncates, so 5 instances with b=0.5 take 2. b above 1 takes all, because
            // Take clamps. A negative b takes none.
            var n = (int)(pool.Count * b);
            return pool.OrderByDescending(it => it.p).Take(n).Select(it => it.inst).ToHashSet();
        }
        /// <summary>先以全部样本求解系数，再按 b 比例取 Err 最大的实例。</summary>
        private static HashSet<SampleInstance> SelectTopInstancesForPara(
            List<TrainingSample> samples, ICuttingPara template, double b,
            IProgress<IMessage>? pm, CancellationToken ct) {
            // The two null arguments leave the samples unfiltered. Only the coefficient vector is
            // kept from the solve.
            SolveRegularizedSvd(samples, null, null, template.ElementNum, pm, ct, out var best, out _, out _, out _, out _);
            return SelectTopInstances(samples, best, b);
        }
        /// <summary>把 step variable 按每批 4096 条写入宿主服务。</summary>
        internal static void WriteStepVariablesInBatches(List<MachiningStep> steps, List<StepVariableWrite> writes) {
            // The null-conditional calls let a null step list return quietly.
            var svc = steps?.Find(s => s.Host is IMachiningService)?.Host as IMachiningService;
            if (svc == null || writes == null || writes.Count == 0) return;
            // Example: 10000 writes go out as 4096, 4096 and 1808.
            for (var i = 0; i < writes.Count; i += 4096)
                svc.WriteStepVariables(writes.GetRange(i, Math.Min(4096, writes.Count - i)));
        }
        /// <summary>当前 best 下每个 step 的最低归一化残差 Err，写入 step variable。</summary>
        private static void WriteStepErrorVariables(List<MachiningStep> steps, List<TrainingSample> samples, Vector<double> best) {
            var ranked = RankSampleInstances(samples, best);
            var writes = new List<StepVariableWrite>();
            // Instances are grouped by MergedCompositeKey, which is used as the step index, and
            // each step keeps its smallest error. Steps whose instances all had zero output get no
            // write.
            foreach (var (stepIdx, err) in ranked.GroupBy(it => it.inst.MergedCompositeKey()).Select(g => (g.Key, g.Min(it => it.p)))) {
                writes.Add(new StepVariableWrite(stepIdx, TextTrainingErrRatio, err));
            }
            WriteStepVariablesInBatches(steps, writes);
        }
        /// <summary>把多个等长数组按元素求平均。</summary>
        private static double[] AverageArrays(IEnumerable<double[]> blocks) {
            var list = blocks.ToList();
            // Aggregate without a seed throws on an empty sequence. Zip stops at the shorter
            // array, so arrays of unequal length shrink the result to the shortest.
            var sum = list.Aggregate((a, b) => a.Zip(b, (x, y) => x + y).ToArray());
            var n = list.Count;
            return sum.Select(v => v / n).ToArray();
        }
        /// <summary>对 flags 中的每个标志位，把每组样本合并成一个样本：输出取首份中该标志样本的平均值，输入取各份中该标志首个样本输入的平均。</summary>
        private static List<TrainingSample> BuildSamplesForFlags(SampleFlag flags,
            IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> blockSamples) {
            var result = new List<TrainingSample>();
            foreach (var pair in blockSamples) {
                // Only bits 0 to 5 of flags are examined, and each set bit is handled as a single
                // flag.
                for (var block = 0; block < 6; block++) {
                    if (((int)flags & (1 << block)) == 0) continue;
                    var flag = (SampleFlag)(1 << block);
                    var source = pair.Value.FirstOrDefault();
                    // The output comes from the first group only. NaN marks a pair with no groups,
                    // or no sample with this flag, and that flag is then skipped.
                    var avgOut = source?.Where(it => it.Category.SampleDataEnum == flag).Select(it => it.Output).DefaultIfEmpty(double.NaN).Average() ?? double.NaN;
                    if (double.IsNaN(avgOut)) continue;
                    // Averages the first matching sample's input from every group. First throws if
                    // any later group lacks this flag.
                    var inputArray = AverageArrays(pair.Value.Select(g => g.First(it => it.Category.SampleDataEnum == flag).InputArray));
                    result.Add(new TrainingSample {
                        InputArray = inputArray,
                        Output = avgOut,
                        Category = new SampleCategory(pair.Key, 0, flag),
                    });
                }
            }
            return result;
        }
        /// <summary>在各候选角度的样本组中取误差最小者，输出对应角度及该组的两项误差。</summary>
        private static int FindBestAngleIndex(
            List<List<TrainingSample>> candidates, Vector<double> best, int n,
            out double outAmin, out double outRa, out double outRb) {
            // Stays -1 when there are no candidates, and outAmin is then negative.
            var bestAMin = -1;
            var bestR = double.PositiveInfinity;
            var bestRb = 0.0;
            for (int i = 0; i < candidates.Count; i++) {
                var (ra, rb) = ComputeErrorSums(candidates[i], best);
                // The strict comparison keeps the earliest index on ties.
                if (ra < bestR) { bestR = ra; bestAMin = i; bestRb = rb; }
            }
            // The angle is in radians: index 3 with n=12 gives π/2.
            outAmin = bestAMin * Math.PI * 2 / n; outRa = bestR; outRb = bestRb;
            return bestAMin;
        }
        /// <summary>按模板克隆系数对象，写入向量中的各系数值，并标记物理模型版本 2。</summary>
        private static ICuttingPara ApplyParaVector(ICuttingPara x, Vector<double> best) {
            // The template is cloned, so the caller's template is not modified. Elements are set
            // by position 0 to Count-1.
            var fitting = x.CloneTemplate();
            for (int i = 0; i < best.Count; i++) fitting.SetElementByIndex(i, best[i]);
            fitting.PhysicsModelVersion = 2;
            return fitting;
        }
        /// <summary>以迭代求解拟合对角系数：初值取对角元的平方根，解出后平方写回 diagonal。</summary>
        private static void FitCuttingCoefficients(Vector<double> diagonal, Matrix<double> gram,
            double[] offsets, double[] targets, IProgress<IMessage>? pm) {
            // Only the norm of targets is used, scaled by 0.001, as the k of ComputeResidualNorm.
            var penalty = Math.Sqrt(targets.Sum(it => it * it)) * 0.001;
            var paramCount = offsets.Count();
            var pointCount = diagonal.Count;
            var zeros = Enumerable.Repeat(0.0, paramCount);
            var roots = diagonal.Select(it => Math.Sqrt(it));
            var tail = new double[1];
            // The start vector is paramCount zeros (added to offsets), then the square roots of
            // the diagonal, then one trailing zero for the sine argument. Squaring the middle
            // segment keeps the fitted diagonal non-negative, but a negative starting diagonal
            // entry turns into NaN here.
            var xs = zeros.Concat(roots).Concat(tail).ToArray();
            var vectorLength = paramCount + pointCount + 1;
            var maxIters = 12000;
            // The objective returns one value per evaluation, with step 1e-5 for every element.
            // Only the last status returned is used.
            var status = SolverUtil.DeepSolveArray(
                input => new[] {
                    ComputeResidualNorm(
                        input.Take(paramCount).Zip(offsets, (v, o) => v + o).ToArray(),
                        input.Skip(paramCount).Take(pointCount).Select(it => it * it).ToArray(),
                        gram, penalty, input[vectorLength - 1]) },
                pointCount + 1, xs, Enumerable.Repeat(1e-5, vectorLength).ToArray(),
                0.001, null, 6, 6, maxIters)
                .Last();
            for (var i = 0; i < pointCount; i++) {
                // Writes the squares of the solved middle segment back into diagonal in place.
                diagonal[i] = MathUtil.Square(status.bestPara[paramCount + i]);
            }
        }
        /// <summary>残差范数：按行缩放 basis 各行并求和，取 L2 范数后减去 k·sin(k2)。</summary>
        private static double ComputeResidualNorm(double[] rowScales, double[] columnScales,
            Matrix<double> basis, double k, double k2) {
            // Each basis row is multiplied elementwise by the column scales, weighted by its row
            // scale, and the rows are summed. Example: rows [1,0],[0,1], rowScales {2,3} and
            // columns {1,1} give [2,3], with norm √13. The basis needs at least rowScales.Length
            // rows.
            var columns = Vector<double>.Build.DenseOfArray(columnScales);
            var values = Enumerable.Range(0, rowScales.Length)
                .Select(row => basis.Row(row).PointwiseMultiply(columns) * rowScales[row])
                .Aggregate((a, b) => a + b);
            return values.L2Norm() - k * Math.Sin(k2);
        }
        private static Dictionary<int, int> BuildStepIndexMap(
            List<MachiningStep> steps,
            IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> blockSamples,
            Vector<double> best, int degree) {
            var writes = new List<StepVariableWrite>();
            // Every instance enters the map, including ones whose index is -1.
            var result = blockSamples
                .Select(g => (InstIdx: g.Key, Index: FindBestAngleIndex(g.Value, best, degree, out _, out _, out _)))
                .ToDictionary(it => it.InstIdx, it => it.Index);
            // Each step's best angle is written as its angle offset.
            writes.AddRange(result.Where(it => it.Value >= 0).Select(it => new StepVariableWrite(it.Key, TextAngleOffset_deg, it.Value * 360.0 / degree)));
            WriteStepVariablesInBatches(steps, writes);
            return result;
        }
        private static List<TrainingSample> FilterSamplesByFlag(
            IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> blockSamples,
            Dictionary<int, int> indexMap, SampleFlag flags) {
            // indexMap must hold every key with a valid list index; a missing key or -1 throws.
            return blockSamples.SelectMany(kv => kv.Value[indexMap[kv.Key]])
                .Where(it => (flags & it.Category.SampleDataEnum) != 0)
                .ToList();
        }
        /// <summary>
        /// True only when both bit 3 and bit 4 are set.
        /// </summary>
        private static bool HasBothEdgeFlags(SampleFlag flag) => ((int)flag & 0x18) == 0x18;
        internal static void ReportEnergyWarnings(
            IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> blockSamples,
            IReadOnlyDictionary<int, int> globalIndex,
            ValidationMode mode, IProgress<IMessage>? pm) {
            if (mode == ValidationMode.None) {
                throw new ArgumentOutOfRangeException(StringTable.ValidationModeParamName(), mode,
                        StringTable.ValidationModeOutOfRange());
            }
            // Only instances present in globalIndex are used, each with weight 1. If the variances
            // cannot be computed, the method returns without a warning.
            if (!SetupAngleFitter.ComputeBinnedVariances(blockSamples.Where(kv => globalIndex.ContainsKey(kv.Key)).Select(kv => (kv.Value, globalIndex[kv.Key], 1d)),
                    out var p1, out var p2)) return;
            var g = SetupAngleFitter.ClassifySamplePair(p1, p2, SetupAngleEstimation.LowSignalEnergyRatio, out var ratio);
            // default means neither sample group was classified as low energy.
            if (g == default) return;
            // Names the opposite of InPost and OutPost for the message only. No samples are
            // removed here.
            var gRemove = (g == SampleFlag.InPost ? SampleFlag.OutPost : SampleFlag.InPost);
            // The mode changes only the title; both branches build the same message.
            if (mode == ValidationMode.LowSignalPreferIn) {
                pm?.SystemWarningFmt(StringTable.LowSignalPreferInTitle(),
                    FormattableStringFactory.Create(StringTable.LowSignalRemovalFormat(), g, Geom.UnitUtils.PercentText.OfRatio(ratio), gRemove), null);
            } else {
                pm?.SystemWarningFmt(StringTable.LowSignalTitle(),
                    FormattableStringFactory.Create(StringTable.LowSignalRemovalFormat(), g, Geom.UnitUtils.PercentText.OfRatio(ratio), gRemove), null);
            }
        }
        internal static bool IsCwePhasePairingEnabled(MachiningStep? step) {
            // A per-step session setting, when available, overrides the global
            // EnableCwePhasePairing.
            return step?.Host?.MachiningSession?.GetCwePhasePairingAt(step.StepIndex) is { } getCwePhasePairingAt
                ? getCwePhasePairingAt
                : EnableCwePhasePairing;
        }
        /// <summary>收集启用 CWE 配对且刃数为 1 或 2 的 step；其余启用配对的 step 会触发警告。</summary>
        private static HashSet<int> CollectStepsByFlute(List<MachiningStep> steps,
            IEnumerable<int> cweStepIndices, IProgress<IMessage>? pm) {
            var collected = new List<(int index, bool cwePairing, int cu)>();
            foreach (var idx in cweStepIndices) {
                // An index outside the list gives a null step, which falls back to the global flag
                // with flute count 0. If pairing is enabled, that index is reported in the
                // warning.
                var s = (steps != null && idx >= 0 && idx < steps.Count) ? steps[idx] : null;
                collected.Add((idx, IsCwePhasePairingEnabled(s), s?.MachiningTool?.GetFluteNum() ?? 0));
            }
            return CollectStepsNeedingWarning(collected, pm);
        }
        internal static HashSet<int> CollectStepsNeedingWarning(IEnumerable<(int index, bool cwePairing, int Cu)> steps,
            IProgress<IMessage>? pm) {
            var collectReGroup = new HashSet<int>();
            var fluteCollected = new List<(int index, int FluteIdx)>();
            foreach (var it in steps) {
                if (!it.cwePairing) continue;
                // Steps with pairing enabled and 1 or 2 flutes are returned. Other enabled steps
                // go to the warning.
                if (it.Cu == 1 || it.Cu == 2) {
                    collectReGroup.Add(it.index);
                    continue;
                }
                fluteCollected.Add((it.index, it.Cu));
            }
            if (fluteCollected.Count > 0) {
                // Tuples sort by index first, so the first and last entries give the lowest and
                // highest step index in the message.
                fluteCollected.Sort();
                // Lists each unsupported flute count once, in ascending order.
                var list = string.Join(StringTable.ListSeparator(), fluteCollected.Select(it => it.FluteIdx).Distinct().OrderBy(it => it));
                pm?.SystemWarningFmt(StringTable.CwePairingUnsupportedTitle(),
                    FormattableStringFactory.Create(StringTable.CwePairingUnsupportedFormat(), fluteCollected.Count, fluteCollected[0].index, fluteCollected[fluteCollected.Count - 1].index, list), null);
            }
            return collectReGroup;
        }
        private static Dictionary<int, TimeSpan> ComputeTimeSpansByIndex(
            ConcurrentDictionary<int, List<Mapping.ITimeShot>> map) {
            // Min over nullable times skips nulls and returns null for an empty or all-null list.
            // Those steps are left out of the dictionary.
            return map.Select(kvp => (StepIdx: kvp.Key, MinTime: kvp.Value.Select(t => t.Time).Min()))
                .Where(it => it.MinTime.HasValue)
                .ToDictionary(it => it.StepIdx, it => it.MinTime!.Value);
        }

    }
}
