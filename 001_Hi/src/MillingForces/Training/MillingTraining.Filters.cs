/*
 * Trains and filters milling-force samples per machining step. CutterFilter and AngleFilter keep
 * the touched steps that have classified force-accel shots, and check each tool's fluting and
 * flute count against elementNum. They then process those steps in buffered segments, running the
 * steps of each segment in parallel and loading layer engagements once per segment. Run takes
 * per-step sample lists keyed by step index and selects top instances. It fits a real-fill vector
 * by regularized SVD, uses it to map the selected steps, then fits a symmetric-engage vector by
 * least squares on the angle samples and returns it as a cutting parameter with a note.
 * GenerateAngleFilters turns one step's shots into model moment filters and measured moments on an
 * element-division time axis, using the spindle-angle helpers for the azimuth.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Hi.Common.Messages;
using Hi.Common.ParallelBulkUtils;
using Hi.Geom;
using Hi.Geom.UnitUtils;
using Hi.Localization;
using Hi.Machining;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.FluteContours;
using Hi.MillingForces.Fittings;
using Hi.SqliteUtils;
using Hi.Vibrations;
using MathNet.Numerics.LinearAlgebra;

namespace Hi.MillingForces.Training
{
    public static partial class MillingTraining
    {
        /// <summary>
        /// 由实切采样与对称切入采样训练切削参数，返回带有残差说明的对称切入参数。
        /// </summary>
        internal static ICuttingPara? Run(
                ICuttingPara realFillParameter,
                ICuttingPara? symmetricEngageFillParameter,
                SampleFlag symmetricEngageFlags,
                double symmetricFactor,
                List<MachiningStep?> steps,
                IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> toolPosition,
                IEnumerable<KeyValuePair<int, List<List<TrainingSample>>>> anglePosition,
                int elementNum,
                IProgress<IMessage>? progress,
                CancellationToken cancellationToken,
                out double realFitResidualRatio,
                out int symmetricFactorNum)
        {
            // Outputs are set first so every early null return leaves NaN and zero behind.
            realFitResidualRatio = double.NaN;
            symmetricFactorNum = 0;

            if (progress != null)
                MessageUtil.SystemProgress(progress,
                                           ResATx.ProgressHeader_MillingTraining,
                                           ResATx.ProgressContent_MillingTraining);

            // Builds the candidate sample list from the tool-position samples that match
            // symmetricEngageFlags.
            var source = BuildSamplesForFlags(symmetricEngageFlags, toolPosition);
            if (progress != null)
                MessageUtil.SystemProgressFmt(progress,
                                              ResATx.ProgressHeader_Invalid,
                                              FormattableStringFactory.Create(ResATx.ProgressContent_Invalid, source?.Count));
            // Cancellation is checked between stages, so a cancel ends the run with
            // OperationCanceledException rather than a partial result.
            cancellationToken.ThrowIfCancellationRequested();

            if (progress != null)
                MessageUtil.SystemProgress(progress,
                                           ResATx.ProgressHeader_GrammarCoefficientsM_1,
                                           ResATx.ProgressContent_GrammarCoefficientsM_1);
            // Ranks sample instances against realFillParameter with symmetricFactor and keeps the
            // top ones; the next filter tests membership in this result with Contains.
            var symmetricInstances = SelectTopInstancesForPara(source, realFillParameter, symmetricFactor,
                                                              progress, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            if (progress != null)
                MessageUtil.SystemProgressFmt(progress,
                                              ResATx.ProgressHeader_SymmetricSelected,
                                              FormattableStringFactory.Create(ResATx.ProgressContent_SymmetricSelected, source.Count));

            // Only samples whose instance was selected enter the real fit; e.g. 10 samples over 3
            // instances with 2 selected leaves just the samples of those 2.
            var fitSamples = source.Where(e => symmetricInstances.Contains(e.Category.SampleInstance)).ToList();
            if (progress != null)
                MessageUtil.SystemProgressFmt(progress,
                                              ResATx.ProgressHeader_FitSamples,
                                              FormattableStringFactory.Create(ResATx.ProgressContent_FitSamples, fitSamples.Count));
            cancellationToken.ThrowIfCancellationRequested();

            // With no selected sample the solve would have no rows, so an error is reported and
            // null returned.
            if (fitSamples.Count == 0)
            {
                if (progress != null)
                    MessageUtil.SystemError(progress,
                                            ResATx.ProgressHeader_NoRealSample,
                                            ResATx.ProgressContent_NoRealSample);
                return null;
            }

            if (progress != null)
                MessageUtil.SystemProgress(progress,
                                           ResATx.ProgressHeader_RealFitting,
                                           ResATx.ProgressContent_RealFitting);
            // Regularized SVD over the selected samples, sized by realFillParameter.ElementNum;
            // only the solution vector is kept and the other outputs are discarded.
            SolveRegularizedSvd(fitSamples, null, null, realFillParameter.ElementNum,
                           progress, cancellationToken,
                           out var realKVector, out _, out _, out _, out _);
            cancellationToken.ThrowIfCancellationRequested();

            // Applies the real vector to realFillParameter to get a parameter object that is used
            // here only for the reported message.
            var toothSamples = ApplyParaVector(realFillParameter, realKVector);
            if (progress != null)
                MessageUtil.SystemMessageFmt(progress,
                                             ResATx.MessageTitle_AMPMethod_Result_Field,
                                             FormattableStringFactory.Create(ResATx.MessageContent_AMPMethod_Result, Environment.NewLine, toothSamples));
            cancellationToken.ThrowIfCancellationRequested();

            // 对找到的模式排序。
            if (progress != null)
                MessageUtil.SystemProgress(progress,
                                           ResATx.ProgressHeader_SortMachiningSteps,
                                           ResATx.ProgressContent_SortMachiningSteps);
            // Step indices of the selected instances; the step map and the angle samples below are
            // limited to these, so steps never selected play no part in the symmetric fit.
            var symmetricStepIndices = symmetricInstances.Select(e => e.StepIndex).ToHashSet();
            // Maps each selected step using the real vector and elementNum; this map drives both
            // the energy check and the flag filter below.
            var stepIndexMap = BuildStepIndexMap(steps, toolPosition.Where(e => symmetricStepIndices.Contains(e.Key)), realKVector, elementNum);
            // Energy warnings are issued only when the flags carry both edge flags; they report
            // and do not change the samples.
            if (HasBothEdgeFlags(symmetricEngageFlags))
            {
                ReportEnergyWarnings(anglePosition.Where(e => symmetricStepIndices.Contains(e.Key)), stepIndexMap, ValidationMode.Symmetric, progress);
            }

            // Angle-position samples of the selected steps, filtered through the step map by
            // symmetricEngageFlags; these, not the tool-position samples, feed the symmetric fit.
            var source2 = FilterSamplesByFlag(anglePosition.Where(e => symmetricStepIndices.Contains(e.Key)), stepIndexMap, symmetricEngageFlags);
            cancellationToken.ThrowIfCancellationRequested();

            // No angle sample survived the filter, so there is nothing for the least-squares solve
            // and null is returned after the error.
            if (source2.Count == 0)
            {
                if (progress != null)
                    MessageUtil.SystemError(progress,
                                            ResATx.ProgressHeader_NoCutter_Field,
                                            ResATx.ProgressContent_NoCutter_Field);
                return null;
            }

            if (progress != null)
                MessageUtil.SystemProgress(progress,
                                           ResATx.ProgressHeader_GrammarCoefficients,
                                           ResATx.ProgressContent_GrammarCoefficients);
            // Ordinary least squares on the angle samples, sized by the symmetric parameter's
            // ElementNum; the second output is discarded.
            SolveLeastSquares(source2, symmetricEngageFillParameter.ElementNum, null, progress, cancellationToken, out var symmetricKVector,
                        out _);
            cancellationToken.ThrowIfCancellationRequested();
            // Scores the symmetric vector on the same samples it was fitted on and writes per-step
            // error variables into steps.
            EvaluateFit(steps, source2, symmetricKVector, progress, cancellationToken, out var symmetricPara0);

            // The ratio from EvaluateFit goes out as realFitResidualRatio and the sample count as
            // symmetricFactorNum; a NaN ratio stays NaN.
            realFitResidualRatio = symmetricPara0;
            symmetricFactorNum = source2?.Count ?? 0;

            // The returned parameter carries a note built from the flags, the ratio as percent
            // text and the number of samples used.
            var para = ApplyParaVector(symmetricEngageFillParameter, symmetricKVector);
            para.Note = $"{ResATx.Note_SymmetricEngageFillParaFactor}{symmetricEngageFlags}{ResATx.Note_CuttingPara_ResidualRatio}{PercentText.OfRatio(symmetricPara0)}{ResATx.Note_CuttingPara_SegmentCount}{source2?.Count ?? 0}";
            return para;
        }

        /// <summary>
        /// Reports how well a solved vector fits the samples, returning the ratio from
        /// ComputeCorrelation, and when steps is not null writes per-step errors back into them.
        /// </summary>
        private static void EvaluateFit(
                List<MachiningStep?> steps,
                List<TrainingSample> sslist,
                Vector<double> para,
                IProgress<IMessage>? progress,
                CancellationToken cancellationToken,
                out double correlationRatio)
        {
            // An empty list skips ComputeCorrelation entirely, giving a warning and a NaN ratio.
            if (sslist.Count == 0)
            {
                if (progress != null)
                    MessageUtil.SystemWarning(progress,
                                              ResATx.Warning_XYDirection_Header,
                                              ResATx.Warning_XYDirection_Content);

                correlationRatio = double.NaN;
                return;
            }

            if (progress != null)
                MessageUtil.SystemProgress(progress,
                                           ResATx.ProgressHeader_AngularCompensation_Field,
                                           ResATx.ProgressContent_AngularCompensation_Field);
            ComputeCorrelation(sslist, para, out correlationRatio);
            string note1 = $"{ResATx.Note_StrucInterp_Field}{Environment.NewLine}{ResATx.Note_PositionComplete_Field}{PercentText.OfRatio(correlationRatio)}";
            if (progress != null)
                MessageUtil.SystemSuccess(progress,
                                          ResATx.ProgressHeader_StrucInterp_Field,
                                          note1);
            cancellationToken.ThrowIfCancellationRequested();

            // 对找到的模式排序。
            if (steps != null)
            {
                // Writes error variables into the step objects, so the contents of the caller's
                // step list are changed.
                WriteStepErrorVariables(steps, sslist, para);
                if (progress != null)
                    MessageUtil.SystemSuccess(progress,
                                              ResATx.ProgressHeader_SortedSymmetricSteps,
                                              ResATx.ProgressContent_SortMachiningSteps_Field);
            }
        }

        /// <summary>
        /// Looks up layer engagements through the default SQLite step storage; when there is no
        /// default storage or it returns null, an empty dictionary comes back so callers can use
        /// the result without a null check.
        /// </summary>
        private static Dictionary<int, LayerMillingEngagement> FindLayerMillingEngagements(int thirdParty, int elementCount)
        {
            return SqliteStepStorage.Default?.FindLayerMillingEngagements(thirdParty, elementCount)
                ?? new Dictionary<int, LayerMillingEngagement>();
        }

        /// <summary>
        /// 训练给定步骤的数据。
        /// </summary>
        /// <param name="progress">
        /// 训练的进度报告
        /// </param>
        /// <param name="cancelToken">训练任务可以被终止</param>
        /// <returns>是否训练成功</returns>
        internal static bool CutterFilter(
                ConcurrentDictionary<int, List<ITimeShot>> concurrentCandidateCutter,
                List<MachiningStep> steps,
                Func<int, int, Dictionary<int, LayerMillingEngagement>> getLayerEngagement,
                ICuttingPara? cutter,
                List<ICuttingPara?> layerEngAng,
                SampleFlag flags,
                SampleFlag paraflags,
                bool stepBased,
                ConcurrentDictionary<int, List<List<TrainingSample>>> filteredPositions,
                BucketizeErrorModulateData? para,
                bool useCoMask,
                int elementNum,
                IProgress<IMessage> progress,
                CancellationToken cancelToken)
        {
            MessageUtil.SystemProgress(progress,
                                       ResATx.ProgressHeader_ReadImpactVibration,
                                       ResATx.ProgressContent_ReadImpactVibration);
            // Collects, per step, only shots whose flag is known; the cast needs each shot to be a
            // ForceAccelShot, and datumCode must be a valid index into steps.
            var stepCandidates = new Dictionary<int, List<ForceAccelShot>>();
            foreach (var (datumCode, shots) in concurrentCandidateCutter)
            {
                var step = steps[datumCode];
                var candidateCutter = shots.Select(e => (ForceAccelShot)e).Where(e => e.SampleFlag != SampleFlag.Unknown).ToList();

                // Steps that are not touched or have no known-flag shot are dropped and never
                // reach training.
                if (candidateCutter.Count > 0 && step?.IsTouched == true)
                {
                    stepCandidates[datumCode] = candidateCutter;
                }
            }

            // Pairs each kept step index with its tool; the checks below report steps whose cutter
            // has no fluting and tools whose flute count disagrees with elementNum.
            var toolAndCutter = RelateToolsWithTouchedSteps(stepCandidates.Keys, steps);
            // The non-short-circuit | makes both reports run, so every mismatch is reported before
            // false is returned.
            if (ReportSampleFlagMismatch(toolAndCutter.Where(e => (e.Item2?.Cutter as MillingCutter)?.Fluting is null)
                                                      .Select(e => (e.Item1, SampleFlag.Unknown)),
                                         paraflags, progress) |
                ReportElementNumMismatch(toolAndCutter.Select(e => (e.Item1, (e.Item2 as IGetFluteNum)?.GetFluteNum() ?? 0)),
                                         elementNum, progress))
                return false;

            // Passed by ref to each parallel TrainCutterStep call, so all workers share one
            // counter.
            var trainedCount = 0;
            // Steps run in aligned segments of SampleBufferSize; Item1 and Item2 go to the
            // engagement lookup and Item3 holds the step indices processed in parallel.
            foreach (var segment in SegmentedReadUtil.AlignedSegments(stepCandidates.Keys, SampleBufferSize))
            {
                cancelToken.ThrowIfCancellationRequested();
                // Engagements are fetched once per segment before the parallel loop, so all
                // workers of a segment read one dictionary instead of querying storage per step.
                var layerEngagements = FindFutureEngagements(getLayerEngagement, segment.Item1, segment.Item2, progress);
                // The token in ParallelOptions stops the loop from starting further steps after
                // cancellation and surfaces as OperationCanceledException.
                Parallel.ForEach(segment.Item3,
                                 new ParallelOptions { CancellationToken = cancelToken },
                                 stepIndex => TrainCutterStep(stepIndex, stepCandidates[stepIndex], steps, layerEngagements,
                                                              cutter, layerEngAng, flags, stepBased, elementNum,
                                                              filteredPositions, para, useCoMask, progress,
                                                              ref trainedCount));
            }

            MessageUtil.SystemSuccess(progress,
                                      ResATx.Success_Header_Result_Field,
                                      ResATx.Success_Result_Field);
            // Only the tool checks return false; once every segment has run the result is true.
            return true;
        }

        /// <summary>
        /// 按主轴角度筛选给定步骤的采样。
        /// </summary>
        /// <param name="progress">
        /// 训练的进度报告
        /// </param>
        /// <param name="cancelToken">训练任务可以被终止</param>
        /// <returns>是否训练成功</returns>
        internal static bool AngleFilter(
                ConcurrentDictionary<int, List<ITimeShot>> cutFiltered,
                List<MachiningStep> steps,
                Func<int, int, Dictionary<int, LayerMillingEngagement>> getLayerEngagement,
                ICuttingPara? cutter,
                SampleFlag flags,
                ConcurrentDictionary<int, SetupAngleStepSamples> cutAngle,
                BucketizeErrorModulateData? para,
                bool useCoMask,
                int elementNum,
                IProgress<IMessage> progress,
                CancellationToken cancelToken)
        {
            MessageUtil.SystemProgress(progress,
                                       ResATx.ProgressHeader_ReadImpactVibration,
                                       ResATx.ProgressContent_ReadImpactVibration);
            // Same selection as in CutterFilter: known-flag shots of touched steps only, with
            // datumCode indexing into steps.
            var filteredCutter = new Dictionary<int, List<ForceAccelShot>>();
            foreach (var (datumCode, shots) in cutFiltered)
            {
                var step = steps[datumCode];
                var candidateCutter = shots.Select(e => (ForceAccelShot)e).Where(e => e.SampleFlag != SampleFlag.Unknown).ToList();

                if (candidateCutter.Count > 0 && step?.IsTouched == true)
                {
                    filteredCutter[datumCode] = candidateCutter;
                }
            }

            var toolAndCutter = RelateToolsWithTouchedSteps(filteredCutter.Keys, steps);
            // Here the fluting mismatch is reported against flags, where CutterFilter uses
            // paraflags.
            if (ReportSampleFlagMismatch(toolAndCutter.Where(e => (e.Item2?.Cutter as MillingCutter)?.Fluting is null)
                                                      .Select(e => (e.Item1, SampleFlag.Unknown)),
                                         flags, progress) |
                ReportElementNumMismatch(toolAndCutter.Select(e => (e.Item1, (e.Item2 as IGetFluteNum)?.GetFluteNum() ?? 0)),
                                         elementNum, progress))
                return false;

            // Shared by ref across the parallel FilterAngleStep calls.
            var filteredCount = 0;
            foreach (var segment in SegmentedReadUtil.AlignedSegments(filteredCutter.Keys, SampleBufferSize))
            {
                cancelToken.ThrowIfCancellationRequested();
                var layerEngagements = FindFutureEngagements(getLayerEngagement, segment.Item1, segment.Item2, progress);
                // Each step is handled by FilterAngleStep with the segment's engagements and the
                // shared cutAngle map.
                Parallel.ForEach(segment.Item3,
                                 new ParallelOptions { CancellationToken = cancelToken },
                                 stepIndex => FilterAngleStep(stepIndex, filteredCutter[stepIndex], steps, layerEngagements,
                                                              cutter, elementNum, cutAngle, para, useCoMask, progress,
                                                              ref filteredCount));
            }

            MessageUtil.SystemSuccess(progress,
                                      ResATx.Success_Header_Result_Field,
                                      ResATx.Success_Result_Field);
            return true;
        }

        private static SetupAngleStepSamples? GenerateAngleFilters(
            int stepIndex,
            List<ForceAccelShot> shots,
            IMachiningTool? tool,
            MachineMotionStep motionStep,
            double spindleSpeed,
            LayerMillingEngagement engagement,
            ICuttingPara cuttingPara,
            int elementNum,
            Action<string>? log)
        {
            // Throws when the licence has no steps left, before any work is done.
            if (MillingForceLicense.RemainedStep == 0)
            {
                throw new UnauthorizedAccessException(ResATx.LicenceRestriction);
            }

            // A tool whose cutter is not a fluted MillingCutter throws instead of returning null.
            if ((tool?.Cutter as MillingCutter)?.Fluting is null)
            {
                throw new ApplicationException(ResATx.LicenceRestriction_BadCutter);
            }

            // The cast relies on the tool implementing IGetFluteNum; a non-positive flute count
            // returns null.
            var toothNum = ((IGetFluteNum)tool).GetFluteNum();
            if (toothNum <= 0)
                return null;
            // elementNum must be a whole multiple of the tooth count: 40 elements on 4 teeth
            // passes, while 30 on 4 leaves remainder 2 and throws.
            if (elementNum % toothNum != 0)
            {
                throw new ApplicationException(ResATx.LicenceRestrictionNo);
            }

            // Non-finite or non-positive tooth periods return null; the negated comparison also
            // rejects NaN.
            var toothPeriodSec = GetToothPeriodSec(motionStep, spindleSpeed);
            if (!double.IsFinite(toothPeriodSec) || !(toothPeriodSec > 0))
                return null;

            var sequenceOnTool = motionStep.GetToothSeqOnToolRunningCoordinate(tool);

            // Computes force filters for the single cutting parameter, passing elementNum for both
            // count arguments; only the moment filters are kept.
            ComputeToothForces(tool, motionStep, engagement, sequenceOnTool, new List<ICuttingPara> { cuttingPara }, elementNum, elementNum,
                          out _, out _, out _, out var mxFilters, out var myFilters, out var mzFilters,
                          log);

            // One element division lasts toothPeriodSec*1000/elementNum ms, e.g. a 0.005 s period
            // over 40 elements gives 0.125 ms.
            var cuttingBaseSampling = new SetupAngleStepSamples()
            {
                StepIndex = stepIndex,
                ModelMx = new double[elementNum],
                ModelMy = new double[elementNum],
                ModelMz = new double[elementNum],
                DivisionPeriod_ms = toothPeriodSec * 1000 / elementNum,
                ToolRunningAzimuth_rad = CalcBaseSpindleAngle(motionStep, out _)
            };

            // Column 0 of each moment filter row fills the model arrays, matching the one cutting
            // parameter passed in.
            for (int i = 0; i < elementNum; i++)
            {
                cuttingBaseSampling.ModelMx[i] = mxFilters[i][0];
                cuttingBaseSampling.ModelMy[i] = myFilters[i][0];
                cuttingBaseSampling.ModelMz[i] = mzFilters[i][0];
            }

            // First and last shots bound the window, so shots must be non-empty; the window
            // includes interpolated shots while the positions below do not.
            var oldestTimeCode = shots.First().Timecode;
            var latestTimeCode = shots.Last().Timecode;

            // Converts 100 ns ticks into element divisions: 40 elements over 0.005 s gives
            // 40/50,000 = 0.0008 per tick, so 1 ms (10,000 ticks) is 8 divisions.
            var ticks2FactorPara = elementNum / (toothPeriodSec * 10_000_000);
            cuttingBaseSampling.WindowLength = (latestTimeCode - oldestTimeCode).Ticks * ticks2FactorPara;

            var nonInterpolatedShotNum = shots.Count(e => !e.IsInterpolated);
            // Fewer than two measured shots returns null, even though the model arrays were
            // already built.
            if (nonInterpolatedShotNum < 2)
                return null;
            cuttingBaseSampling.Position = new double[nonInterpolatedShotNum];
            cuttingBaseSampling.TimeTicks = new long[nonInterpolatedShotNum];
            cuttingBaseSampling.Mx = new double[nonInterpolatedShotNum];
            cuttingBaseSampling.My = new double[nonInterpolatedShotNum];
            cuttingBaseSampling.Mz = new double[nonInterpolatedShotNum];
            {
                // k counts only measured shots, so the arrays stay dense and exactly
                // nonInterpolatedShotNum long.
                var k = 0;
                foreach (var shot in shots)
                {
                    if (shot.IsInterpolated)
                        continue;
                    // Position counts element divisions from the first shot, even when that shot
                    // is interpolated; TimeTicks keeps absolute time.
                    cuttingBaseSampling.Position[k] = (shot.Timecode - oldestTimeCode).Ticks * ticks2FactorPara;
                    cuttingBaseSampling.TimeTicks[k] = shot.Timecode.Ticks;
                    var mxParam = shot.Moment_Nm;
                    cuttingBaseSampling.Mx[k] = mxParam.x;
                    cuttingBaseSampling.My[k] = mxParam.y;
                    cuttingBaseSampling.Mz[k] = mxParam.z;
                    k++;
                }
            }
            return cuttingBaseSampling;
        }

        /// <summary>
        /// 计算主轴角度基准值
        /// </summary>
        internal static double CalcBaseSpindleAngle(
            MachineMotionStep? step, out vec3d_t axisDirection)
        {
            axisDirection = vec3d_t.NaN;
            // Without a workpiece sequence both the angle and the axis are NaN.
            if (step?.SeqOnWorkpieceGeomCoordinate is null)
                return double.NaN;

            // Column 2 of the transform is used as the spindle axis and column 0 as the direction
            // whose angle around it is measured.
            var cdnBin = step.CdnTransformWorkpieceGeomToToolRunning;
            var ptBtmCol0 = new vec3d_t(cdnBin[0, 0], cdnBin[1, 0], cdnBin[2, 0]);
            var ptBtmCol2 = new vec3d_t(cdnBin[0, 2], cdnBin[1, 2], cdnBin[2, 2]);
            // A zero-length column gives NaN, which also keeps a zero vector from being
            // normalized; the negated test rejects NaN lengths too.
            if (!(ptBtmCol2.LengthSquare > 0 && ptBtmCol0.LengthSquare > 0))
                return double.NaN;

            // Only the axis is normalized, because the angle does not depend on the reference's
            // length.
            ptBtmCol2 = ptBtmCol2.GetNormalized();
            axisDirection = ptBtmCol2;
            return CalcSpindleAngle(ptBtmCol0, ptBtmCol2);
        }

        /// <summary>
        /// 在垂直于主轴的平面上计算参考方向的角度
        /// </summary>
        internal static double CalcSpindleAngle(vec3d_t referenceDirection, vec3d_t axisDirection)
        {
            var ref_ = new vec3d_t(1, 0, 0);
            ref_ -= axisDirection * ref_.Dot(axisDirection);
            // If the axis is nearly parallel to X, the projection is too short (squared length
            // under 0.01), so unit Y is projected instead.
            if (ref_.LengthSquare < 0.01)
            {
                ref_ = new vec3d_t(0, 1, 0);
                ref_ -= axisDirection * ref_.Dot(axisDirection);
            }
            ref_ = ref_.GetNormalized();
            // Sine is axis·(ref×dir) and cosine ref·dir; any part of dir along the axis drops out
            // of both and its length cancels, e.g. axis (0,0,1) and dir (0,1,0) give atan2(1,0) =
            // π/2.
            return Math.Atan2(axisDirection.Dot(vec3d_t.Cross(ref_, referenceDirection)), ref_.Dot(referenceDirection));
        }

        /// <summary>
        /// 解算角度补正校正值
        /// </summary>
        internal static bool CalcAngularCompensatedCorrection(
                MachineMotionStep? startStep,
                MachineMotionStep? endStep,
                vec3d_t axisDirection,
                int xDataIndex,
                int yDataIndex,
                out double spindleAngleCompensated)
        {
            spindleAngleCompensated = double.NaN;
            // Returns false with a NaN output for negative or out-of-range indices, missing steps,
            // differing tools, missing machine values or a missing workpiece sequence.
            if (xDataIndex < 0 || yDataIndex < 0
                    || startStep is null || endStep is null
                    || startStep.ToolId != endStep.ToolId
                    || startStep.McValues is null || endStep.McValues is null
                    || Math.Max(xDataIndex, yDataIndex) >=
                        Math.Min(startStep.McValues.Length, endStep.McValues.Length)
                    || startStep.SeqOnWorkpieceGeomCoordinate is null
                    || endStep.SeqOnWorkpieceGeomCoordinate is null)
                return false;

            // Planar length of the machine-value move, e.g. deltas 3 and 4 give 5.
            var deltaX = endStep.McValues[xDataIndex] - startStep.McValues[xDataIndex];
            var deltaY = endStep.McValues[yDataIndex] - startStep.McValues[yDataIndex];
            var actualDeltaAngle = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            // Row 3 of each cur matrix supplies the position whose difference forms the
            // translation below.
            var spindleInStartStep = startStep.SeqOnWorkpieceGeomCoordinate.cur;
            var spindleInEndStep = endStep.SeqOnWorkpieceGeomCoordinate.cur;

            // 计算工件坐标系下主轴的相对平移
            var spindleTranslation = new vec3d_t(
                    spindleInEndStep[3, 0] - spindleInStartStep[3, 0],
                    spindleInEndStep[3, 1] - spindleInStartStep[3, 1],
                    spindleInEndStep[3, 2] - spindleInStartStep[3, 2]);

            // Removes the component along the axis, leaving the move in the plane perpendicular to
            // the spindle; axisDirection must be unit length for this.
            var rotationTranslation = spindleTranslation - axisDirection * spindleTranslation.Dot(axisDirection);
            var rotationTranslationLength = Math.Sqrt(rotationTranslation.LengthSquare);

            // Needs a machine-value move above 0.001 and agreement within 0.1% plus 1e-6: for a
            // move of 5 the in-plane length must lie within 0.005001 of 5.
            if (!(actualDeltaAngle > 0.001)
                || !(Math.Abs(actualDeltaAngle - rotationTranslationLength) <= 0.001 * actualDeltaAngle + 0.000001))
                return false;

            // In-plane move angle minus machine-value angle, e.g. π/2 minus atan2(4,3) ≈ 0.927
            // gives ≈ 0.644 rad; the difference is not wrapped, so it can fall outside (-π, π].
            spindleAngleCompensated
                = CalcSpindleAngle(rotationTranslation, axisDirection) - Math.Atan2(deltaY, deltaX);
            return true;
        }

        /// <summary>
        /// 格式化样本特征文本
        /// </summary>
        internal static string FormatSampleFeatureText(
                string? filePath,
                SampleFlag sampleFlags,
                vec3d_t axisDirection,
                double motionPathLength_mm,
                IReadOnlyList<string>? axisLabels,
                double[]? meanMoments)
        {
            // The path is escaped with Uri.EscapeDataString and falls back to a resource text when
            // null; axis numbers use invariant culture, so decimal separators do not follow the
            // current culture.
            var lines = new List<string>
            {
                ResATx.Msg_TeethFilePath + Uri.EscapeDataString(filePath ?? ResATx.Attention),
                ResATx.Msg_CuttingStatusType + sampleFlags.ToString(),
                FormattableString.Invariant(FormattableStringFactory.Create(ResATx.Msg_MainAxisDirection, axisDirection.x, axisDirection.y, axisDirection.z))
            };

            // One mean-moment line per axis up to the shorter of labels and moments; if either is
            // null no such line is added.
            for (var i = 0; axisLabels is not null && meanMoments is not null
                    && i < axisLabels.Count && i < meanMoments.Length; i++)
            {
                lines.Add(FormattableString.Invariant(
                        FormattableStringFactory.Create(ResATx.Msg_AxisMeanMoment, axisLabels[i].ToUpperInvariant(), meanMoments[i])));
            }

            // A NaN or infinite path length is omitted rather than printed.
            if (double.IsFinite(motionPathLength_mm))
            {
                lines.Add(FormattableString.Invariant(
                        FormattableStringFactory.Create(ResATx.Msg_CuttingPathLength, motionPathLength_mm)));
            }

            return string.Join(ResATx.Msg_RecordsConnect, lines);
        }
    }
}
