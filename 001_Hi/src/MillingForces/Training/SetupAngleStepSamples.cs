/*
 * Holds the measured and model moment data of each step, and scores how uneven the weighted
 * per-bin averages of the measured values are. Both ComputeBinnedVariances overloads skip invalid
 * steps and fix the bin count from the first accepted step. Each sample goes to a bin by adding
 * the step's start position or index, modulo that count, and weighted sums and weight totals build
 * up per bin. Each direction then goes to MinimizeReferenceLineWithStepTest, which returns the
 * squared spread of the bin means. ClassifySamplePair compares two non-negative magnitudes and
 * names the smaller one when their ratio is below a threshold.
 */
using Hi.MillingForces.Fittings;
using System;

namespace Hi.MillingForces.Training
{
	/// <summary>
	/// 一個刀具旋轉方位步測試集中的測試樣本。
	/// 用於最佳化計算機床安裝誤差。
	/// </summary>
	public sealed class SetupAngleStepSamples
	{
		/// <summary>
		/// -1 means no explicit count, which lets the fitter merge sectors based on WindowLength.
		/// </summary>
		private int explicitDivisionCount = -1;

		/// <summary>
		/// 本步在所有步中的排序。
		/// </summary>
		public int StepIndex { get; set; }
		/// <summary>
		/// 單刀齒切削力模型中，X 軸合力矩的預測值。
		/// </summary>
		public double[] ModelMx { get; set; }
		/// <summary>
		/// 單刀齒切削力模型中，Y 軸合力矩的預測值。
		/// </summary>
		public double[] ModelMy { get; set; }
		/// <summary>
		/// 單刀齒切削力模型中，Z 軸力矩的預測值。
		/// </summary>
		public double[] ModelMz { get; set; }
		/// <summary>
		/// 各筆力矩數據在刀具一周分割中的位置。
		/// </summary>
		public double[] Position { get; set; }
		/// <summary>
		/// X 軸合力矩。
		/// </summary>
		public double[] Mx { get; set; }
		/// <summary>
		/// Y 軸合力矩。
		/// </summary>
		public double[] My { get; set; }
		/// <summary>
		/// Z 軸合力矩。
		/// </summary>
		public double[] Mz { get; set; }
		/// <summary>
		/// 刀具旋轉一周所對應的窗口長度。
		/// </summary>
		public double WindowLength { get; set; }
		/// <summary>
		/// 取樣採集的節拍（ms）。
		/// </summary>
		public double DivisionPeriod_ms { get; set; } = double.NaN;
		/// <summary>
		/// 本步切削動態數據採集時各筆記錄的時間戳記。
		/// </summary>
		public long[] TimeTicks { get; set; }

		/// <summary>
		/// NaN until assigned, like DivisionPeriod_ms.
		/// </summary>
		public double ToolRunningAzimuth_rad { get; set; } = double.NaN;

		/// <summary>
		/// Returns -1 until SetExplicitDivisionCount is called.
		/// </summary>
		internal int GetExplicitDivisionCount()
		{
			return explicitDivisionCount;
		}

