/*
 * Turns measured milling force and moment shots into linear training samples, then fits
 * coefficients for a set of basis cutting parameters. CollectShotSamples derives a sampling step
 * from the cycle period and passes it to AppendSamplesForTeeth. That method gets per-angle
 * simulated responses from ComputeToothForces, one column per basis parameter, and files the
 * samples per segment into a shared concurrent dictionary. SolveLeastSquares and
 * SolveRegularizedSvd solve for the coefficients, either by QR of the design matrix or through the
 * normal matrix from BuildNormalMatrix, depending on the static EnableDesignMatrixSolver switch.
 * FitCuttingParas instead minimises the worst per-signal squared error of packed quadratic forms,
 * and ComputeErrorSums scores a coefficient vector.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Geom.Solvers;
using Hi.Machining;
using Hi.MachiningSteps;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.MillingForces.Fittings;
using Hi.Vibrations;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Hi.MillingForces.Training
{
    public static partial class MillingTraining
    {
        /// <summary>
        /// 用于输出存储的规定：相角偏移量（度）
        /// </summary>
        static public string TextAngleOffset_deg => angleOffsetLabel;

        /// <summary>
        /// 用于输出存储的规定：训练误差占力的比值
        /// </summary>
        static public string TextTrainingErrRatio => trainingErrRatioLabel;

        /// <summary>
        /// 能够写入阶跃数据库的量名称
        /// </summary>
        static public string[] StepQuantityNames => new string[] { TextAngleOffset_deg, TextTrainingErrRatio };

        internal const int SampleBufferSize = 2048;
        private const double CosineLimit = 0.9999619230641713;
        private const double HalfWeight = 0.5;
        /// <summary>
        /// Union of the six force and moment flags; the sample loop addresses force flags as 1
        /// &lt;&lt; k and moment flags as 8 &lt;&lt; k for axis k = 0, 1, 2.
        /// </summary>
        private const SampleFlag AllSampleFlags =
            SampleFlag.ForceX | SampleFlag.ForceY | SampleFlag.ForceZ |
            SampleFlag.MomentX | SampleFlag.MomentY | SampleFlag.MomentZ;

        #region 矩阵计算与统计
        /// <summary>
        /// Row i of designs holds the first inputsCount entries of sample i's InputArray, and
        /// outputs[i] its measured Output, so the pair is A and b of A x ≈ b. Each InputArray must
        /// have at least inputsCount entries.
        /// </summary>
        private static void BuildDesignMatrix(
            List<TrainingSample> samples,
            int inputsCount,
            out DenseMatrix designs,
            out DenseVector outputs)
        {
            int dataN = samples.Count;
            designs = new DenseMatrix(dataN, inputsCount); // 初始化全0矩阵
            outputs = new DenseVector(dataN);              // 初始化全0向量

            for (int i = 0; i < dataN; i++)
            {
                TrainingSample item = samples[i];
                for (int j = 0; j < inputsCount; j++)
                    designs[i, j] = item.InputArray[j];

                outputs[i] = item.Output;
            }
        }

        /// <summary>
        /// MathNet returns singular values in descending order, so s[0] is the largest and the last
        /// is the smallest. Their ratio is the 2-norm condition number, for example S = [10, 0.01]
        /// gives 1000, and a zero smallest value is reported as infinity. s must be non-empty.
        /// </summary>
        private static void LogSingularValues(string title, Svd<double> svd, int dataN, IProgress<IMessage> log)
        {
            // Prints 12345.6 as 1.2346E+004.
            static string Fmt(double x) => x.ToString("E4"); // 4位有效数字
            var s = svd.S;
            double largest = s[0];

            string svals = string.Join(", ", s.Select(Fmt));
            // The last row of VT is the right singular vector for the smallest singular value, the
            // coefficient direction the data constrain least.
            var vt = svd.VT.Row(s.Count - 1);

            string msg =
                $"[{title}] nRows(N)={dataN}\n" +
                $"S (desc): {svals}\n" +
                $"cond_2(Q) = {(s[s.Count - 1] == 0 ? double.PositiveInfinity : largest / s[s.Count - 1]):R}\n" +
                $"v_min(VT last row) = [{string.Join(", ", vt.Select(v => v.ToString("R")))}]";

            // The message is always built, but it is only sent when a log sink is given.
            if (log != null)
                MessageUtil.SystemMessage(log, title, msg);
        }

        #endregion

        /// <summary>
        /// Shortens the cycle period by the feed correction factor, for example 0.01 s with a
        /// factor of 1.25 gives 0.008 s.
        /// </summary>
        private static double ScaledCyclePeriod(
                    MachineMotionStep step,
                    double feedCorrectCoeff)
        {
            // A factor that is 1, zero or negative, NaN or infinite leaves the period unscaled;
            // !(x > 0) also catches NaN.
            if (feedCorrectCoeff == 1 || !(feedCorrectCoeff > 0) || !double.IsFinite(feedCorrectCoeff))
                return step.CyclePeriod_s;
            return step.CyclePeriod_s / feedCorrectCoeff;
        }

        /// <summary>
        /// forceShotsSeg must be non-empty, because First and Last throw otherwise. The shown code
        /// returns true or throws.
        /// </summary>
        static bool CollectShotSamples(
            int segmentNo,
            List<ForceAccelShot> forceShotsSeg, // 必须是按定制切削运动分割的切片
            IMachiningTool tool,
            MachineMotionStep step,
            double feedCorrectCoeff,
            LayerMillingEngagement engagement,
            ICuttingPara para,
            List<ICuttingPara> basisParas,
            SampleFlag signalSelection,
            bool removeRefusalSamples,
            int fluteAngleInterpNumber,
            ConcurrentDictionary<int, List<List<TrainingSample>>> dicNoToSamples,
            Action<string> noticeError = null)
        {
            // Stops when the license step counter has reached zero.
            if (MillingForceLicense.RemainedStep == 0) throw new UnauthorizedAccessException("ACCESS DENIED: ERROR-071");
            // Only cutters that are MillingCutter with a non-null Fluting are accepted.
            if ((tool?.Cutter as MillingCutter)?.Fluting == null)
                throw new ApplicationException("连续刀轨的参考工艺不是铣削力刀齿参考工艺");

            TimeSpan ts0 = forceShotsSeg.First().Timecode;
            TimeSpan ts1 = forceShotsSeg.Last().Timecode;

            // One sample per angular increment: a 0.01 s period with fluteAngleInterpNumber 40
            // gives dt = 0.25 ms.
            TimeSpan dt = TimeSpan.FromSeconds(ScaledCyclePeriod(step, feedCorrectCoeff)) / fluteAngleInterpNumber;
            // Rounds up, so a 0.1 s span at dt 0.25 ms yields 400 samples, and a partial last step
            // still gets a sample.
            int nSample = (int)Math.Ceiling((ts1 - ts0) / dt);

            AppendSamplesForTeeth(
                segmentNo, forceShotsSeg, ts0, dt, nSample, tool, step, engagement, para, basisParas,
                signalSelection, removeRefusalSamples, fluteAngleInterpNumber, dicNoToSamples, noticeError);
            return true;
        }

        /// <summary>
        /// Adds nothing to dicNoToSamples when the tool reports no flutes.
        /// </summary>
        private static void AppendSamplesForTeeth(
                    int segmentNo,
                    List<ForceAccelShot> forceShotsSeg,
                    TimeSpan ts0,
                    TimeSpan dt,
                    int nSample,
                    IMachiningTool tool,
                    MachineMotionStep step,
                    LayerMillingEngagement engagement,
                    ICuttingPara para,
                    List<ICuttingPara> basisParas,
                    SampleFlag signalSelection,
                    bool removeRefusalSamples,
                    int fluteAngleInterpNumber,
                    ConcurrentDictionary<int, List<List<TrainingSample>>> dicNoToSamples,
                    Action<string> noticeError = null)
        {
            int nFlute = tool.GetFluteNum();
            if (nFlute <= 0) return;

            // Example: 60 angle steps with 3 flutes is accepted, while 3 flutes with 40 steps
            // throws.
            if (fluteAngleInterpNumber % nFlute != 0)
                throw new ApplicationException("fluteAngleInterpNumber必须能够被齿数整除");

            // With any moment selected, the whole revolution of fluteAngleInterpNumber angles is
            // kept. With forces only, the count is fluteAngleInterpNumber * FluteFormNum / nFlute,
            // for example 60 * 1 / 3 = 20 angles.
            int totalSampleNum = ((signalSelection & (SampleFlag.MomentX | SampleFlag.MomentY | SampleFlag.MomentZ)) != 0)
                ? fluteAngleInterpNumber
                : fluteAngleInterpNumber * para.FluteFormNum / nFlute;

            var toothPosSeq = step.GetToothSeqOnToolRunningCoordinate(tool);
            ComputeToothForces(tool, step, engagement, toothPosSeq, basisParas, fluteAngleInterpNumber, totalSampleNum,
                out var inputsX, out var inputsY, out var inputsZ,
                out var inputsMx, out var inputsMy, out var inputsMz,
                noticeError);

            var inputLists = new List<List<double[]>> { inputsX, inputsY, inputsZ };
            var inputLists6 = new List<List<double[]>> { inputsMx, inputsMy, inputsMz };

            // One list per phase j. Capacity is nSample times the number of selected signal bits.
            var samplesAtAngles = new List<List<TrainingSample>>(totalSampleNum);
            for (int i = 0; i < totalSampleNum; i++)
                samplesAtAngles.Add(new List<TrainingSample>(nSample * System.Numerics.BitOperations.PopCount((uint)(int)signalSelection)));

            vec3d_t mpProgram = step.MoveOnWorkpieceGeomCoordinate_mm
                                ?? throw new InvalidOperationException("MoveOnWorkpieceGeomCoordinate_mm unset");

            // When refusal removal is on, ForceZ samples are dropped, except in a pure downward
            // plunge (program move with z < 0 and |x|, |y| < 1e-4).
            bool needRejectCornerSample =
                removeRefusalSamples &&
                !(mpProgram.z < 0 && Math.Abs(mpProgram.x) < 1E-4 && Math.Abs(mpProgram.y) < 1E-4);

            // Lever weight from 4 * observation height / effective cutter diameter, with 2 used
            // when no diameter is available; height 50 mm and diameter 10 mm give 20. It is
            // applied only to MomentZ samples below.
            double? sMy = null;
            if (EnableMzLeverWeighting && tool is MillingTool milling)
                sMy = 4 * milling.ObservationHeightFromToolTip / ((milling.Cutter as MillingCutter)?.EffectiveCuttingDiameter_mm ?? 2);

            for (int i = 0; i < nSample; i++)
            {
                TimeSpan ts = i * dt + ts0;
                // Extension mode covers the last time step, which can pass ts1 because nSample is
                // rounded up.
                var shot = ListUtil.GetInterpolatedValue(
                    forceShotsSeg, ts,
                    s => s.Timecode,
                    ForceAccelShot.Sum,
                    ForceAccelShot.Mul,
                    ListUtil.OuterPolationMode.Extension);

                // A time with no interpolated shot adds no samples at any phase.
                if (shot == null) continue;

                for (int j = 0; j < totalSampleNum; j++)
                {
                    // List j assumes time sample 0 lines up with simulated angle j, so sample i
                    // uses angle (j + i) mod total. With 20 angles, i = 25 and j = 3 read angle 8.
                    int angleIndex = (j + i) % totalSampleNum;
                    var samplesThisAngle = samplesAtAngles[j];

                    // k is the axis index 0..2; force and moment flags for the same axis are
                    // handled together.
                    for (int k = 0; k < 3; k++)
                    {
                        // Force
                        if ((signalSelection & (SampleFlag)(1 << k)) != 0)
                        {
                            var flag = (SampleFlag)(1 << k);

                            // Rejected corner samples lose only the Z force; X and Y are still
                            // added.
                            if (needRejectCornerSample && flag == SampleFlag.ForceZ)
                                continue;

                            // The input row is the vector of simulated responses of every basis
                            // parameter at angleIndex, and the output is the measured component on
                            // axis k.
                            var s = new TrainingSample
                            {
                                Category = new SampleCategory(segmentNo, i, flag),
                                InputArray = inputLists[k][angleIndex],
                                Output = shot.Force_N.At(k)
                            };
                            if (EnableSampleNormalization) s.NormalizeByInput();
                            samplesThisAngle.Add(s);
                        }

                        // Moment
                        if ((signalSelection & (SampleFlag)(8 << k)) != 0)
                        {
                            var flag = (SampleFlag)(8 << k);
                            // Neutral weight for moments other than MomentZ, or when no lever
                            // weight was computed.
                            double sg = 1;

                            var s = new TrainingSample
                            {
                                Category = new SampleCategory(segmentNo, i, flag),
                                InputArray = inputLists6[k][angleIndex],
                                Output = shot.Moment_Nm.At(k)
                            };

                            // Scaling inputs and output by the same sg multiplies the residual by
                            // sg, so MomentZ rows weigh sg² in a squared-error fit. Select builds
                            // a new array, so the row in inputsMz is left unscaled.
                            if (flag == SampleFlag.MomentZ && sMy != null)
                            {
                                sg = sMy.Value;
                                s.InputArray = s.InputArray.Select(x => x * sg).ToArray();
                                s.Output *= sg;
                            }

                            // Normalisation runs after weighting, so it sees the scaled row.
                            if (EnableSampleNormalization) s.NormalizeByInput();
                            samplesThisAngle.Add(s);
                        }
                    }
                }
            }

            // TryAdd keeps the first list set stored for a segment number; a repeated segmentNo
            // discards the new samples.
            dicNoToSamples.TryAdd(segmentNo, samplesAtAngles);
        }

        /// <summary>
        /// Runs one simulation per basis parameter, and parameter i fills column i of every angle's
        /// input row. The result is indexed [angle][basis], the layout the sample loop reads.
        /// </summary>
        private static void ComputeToothForces(
            IMachiningTool tool,
            MachineMotionStep step,
            LayerMillingEngagement engagement,
            SeqPair<mat4d_t> machSegPoses,
            List<ICuttingPara> basisParas,
            int fluteAngleInterpNumber,
            int totalSampleNum,
            out List<double[]> inputsX,
            out List<double[]> inputsY,
            out List<double[]> inputsZ,
            out List<double[]> inputsMx,
            out List<double[]> inputsMy,
            out List<double[]> inputsMz,
            Action<string> noticeError = null)
        {
            inputsX = new List<double[]>(totalSampleNum);
            inputsY = new List<double[]>(totalSampleNum);
            inputsZ = new List<double[]>(totalSampleNum);
            inputsMx = new List<double[]>(totalSampleNum);
            inputsMy = new List<double[]>(totalSampleNum);
            inputsMz = new List<double[]>(totalSampleNum);

            // NaN when the tool is not a MillingTool; it is only passed on to the moment
            // evaluation.
            double observationHeight_mm = (tool as MillingTool)?.ObservationHeightFromToolTip ?? double.NaN;

            for (int i = 0; i < totalSampleNum; i++)
            {
                inputsX.Add(new double[basisParas.Count]);
                inputsY.Add(new double[basisParas.Count]);
                inputsZ.Add(new double[basisParas.Count]);
                inputsMx.Add(new double[basisParas.Count]);
                inputsMy.Add(new double[basisParas.Count]);
                inputsMz.Add(new double[basisParas.Count]);
            }

            for (int i = 0; i < basisParas.Count; i++)
            {
                ICuttingPara knife = basisParas[i];
                MillingForceUtil.GetMillingFoce(
                    knife, tool, step, engagement,
                    out _, out var luggage,
                    double.PositiveInfinity, false,
                    fluteAngleInterpNumber);

                // With no simulation result, column i stays all zeros in every input row, and
                // training continues after the notice.
                if (luggage == null)
                {
                    noticeError?.Invoke($"一种铣削力成分（序号 {i}）变态，没有获得磨削样段" + "，训练可能出错！");
                    continue;
                }

                // Forces are taken on the program coordinate and moments about the observation
                // point on the spindle-rotation coordinate. Each sequence must have at least
                // totalSampleNum entries.
                var fsFoice_xyz = luggage.GetCuttingForcesToWorkpieceOnProgramCoordinate_N(step);
                var fsMoment_xyz = luggage.GetMomentsToToolAboutObservationPointOnSpindleRotationCoordinate_Nm(observationHeight_mm);

                for (int j = 0; j < totalSampleNum; j++)
                {
                    var f = fsFoice_xyz[j];
                    inputsX[j][i] = f.x;
                    inputsY[j][i] = f.y;
                    inputsZ[j][i] = f.z;

                    var m = fsMoment_xyz[j];
                    inputsMx[j][i] = m.x;
                    inputsMy[j][i] = m.y;
                    inputsMz[j][i] = m.z;
                }
            }
        }

        /// <summary>
        /// Builds the normal matrix AᵀA from the sample rows and returns null when there are no
        /// samples. Example: rows [1,2] and [3,4] give [[10,14],[14,20]].
        /// </summary>
        private static DenseMatrix BuildNormalMatrix(List<TrainingSample> samples, IProgress<IMessage> log, CancellationToken cancellationToken)
        {
            int sampleNum = samples.Count;
            if (sampleNum == 0) return null;

            int vecNum = samples[0].InputArray.Length;
            var C = new DenseMatrix(vecNum, vecNum);

            // Each parallel task sums one column j1 into a local buffer and writes only that
            // column, so tasks never write the same cell.
            void ComputeRow(int j1)
            {
                // Cancellation is checked once per column.
                cancellationToken.ThrowIfCancellationRequested();
                double[] q = new double[vecNum];

                for (int t = 0; t < samples.Count; t++)
                {
                    var s = samples[t];
                    double outputJ1 = s.InputArray[j1];

                    for (int j2 = 0; j2 < vecNum; j2++)
                    {
                        double j2j2 = s.InputArray[j2];
                        q[j2] += outputJ1 * j2j2;
                    }
                }

                // 对称矩阵写
                for (int j2 = 0; j2 < vecNum; j2++)
                    C[j2, j1] = q[j2];
            }

            // One task per coefficient index, so work grows with vecNum² times the sample count.
            Parallel.For(0, vecNum, ComputeRow);
            return C;
        }

        /// <summary>
        /// Always accumulates q = Aᵀb and returns it in both paths. The supplied C is only used on
        /// the normal-equation path.
        /// </summary>
        private static void SolveLeastSquares(
            List<TrainingSample> samples,
            int vecNum,
            DenseMatrix C,
            IProgress<IMessage> log,
            CancellationToken cancellationToken,
            out Vector<double> x,
            out DenseVector q)
        {
            int sampleNum = samples.Count;
            q = new DenseVector(vecNum);

            for (int j = 0; j < sampleNum; j++)
            {
                var s = samples[j];

                for (int i = 0; i < vecNum; i++)
                    q[i] += s.InputArray[i] * s.Output;
            }

            // Thin QR works on A itself and avoids squaring the condition number as AᵀA does. The
            // SVD of R is only used for logging here.
            if (EnableDesignMatrixSolver)
            {
                if (log != null)
                    MessageUtil.SystemProgressFmt(log, "构造QR分解", $"将进行{sampleNum}个样本的QR分解");
                BuildDesignMatrix(samples, vecNum, out var dMatrix, out var bVector);

                cancellationToken.ThrowIfCancellationRequested();
                QR<double> qr = dMatrix.QR(QRMethod.Thin);
                LogSingularValues("Q 矩阵条件数（QR）", qr.R.Svd(true), sampleNum, log);

                x = qr.Solve(bVector);
                return;
            }

            // Normal-equation path: builds C when none is given, then solves the square system C x
            // = q with a QR-based regression.
            if (C == null)
                C = BuildNormalMatrix(samples, log, cancellationToken);

            x = MathNet.Numerics.LinearRegression.MultipleRegression.QR(C, q);
        }

        /// <summary>
        /// 正交分解+分块求逆
        /// </summary>
        private static void SolveRegularizedSvd(
            List<TrainingSample> samples,
            DenseMatrix A,
            Svd<double> svd,
            int x_number,
            IProgress<IMessage> log,
            CancellationToken cancellationToken,
            out Vector<double> vecX,
            out Matrix<double> U,
            out double[] d,
            out Matrix<double> V,
            out DenseVector q)
        {
            // Accumulates q = Aᵀb the same way as SolveLeastSquares and returns it.
            int dataN = samples.Count;
            q = new DenseVector(x_number);

            for (int j = 0; j < dataN; j++)
            {
                var s = samples[j];
                for (int i = 0; i < x_number; i++)
                    q[i] += s.InputArray[i] * s.Output;
            }

            // Design path: A = Q R and R = U S Vᵀ, so the pseudo-inverse solution is x = V S⁺ Uᵀ
            // Qᵀ b. Singular values below DesignMatrixSvdRelativeTol times the largest are
            // dropped; with a largest value of 100 and a tolerance of 1e-6, values under 1e-4
            // count as zero.
            if (EnableDesignMatrixSolver)
            {
                if (log != null)
                    MessageUtil.SystemProgressFmt(log, "构造QR分解", $"将进行{dataN}个样本的QR分解");
                BuildDesignMatrix(samples, x_number, out var dMatrix, out var bVector);

                cancellationToken.ThrowIfCancellationRequested();
                QR<double> qr = dMatrix.QR(QRMethod.Thin);
                var svd2 = qr.R.Svd(true);
                LogSingularValues("Q 矩阵条件数（QR）", svd2, dataN, log);

                var s2 = svd2.S;
                double largest = s2[0];
                d = s2.ToArray();

                var S = new DenseMatrix(s2.Count, s2.Count);
                for (int i = 0; i < s2.Count; i++)
                    S[i, i] = largest > 0 && (s2[i] / largest) >= DesignMatrixSvdRelativeTol ? 1d / s2[i] : 0d;

                V = svd2.VT.Transpose();
                // The U output is Uᵀ, and V is VT transposed, matching the V * S * U product
                // below.
                U = svd2.U.Transpose();
                var c = qr.Q.TransposeThisAndMultiply(bVector);

                vecX = V * (S * (U * c));
                return;
            }

            // Normal-equation path: an A or svd passed in skips the matching build step.
            if (log != null)
                MessageUtil.SystemProgressFmt(log, "构造Q矩阵", $"即将求解铣削力基向量系数，将计算{dataN}次点积");

            if (A == null) A = BuildNormalMatrix(samples, log, cancellationToken);
            if (log != null) MessageUtil.SystemProgress(log, "分块求逆", "即将求解 _q_ 矩阵的条件数，这是很耗时的操作，需要绘制Gauss-Laguerre积分图");

            if (svd == null) svd = A.Svd(true);
            if (log != null) MessageUtil.SystemProgress(log, "分块求逆", "铣削力基向量系数计算完毕");

            Matrix<double> svdU = svd.U, svdW = svd.W, svdVT = svd.VT;
            // Entries of U and VT below 1e-7 are set to zero before inversion.
            MathNetUtil.ClearFloatingZero(svdU, 1e-7); // 清除噪音
            MathNetUtil.ClearFloatingZero(svdVT, 1e-7);

            // d receives the singular values of AᵀA, which are the squares of those of A.
            d = new double[svdW.RowCount];
            for (int i = 0; i < svdW.RowCount; i++)
                d[i] = svdW[i, i];

            int rank = 0;
            // The rank is written through ref but not used afterwards.
            var invertedW = MathNetUtil.GetInversedWeightMat(svdW, ref rank, 1e-7, 0.999999999); // W^-1

            V = svdVT.Transpose();
            U = svdU.Transpose();
            // x = V W⁻¹ Uᵀ q, the pseudo-inverse of C applied to q.
            var invQ = V * invertedW * U;
            vecX = invQ * q;
        }

        /// <summary>
        /// Expands Σ(a·x − y)² into xᵀQx + p·x + r, with Q packed row by row: each diagonal term,
        /// then its off-diagonal terms j &gt; i doubled, giving n(n+1)/2 entries. For n = 2 the
        /// order is (0,0), (0,1), (1,1).
        /// </summary>
        private static void AccumulateQuadraticTerms(IEnumerable<TrainingSample> samples, int x_number, out double[] Q, out double[] p, out double r)
        {
            Q = new double[x_number * (x_number + 1) / 2];
            p = new double[x_number];
            r = 0;

            foreach(var sample in samples)
            {
                int k = 0;
                for (int i = 0; i < x_number; i++)
                {
                    Q[k++] += sample.InputArray[i] * sample.InputArray[i];
                    for (int j = i + 1; j < x_number; j++)
                        Q[k++] += 2 * sample.InputArray[i] * sample.InputArray[j];

                    p[i] += -2 * sample.Output * sample.InputArray[i];
                }
                r += sample.Output * sample.Output;
            }
        }

        /// <summary>
        /// Must walk Q in the same packed order as AccumulateQuadraticTerms. Example: one sample a
        /// = [1,2], y = 3 gives Q = [1,4,4], p = [-6,-12], r = 9, and x = [1,1] evaluates to 0,
        /// matching residual 1 + 2 − 3.
        /// </summary>
        private static double EvaluateQuadratic(
            double[] Q, double[] p, double r,
            double[] inputArray, int vecN)
        {
            double force = 0;
            int k = 0;
            for (int i = 0; i < vecN; i++)
            {
                force += Q[k++] * inputArray[i] * inputArray[i];
                for (int j = i + 1; j < vecN; j++)
                    force += Q[k++] * inputArray[i] * inputArray[j];

                force += p[i] * inputArray[i];
            }
            force += r;
            return force;
        }

        private static double[] EvaluateAllQuadratics(
            (double[] Q, double[] p, double r, int vecN)[] forceQuadraticParas,
            int vecN,
            double[] workingParas)
        {
            // Gives one squared error per signal slot, and a slot that was never filled counts as
            // 0.
            return forceQuadraticParas.Select(
                x =>
                {
                    return x.Q == null ? 0d : EvaluateQuadratic(x.Q, x.p, x.r, workingParas, vecN);
                }).ToArray();
        }

        private static ICuttingPara FitCuttingParas(
            List<TrainingSample> samples, ICuttingPara basisPara,
            Matrix<double> q, Matrix<double> svdU, Matrix<double> svdVT, DenseVector c,
            int vecN, int cacheN,
            IProgress<IMessage> annunciator,
            out Vector<double> parameters)
        {
            // Groups samples by signal flag and minimises the largest per-signal squared error
            // with SolverUtil.SolveArray. The result is copied into a clone of basisPara.
            int paraNum = basisPara.ElementNum;

            if (annunciator != null)
                MessageUtil.SystemProgress(annunciator, "解优化问题/MNC", "[ResiduePrediction] 分力正比于误差绝对值和正比于主力绝对值和");

            var forceQuadraticParas = new (double[] Q, double[] p, double r, int vecN)[3];
            // Each group writes its own slot, log2 of the flag, so ForceX, ForceY and ForceZ land
            // in slots 0, 1 and 2 under the 1 << k layout.
            Parallel.ForEach(
                samples.GroupBy(x => x.Category.SampleDataEnum),
                signSubg =>
                {
                    int k = HiMath.Log2((int)signSubg.Key);
                    AccumulateQuadraticTerms(signSubg, vecN, out double[] Q, out double[] p, out double r);
                    forceQuadraticParas[k] = (Q, p, r, vecN);
                });

            int divergenceProcessCountCacheNum = forceQuadraticParas.Length;
            if (annunciator != null)
                MessageUtil.SystemProgressFmt(annunciator, "解优化问题/MNC", $"[ResiduePrediction] 开始解优化问题 ……；发散计数至少需要 {divergenceProcessCountCacheNum} 次");

            // The search vector's length comes from svdU's row count minus vecN and cacheN; it
            // starts at zeros with a step of 1e-4 per component.
            int reducedDim = svdU.RowCount - vecN - cacheN;
            const int cMinDivergenceProcessCountCacheNum = 120;
            // The y => y.Max() reduction makes the target the worst signal, not the total. The
            // count argument is paraNum, but at least 120, and only the last yielded result is
            // used.
            var result = SolverUtil.SolveArray(
                x => EvaluateAllQuadratics(forceQuadraticParas, vecN, x),
                new double[reducedDim],
                Enumerable.Repeat(1e-4, reducedDim).ToArray(),
                Enumerable.Repeat(0d, divergenceProcessCountCacheNum).ToArray(),
                y => y.Max(),
                10.0,
                paraNum > cMinDivergenceProcessCountCacheNum
                ? paraNum : cMinDivergenceProcessCountCacheNum
                ).ToList().Last();

            if (annunciator != null)
                MessageUtil.SystemProgressFmt(annunciator, "解优化问题/MNC", $"[ResiduePrediction] 解优化问题收敛 ……；收敛度 {result.convergence.ToString("0.0E+00")} ；正在赋新参数 ……");

            if (annunciator != null)
                MessageUtil.SystemProgress(annunciator, "解优化问题/MNC", "[ResiduePrediction] 正在通过正交分解的滤波结果赋值 ……");
            parameters = new DenseVector(result.workingParas);

            // Elements are written by index in the order of the solver's vector, and the clone is
            // marked PhysicsModelVersion 2.
            var cuttingKnife = basisPara.CloneTemplate();
            for (int i = 0; i < parameters.Count; i++)
                cuttingKnife.SetElementByIndex(i, parameters[i]);

            cuttingKnife.PhysicsModelVersion = 2;
            return cuttingKnife;
        }

        /// <summary>
        /// Returns the sum of |prediction − output| and the sum of |prediction| over all samples,
        /// with prediction = InputArray · vector. Example: predictions 10 and −5 against outputs 9
        /// and −6 give (2, 15).
        /// </summary>
        private static (double avgErr, double avgForce) ComputeErrorSums(List<TrainingSample> samples, Vector<double> vector)
        {
            double errAll = 0;
            double forceAll = 0;

            foreach (var item in samples)
            {
                double pred = new DenseVector(item.InputArray) * vector;
                double err = Math.Abs(pred - item.Output);

                errAll += err;
                forceAll += Math.Abs(pred);
            }

            return (errAll, forceAll);
        }
    }
}