		internal void SetExplicitDivisionCount(int count)
		{
			explicitDivisionCount = count;
		}
	}
}
namespace Analysis
{
	using Hi.MillingForces.Fittings;
	using Hi.MillingForces.Training;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Keeps no state: each call builds up local arrays, so calls do not affect one another.
	/// </summary>
	internal static class SetupAngleFitter
	{
		/// <summary>
		/// 將各步窗口中的 Fx、Fy 樣本按權重累加到各分割區，並計算各分割區加權平均值的離差平方和。
		/// </summary>
		/// <param name="steps">各步的窗口樣本、起始分割位置與權重。</param>
		/// <param name="cosEstimate">X 向（Fx）的離差平方和，NaN 表示無法估測。</param>
		/// <param name="sinEstimate">Y 向（Fy）的離差平方和，NaN 表示無法估測。</param>
		/// <returns>兩個方向皆可估測時返回 true。</returns>
		internal static bool ComputeBinnedVariances(
			IEnumerable<(List<List<TrainingSample>> Windows, int StartStepPosition, double Weight)> steps,
			out double cosEstimate, out double sinEstimate)
		{
			cosEstimate = double.NaN;
			sinEstimate = double.NaN;

			if (steps == null) return false;

			// 累加
			int divisionCount = 0;
			double[] sumFX = null, sumFY = null;
			double[] sumW_FX = null, sumW_FY = null;

			// Only the first window of a step adds samples; the length of the window list only
			// sets or checks the division count.
			foreach (var (supWindows, initPos, weight) in steps)
			{
				// A skipped step has no effect on the division count, so the first step that
				// passes these checks decides it.
				if (supWindows == null || supWindows.Count == 0) continue;
				var window0 = supWindows[0];
				if (window0 == null) continue;
				if (initPos < 0) continue;
				if (weight <= 0) continue;

				// 首次明確 divisionCount，並初始化累加陣列
				if (divisionCount == 0)
				{
					// Later steps whose window count differs from this value are dropped by the
					// else branch.
					divisionCount = supWindows.Count;
					sumFX = new double[divisionCount];
					sumFY = new double[divisionCount];
					sumW_FX = new double[divisionCount];
					sumW_FY = new double[divisionCount];
				}
				else if (supWindows.Count != divisionCount)
				{
					continue;
				}

				foreach (var s in window0)
				{
					if (s?.Category?.SampleInstance == null)
						continue;
					if (!double.IsFinite(s.Output))
						continue;
					var flag = s.Category.SampleDataEnum;
					if (flag != SampleFlag.Fx && flag != SampleFlag.Fy)
						continue;
					// The double modulo keeps the index in [0, divisionCount) even for a negative
					// sum: start position 3, local index -5 and count 4 give -2 % 4 = -2, then (-2
					// + 4) % 4 = 2.
					int sliceIndex = (((initPos + s.Category.SampleInstance.LocalDivisionIndex) % divisionCount) + divisionCount) % divisionCount;
					if (flag == SampleFlag.Fx)
					{
						// Keeping the weighted sum and the weight total apart lets the bin's
						// weighted mean be formed later as sumFX / sumW_FX.
						sumFX[sliceIndex] += weight * s.Output;
						sumW_FX[sliceIndex] += weight;
					}
					else
					{
						sumFY[sliceIndex] += weight * s.Output;
						sumW_FY[sliceIndex] += weight;
					}
				}
			}

			if (divisionCount == 0) return false;

			// Each direction needs at least one bin with weight; if either fails, both outputs
			// stay NaN.
			if (!MinimizeReferenceLineWithStepTest(sumFX, sumW_FX, out double cosVariance) ||
				!MinimizeReferenceLineWithStepTest(sumFY, sumW_FY, out double sinVariance))
			{
				return false;
			}

			cosEstimate = cosVariance;
			sinEstimate = sinVariance;
			return true;
		}

		/// <summary>
		/// 將各步實測力矩按權重累加到各扇區，並計算各扇區加權平均值的離差平方和。
		/// </summary>
		/// <param name="steps">步測試的模型力矩與實際採集的力矩數據、步序與權重。</param>
		/// <param name="cosEstimate">X 向（Mx）的離差平方和，NaN 表示無法估測。</param>
		/// <param name="sinEstimate">Y 向（My）的離差平方和，NaN 表示無法估測。</param>
		/// <returns>兩個方向皆可估測時返回 true。</returns>
		/// <remarks>
		/// 分割數取自首個有效步的 <see cref="SetupAngleStepSamples.ModelMx"/> 長度；
		/// 若該步未指定分割數且 <see cref="SetupAngleStepSamples.WindowLength"/> 大於 0，
		/// 則按取樣密度縮減扇區數。
		/// </remarks>
		internal static bool ComputeBinnedVariances(
			IEnumerable<(SetupAngleStepSamples Step, int StepIndex, double Weight)> steps,
			out double cosEstimate, out double sinEstimate)
		{
			cosEstimate = double.NaN;
			sinEstimate = double.NaN;

			if (steps == null) return false;

			int divisionCount = 0;
			int displayChannelCount = 0;
			double[] sumFX = null, sumFY = null;
			double[] sumW_FX = null, sumW_FY = null;

			foreach (var (step, stepIndex, weight) in steps)
			{
				// A null step or null arrays count as length zero, so the step is skipped.
				int momentCount = step?.ModelMx?.Length ?? 0;
				int positionCount = step?.Position?.Length ?? 0;

				if (momentCount == 0 || positionCount == 0)
					continue;
				if (stepIndex < 0) continue;
				if (weight <= 0) continue;

				if (divisionCount == 0)
				{
                    // The division count comes from the length of the model array, not from
                    // Position.
                    divisionCount = momentCount;
                    displayChannelCount = divisionCount;
					// Sectors are merged only when no explicit count was set and the window length
					// is positive.
					if (step.GetExplicitDivisionCount() < 0 && step.WindowLength > 0)
					{
						// This works out to about positionCount when WindowLength equals
						// divisionCount. Example: 100 samples per division with 360 divisions
						// gives 3.6, rounded up to 4, so 90 sectors. The epsilon stops a value
						// just above a whole number from rounding up one step too far.
						double samplesPerDivision = (double)positionCount * divisionCount / step.WindowLength;
						if (samplesPerDivision > 0 && samplesPerDivision < divisionCount)
							displayChannelCount = Math.Max(1, divisionCount / (int)Math.Ceiling(divisionCount / samplesPerDivision - 1e-9));
					}
					sumFX = new double[displayChannelCount];
					sumFY = new double[displayChannelCount];
					sumW_FX = new double[displayChannelCount];
					sumW_FY = new double[displayChannelCount];
				}
				else if (momentCount != divisionCount)
				{
					continue;
				}

				for (int i = 0; i < positionCount; i++)
				{
					double position = step.Position[i];
					if (!double.IsFinite(position))
						continue;

					// The slot may be fractional. Step index 2, position 359.5 and count 360 give
					// 361.5 % 360 = 1.5. A negative remainder is shifted up into range.
					double slot = (stepIndex + position) % divisionCount;
					if (slot < 0) slot += divisionCount;

					// This scales the slot onto the display sectors, and Min guards the top edge.
					// With 360 divisions and 90 sectors, slot 1.5 falls in sector 0 and slot 359.9
					// in sector 89.
					int sector = Math.Min(displayChannelCount - 1, (int)(slot * displayChannelCount / divisionCount));
					// Mx and My are checked separately, so one can contribute where the other is
					// missing, non-finite or shorter than Position.
					if (step.Mx != null && i < step.Mx.Length && double.IsFinite(step.Mx[i]))
					{
						sumFX[sector] += weight * step.Mx[i];
						sumW_FX[sector] += weight;
					}
					if (step.My != null && i < step.My.Length && double.IsFinite(step.My[i]))
					{
						sumFY[sector] += weight * step.My[i];
						sumW_FY[sector] += weight;
					}
				}
			}

			if (divisionCount == 0) return false;

			if (!MinimizeReferenceLineWithStepTest(sumFX, sumW_FX, out double cosVariance) ||
				!MinimizeReferenceLineWithStepTest(sumFY, sumW_FY, out double sinVariance))
			{
				return false;
			}

			cosEstimate = cosVariance;
			sinEstimate = sinVariance;
			return true;
		}

		/// <summary>
		/// Averages the per-bin weighted means, giving every bin with weight an equal share. It
		/// then returns the sum of squared deviations from that average, not divided by N. Bin
		/// means 1, 3 and 5 give an average of 3 and a result of 8.
		/// </summary>
		private static bool MinimizeReferenceLineWithStepTest(double[] sumF, double[] sumW_F, out double variance)
		{
			variance = double.NaN;

			int N = 0;
			double sum = 0, sumSq = 0;
			for (int i = 0; i < sumF.Length; i++)
			{
				if (sumW_F[i] > 0)
				{
					N++;
					sum += sumF[i] / sumW_F[i];
				}
			}

			// Every bin is empty: the variance stays NaN and the call reports failure.
			if (N == 0)
				return false;

			double mean = sum / N;

			for (int i = 0; i < sumF.Length; i++)
			{
				if (sumW_F[i] > 0)
				{
					double diff = sumF[i] / sumW_F[i] - mean;
					sumSq += diff * diff;
				}
			}

			variance = sumSq;
			return true;
		}

		internal static SampleFlag ClassifySamplePair(double fx, double fy, double percentage, out double unaligned)
		{
			unaligned = double.NaN;

			// The negated comparisons also reject NaN, because NaN >= 0 is false.
			if (!(fx >= 0) || !(fy >= 0))
				return SampleFlag.None;

			double min = Math.Min(fx, fy);
			double max = Math.Max(fx, fy);
			if (max <= 0)
				return SampleFlag.None;

			// When ratio vs percentage returns None, unaligned stays set. fx 2 and fy 8 give 0.25;
			// with percentage 0.5 the result is Fx, and equal inputs also resolve to Fx.
			unaligned = min / max;
			if (!(unaligned < percentage))
				return SampleFlag.None;

			return fx <= fy ? SampleFlag.Fx : SampleFlag.Fy;
		}
	}
}
