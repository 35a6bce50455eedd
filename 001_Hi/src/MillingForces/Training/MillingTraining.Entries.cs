/*
 * Fits and checks milling cutting-force models from recorded machining time shots, or from forces
 * simulated on a synthetic cutter. GatherAndGetUpdate checks the shot records, turns them into
 * per-step training sets through CutterFilter and a chain of report-and-halt checks, and hands
 * those sets to TrainWithPreciseSamples to get a new parameter. GatherAndEstimateSetupAngle runs a
 * similar pipeline through AngleFilter against a fixed parameter, estimates a setup angle for each
 * tool, and writes the aligned angle offsets back onto the machining steps. The Convert overloads
 * simulate one revolution of forces under a source parameter for three feed and speed recipes,
 * then refit those forces into a template parameter form. RetrainByTrainingSamples refits from an
 * existing sample list, mixed with anchor samples labelled by the source parameter.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.Machining;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.Milling.Apts;
using Hi.Milling.Cutters;
using Hi.Milling.Engagements;
using Hi.Milling.FluteContours;
using Hi.Milling.MillingTools;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.ProfileMillingParas;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.Numerical;
using Hi.Vibrations;
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Hi.MillingForces.Training
{
    public static partial class MillingTraining
    {
        /// <summary>
        /// Refits srcPara from samples whose instance is in the top reference set, optionally
        /// adding anchor samples labelled by srcPara itself. It returns null when there are no
        /// samples. The out values carry the fit's square sum and the number of samples kept; the
        /// anchor samples are not counted.
        /// </summary>
        private static ICuttingPara RetrainByTrainingSamples(ICuttingPara srcPara, Vector<double> anchorPara,
                                                        SampleFlag sampleFlags, double anchorWeightPerBucket,
                                                        List<MachiningStep> steps, List<TrainingSample> trainingSamples,
                                                        string paraName,  IProgress<IMessage> messageProgress,
                                                        CancellationToken cancellationToken,
                                                        out double squareRatio, out int sampleNum)
        {
            // The out values are set before any early return, so a null result always comes with
            // NaN and zero.
            squareRatio = double.NaN;
            sampleNum = 0;
            if (messageProgress != null)
            {
                messageProgress.SystemProgress(nameof(MillingTraining), $"Aggregating reference set ...");
            }

            // The reference set is built from every sample before the filtering below, and the
            // anchor vector and per-bucket weight decide which instances count as top.
            var referenceSet = SelectTopInstances(trainingSamples, anchorPara, anchorWeightPerBucket);
            cancellationToken.ThrowIfCancellationRequested();

            if (messageProgress != null)
            {
                messageProgress.SystemProgressFmt(nameof(MillingTraining), $"The dataset has {trainingSamples?.Count} total records, starting to filter ...");
            }
            if (trainingSamples == null || trainingSamples.Count == 0)
            {
                if (messageProgress != null)
                {
                    messageProgress.SystemError(nameof(MillingTraining), $"There are no records in the dataset. Finish.");
                }
                return null;
            }
            // Only samples whose category instance is in the reference set take part in both the
            // fit and the evaluation.
            var usefulTrainingSamples = trainingSamples.Where(x => referenceSet.Contains(x.Category.SampleInstance)).ToList();
            cancellationToken.ThrowIfCancellationRequested();

            // The anchor scale comes from the class setting ReTrainAnchorOutputScale and not from
            // the anchorWeightPerBucket argument; that argument only feeds SelectTopInstances.
            var anchorWeightPerBucketSafe = ReTrainAnchorOutputScale;
            // The anchor samples get a total weight in proportion to the kept data. For example,
            // kept weights summing to 200 with a scale of 0.1 give 20. A zero scale adds no anchor
            // samples, and the fit then rests on measured data alone.
            List<TrainingSample> trainingSamplesWithTargetLabel = anchorWeightPerBucketSafe == 0? []:
                                GetSamplesWithTargetLabel(srcPara,
                                    usefulTrainingSamples.Sum(x => x.Weight) * anchorWeightPerBucketSafe);

            if (messageProgress != null)
            {
                messageProgress.SystemProgress(nameof(MillingTraining), $"Refitting the training data ...");
            }
            // Measured and anchor samples are solved together for a vector with srcPara.ElementNum
            // entries, so the anchor rows pull the solution toward srcPara.
            SolveLeastSquares(usefulTrainingSamples.Concat(trainingSamplesWithTargetLabel).ToList(), srcPara.ElementNum,
                                    null,
                                    messageProgress, cancellationToken,
                                    out var newPara, out var residual);
            cancellationToken.ThrowIfCancellationRequested();

            double squareSum;
            // The fit is scored on the measured samples only, so the anchor rows cannot inflate
            // the reported accuracy.
            EvaluateFit(steps, usefulTrainingSamples, newPara, messageProgress, cancellationToken, out squareSum);
            squareRatio = squareSum;
            sampleNum = usefulTrainingSamples?.Count ?? 0;

            // The solved vector is applied onto a copy shaped like srcPara. The physics model
            // version is carried over only when anchor samples took part, and the note records the
            // filter, the accuracy as a percent and the observation count.
            var newParaEntity = ApplyParaVector(srcPara, newPara);
            if (anchorWeightPerBucketSafe != 0d)
            {
                newParaEntity.PhysicsModelVersion = srcPara.PhysicsModelVersion;
            }
            ((INameNote)newParaEntity).Note = $"Filter:{sampleFlags}, Mean Accuracy={Hi.Geom.UnitUtils.PercentText.OfRatio(squareSum)}," +
                                                            $" Observations={usefulTrainingSamples?.Count ?? 0}{paraName}";
            return newParaEntity;
        }
        /// <summary>
        /// Gathers the time shots of the machining steps into training sets and
        /// fits an updated cutting parameter from them.
        /// Steps excluded due to burr or chipping are scored and passed to the fitting.
        /// </summary>
        public static ICuttingPara GatherAndGetUpdate(ConcurrentDictionary<int, List<ITimeShot>> stepToTimeShotListDictionary,
                                                        ClStrip clStrip,
                                                        ICuttingPara anchorPara,
                                                        SampleFlag sampleFlags,
                                                         double outlierRatio,
                                                         int cycleDivisionNum,
                                                         IProgress<IMessage> messageProgress,
                                                        CancellationToken cancellationToken)
        {
            // Public form that drops the error and sample count outputs of the internal overload.
            return GatherAndGetUpdate(stepToTimeShotListDictionary, clStrip, anchorPara,
                                    sampleFlags, outlierRatio, cycleDivisionNum, messageProgress,
                                    cancellationToken, out _, out _);
        }
        /// <summary>
        /// Returns null on empty input, on any halting check, or on cancellation. The error and
        /// sampleCount outputs stay NaN and zero unless TrainWithPreciseSamples sets them.
        /// </summary>
        internal static ICuttingPara GatherAndGetUpdate(ConcurrentDictionary<int, List<ITimeShot>> stepToTimeShotListDictionary,
                                                        ClStrip clStrip,
                                                        ICuttingPara anchorPara,
                                                        SampleFlag sampleFlags,
                                                         double outlierRatio,
                                                         int cycleDivisionNum,
                                                         IProgress<IMessage> messageProgress,
                                                        CancellationToken cancellationToken,
                                                        out double error,
                                                        out int sampleCount)
        {
            error = double.NaN;
            sampleCount = 0;
            // A null or empty shot dictionary ends the run before the sampling policy is applied
            // or any step is read.
            if (stepToTimeShotListDictionary == null || stepToTimeShotListDictionary.IsEmpty)
            {
                if (messageProgress != null)
                {
                    messageProgress.SystemError(nameof(MillingTraining), $"There are no machining timeshot records to use. Finish.");
                }
                return null;
            }
            // The outlier ratio is applied under the halt-and-warn policy before filtering, and
            // the same policy is used again by NoSamplesTrained below.
            ApplySamplingPolicy(outlierRatio, TrainSamplingPolicy.HaltAndWarn, messageProgress);

            try
            {
                // Steps are read from the strip poses. Later code treats the dictionary keys as
                // indices into this list.
                var steps = clStrip.StripPosesThreadSafeSelect(x => x.MachiningStep).ToList();

                ConcurrentDictionary<int, List<List<TrainingSample>>> stepTrainingSetsDict = new();

                BucketizeErrorModulateData aggregated = new BucketizeErrorModulateData();
                // CutterFilter fills stepTrainingSetsDict with per-step training sets and adds
                // statistics to aggregated. The request flags are passed twice, and the anchor
                // parameter gives the unit parameters for sampling.
                if (!CutterFilter(stepToTimeShotListDictionary,
                                                steps,
                                                FindLayerMillingEngagements,
                                                anchorPara,
                                                anchorPara.GenUnitParas(),
                                                sampleFlags, sampleFlags,
                                                false,
                                                stepTrainingSetsDict, aggregated, true,
                                                cycleDivisionNum,
                                                messageProgress, cancellationToken))
                {
                    return null;
                }

                // Each of these three checks reports its own reason and returns true when training
                // must stop, so their order decides which message the user sees first.
                if (ReportAndTerminateIfNoTrainingData(aggregated, paraName: "Cutting Force", messageProgress))
                {
                    return null;
                }
                if (NoSamplesTrained(stepTrainingSetsDict, steps, TrainSamplingPolicy.HaltAndWarn, messageProgress))
                {
                    return null;
                }

                if (Report_TrainableTrainingSetsByStepAndTotal(
                                    stepTrainingSetsDict, sampleFlags, TrainingPurpose.CuttingForce, true, messageProgress))
                {
                    return null;
                }
                // Steps that pair phases get sample contexts from their shot times only when some
                // exist; otherwise the context map is null.
                var validBucketIndices = CollectStepsByFlute(steps,
                                                            stepTrainingSetsDict.Keys, messageProgress);
                // Time spans come from the raw shot dictionary. They are computed even when no
                // sample contexts are built and are passed to the training either way.
                var stepTimeSpans = ComputeTimeSpansByIndex(stepToTimeShotListDictionary);
                var preciseSampleContexts = validBucketIndices.Count > 0
                    ? BuildSampleContexts(steps, validBucketIndices,
                        stepTimeSpans, messageProgress)
                    : null;

                // The anchor parameter and the step training sets are each passed twice because
                // this training overload takes a base and a template parameter, and a working and
                // a pedigree set.
                return TrainWithPreciseSamples(anchorPara, anchorPara, sampleFlags, outlierRatio,
                                                steps, validBucketIndices, preciseSampleContexts,
                                                stepTrainingSetsDict, stepTrainingSetsDict, stepTimeSpans, cycleDivisionNum,
                                                messageProgress, cancellationToken,
                                                out error, out sampleCount);
            }
            catch (OperationCanceledException)
            {
                // Cancellation anywhere in the pipeline ends here with a stop message and a null
                // result instead of an exception.
                MessageUtil.SystemMessage(messageProgress, "Task Ordered to Stop", "Stopped peacefully.");
                return null;
            }
        }

        /// <summary>
        /// Estimates the setup angle of each used tool without updating the cutting parameter.
        /// Counter-clockwise steps are left out. The aligned angle offsets are written to the
        /// accepted steps, and the estimates are returned.
        /// </summary>
        public static List<SetupAngleEstimate> GatherAndEstimateSetupAngle(ConcurrentDictionary<int, List<ITimeShot>> stepToTimeShotListDictionary,
                                                                            ClStrip clStrip,
                                                                            ICuttingPara knownPara,
                                                                            SampleFlag sampleFlags,
                                                                            double outlierRatio,
                                                                            int cycleDivisionNum,
                                                                            IProgress<IMessage> messageProgress,
                                                                            CancellationToken cancellationToken,
                                                                            IReadOnlyList<string> mcCodes = null)
        {
            // The result list is never null: every failure path returns it empty, or partly filled
            // when cancellation arrives mid-loop.
            var estimateResult = new List<SetupAngleEstimate>();
            if (stepToTimeShotListDictionary == null || stepToTimeShotListDictionary.IsEmpty)
            {
                if (messageProgress != null)
                {
                    messageProgress.SystemError(nameof(MillingTraining), $"There are no machining timeshot records to use. Finish.");
                }
                return estimateResult;
            }
            // The estimate compares measured shots against forces predicted by knownPara, so it
            // cannot run without one.
            if (knownPara == null)
            {
                if (messageProgress != null)
                {
                    messageProgress.SystemError(nameof(MillingTraining), $"Setup angle estimation needs a fitted cutting force model. Skipping the estimate.");
                }
                return estimateResult;
            }
            try
            {
                var steps = clStrip.StripPosesThreadSafeSelect(x => x.MachiningStep).ToList();

                ConcurrentDictionary<int, SetupAngleStepSamples> stepSamplesDict = new();
                BucketizeErrorModulateData aggregated = new BucketizeErrorModulateData();
                // Only the end, neck and SSA bits of the request are kept; any other requested bit
                // is dropped here.
                SampleFlag sampleFlagsUsed = (sampleFlags & (SampleFlag.End | SampleFlag.Neck | SampleFlag.SSA));
                // Flags are taken from the tools only when the request has none of the three form
                // bits and no other bit either.
                bool useToolSampleFlags = sampleFlagsUsed == SampleFlag.None
                    && (sampleFlags & ~(SampleFlag.End | SampleFlag.Neck | SampleFlag.SSA)) == 0;
                // In that case the flags of every tool that has shot records are ORed together, so
                // one end-milling tool is enough to pass the check below.
                if (useToolSampleFlags)
                {
                    foreach (var step in steps)
                    {
                        if (step != null && stepToTimeShotListDictionary.ContainsKey(step.StepIndex))
                        {
                            sampleFlagsUsed |= GetToolSampleFlags(SampleFlag.None, step.MachiningTool);
                        }
                    }
                }
                // Without an end or neck bit there is no flute form feature to estimate against,
                // so the run stops with a configuration error.
                if ((sampleFlagsUsed & (SampleFlag.End | SampleFlag.Neck)) == 0)
                {
                    if (messageProgress != null)
                    {
                        messageProgress.ConfigurationErrorFmt(nameof(MillingTraining), $"Setup angle estimation falls back to the end face. The requested sample flags ({sampleFlags}) does not contain a flute form feature.");
                    }
                    return estimateResult;
                }
                // When the flags came from the tools, sampling is requested with no flags, so each
                // tool's own flags apply later through GetToolSampleFlags.
                SampleFlag sampleFlagsForSampling = useToolSampleFlags ? SampleFlag.None : sampleFlagsUsed;
                // AngleFilter fills stepSamplesDict with one sample set per step, keyed by step
                // index, and adds statistics to aggregated.
                if (!AngleFilter(stepToTimeShotListDictionary,
                                                steps,
                                                FindLayerMillingEngagements,
                                                knownPara,
                                                sampleFlagsForSampling,
                                                stepSamplesDict, aggregated, true,
                                                cycleDivisionNum,
                                                messageProgress, cancellationToken))
                {
                    return estimateResult;
                }
                if (ReportAndTerminateIfNoTrainingData(aggregated, paraName: "Setup Angle", messageProgress))
                {
                    return estimateResult;
                }
                // When no step holds any position sample, the halt policy is checked with an empty
                // training-set map so that the usual no-sample report is produced.
                if (stepSamplesDict.Values.Sum(x => x.Position?.Length ?? 0) == 0)
                {
                    if (NoSamplesTrained(new ConcurrentDictionary<int, List<List<TrainingSample>>>(), steps, TrainSamplingPolicy.Halt, messageProgress))
                    {
                        return estimateResult;
                    }
                }

                int ccwStepNum = 0;
                // The keys are copied to a list first so that entries can be removed from the
                // dictionary inside the loop.
                foreach (int stepIndx in stepSamplesDict.Keys.ToList())
                {
                    if (steps[stepIndx].MachineMotionStep?.SpindleDirection == SpindleDirection.CCW
                        && stepSamplesDict.TryRemove(stepIndx, out _))
                    {
                        ccwStepNum++;
                    }
                }
                if (ccwStepNum > 0)
                {
                    if (messageProgress != null)
                    {
                        messageProgress.SystemWarningFmt(nameof(MillingTraining), $"{ccwStepNum} counter-clockwise steps are left out of the setup angle estimation.");
                    }
                }
                // This is reached when every sampled step was counter-clockwise or nothing
                // survived filtering.
                if (stepSamplesDict.IsEmpty)
                {
                    if (messageProgress != null)
                    {
                        messageProgress.SystemError(nameof(MillingTraining), $"There is no space available for estimating setup angle from original data. Is the resolution set to an extremely small value?");
                    }
                    return estimateResult;
                }
                // Steps are grouped by tool id and processed in tool order, so the estimate
                // list follows that order.
                var perTool = stepSamplesDict.GroupBy(k => steps[k.Key].ToolId).OrderBy(g => g.Key);
                // Estimates that succeed with a fixed scale for a single-leg SSA tool are kept
                // here for a later zero-uncut spindle check.
                var validatableEstimates = new List<ValidatableSetupAngleEstimate>();
                // Each slot pairs an estimate with the messages collected while computing it, in
                // tool order, so they can be flushed together afterwards.
                var bufferedEstimateMessages = new List<(SetupAngleEstimate Estimate, MessageCollector Messages)>();
                var validationMessages = new MessageCollector();

                // The finally block flushes the buffered messages even when cancellation or an
                // error breaks the loop.
                try
                {
                    foreach (var group in perTool)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var map = group.ToList();
                        // The tool is taken from the first step of the group; every step in the
                        // group shares its tool id.
                        var scValue = map.First();
                        var tool = steps[scValue.Key].MachiningTool;
                        int fluteNum = tool?.GetFluteNum() ?? 0;
                        // The pass angle span is the arc between flute form repeats. For example,
                        // 4 tracks with a FluteFormNum of 1 give 90 degrees. A zero FluteFormNum
                        // counts as 1, and a result above 360, such as 3 forms on 2 tracks, is
                        // capped at 360.
                        double passAngleSpan_deg = 360;
                        if ((tool?.Cutter as MillingCutter)?.Fluting is UniformFluting fluting && fluting.TrackNum > 0)
                        {
                            passAngleSpan_deg = Math.Min(360, 360.0 * Math.Max(1, knownPara.FluteFormNum) / fluting.TrackNum);
                        }
                        // Flags are resolved per tool: the sampling flags when they were given,
                        // otherwise the tool's own flags.
                        SampleFlag sampleFlags_Entity = GetToolSampleFlags(sampleFlagsForSampling, tool);
                        SampleFlag legFlag = sampleFlags_Entity & (SampleFlag.End | SampleFlag.Neck);
                        // Only one- or two-flute tools qualify for the validatable estimate.
                        bool isTwoFlutes_NotDrill = (fluteNum >= 1 && fluteNum <= 2);
                        // The tool also needs the SSA bit and exactly one of end or neck; a tool
                        // with both legs does not qualify.
                        bool isNeckOrEndEstimable = isTwoFlutes_NotDrill
                                                    && ((sampleFlags_Entity & SampleFlag.SSA) != 0)
                                                    && (legFlag == SampleFlag.End || legFlag == SampleFlag.Neck);
                        // Messages for qualifying tools are buffered rather than sent at once, and
                        // only when there is a progress sink to flush into later.
                        var agg = isNeckOrEndEstimable && messageProgress != null ? new MessageCollector() : null;
                        // The slot is reserved before estimating, so the message order follows the
                        // tool order even if the estimate throws and leaves a null estimate in its
                        // slot.
                        int estimateMapIndex = bufferedEstimateMessages.Count;
                        if (agg != null)
                        {
                            bufferedEstimateMessages.Add((null, agg));
                        }
                        // Non-buffered tools report straight to the caller's progress, which may
                        // be null.
                        IProgress<IMessage> agg_reporter = agg ?? messageProgress;
                        agg_reporter?.SystemProgress(nameof(MillingTraining), $"Setup angle estimation for tool {group.Key}, {fluteNum} flutes, " +
                                                $"{map.Count} samples. {sampleFlags_Entity} ...");

                        // Samples are passed in step index order, and the MZ channel lead defaults
                        // to 0 ms for tools that are not MillingTool.
                        var estimate = SetupAngleEstimation.Estimate(
                                                   map.OrderBy(x=>x.Key).Select(x=>x.Value),
                                                   sampleFlags_Entity,
                                                   fluteNum,
                                                   passAngleSpan_deg,
                                                   outlierRatio, agg_reporter, cancellationToken,
                                                   (tool as MillingTool)?.MzChannelLead_ms ?? 0 );
                        if (agg != null)
                        {
                            bufferedEstimateMessages[estimateMapIndex] = (estimate, agg);
                        }
                        // The tool id is set after Estimate returns, so it is absent from any
                        // messages emitted during estimation.
                        estimate.ToolId = group.Key;
                        var stepWrites = new List<StepVariableWrite>();
                        foreach (var accepted in estimate.Steps)
                        {
                            // Only used steps with a valid aligned bin and an in-range step index
                            // get an angle offset written.
                            if (accepted.Used && accepted.AlignedBin >= 0
                                && accepted.StepIndex >= 0 && accepted.StepIndex < steps.Count)
                            {
                                // The bin becomes degrees over one revolution. For example, bin 9
                                // with 36 divisions gives 9 × 360 / 36 = 90 degrees.
                                stepWrites.Add(new StepVariableWrite(accepted.StepIndex, TextAngleOffset_deg,
                                                                    accepted.AlignedBin * 360.0 / cycleDivisionNum));
                            }
                        }
                        WriteStepVariablesInBatches(steps, stepWrites);
                        estimateResult.Add(estimate);
                        // Only successful estimates with a fixed scale from qualifying tools go on
                        // to the validation pass.
                        if (isNeckOrEndEstimable && estimate.Succeeded && estimate.ScaleFixed)
                        {
                            validatableEstimates.Add(new ValidatableSetupAngleEstimate(group.Key, tool, legFlag,
                                fluteNum, passAngleSpan_deg, estimate));
                        }
                    }
                    // The validation pass runs once after all tools, using the original shots and
                    // the remaining step samples. Its messages are collected only when there is a
                    // progress sink.
                    GatherZeroUncutSpindle(validatableEstimates, steps,
                        stepToTimeShotListDictionary, stepSamplesDict, mcCodes,
                        messageProgress == null ? null : validationMessages, cancellationToken);
                }
                finally
                {
                    FlushBufferedMessages(bufferedEstimateMessages, validationMessages, messageProgress);
                }
                return estimateResult;
            }
            catch (OperationCanceledException)
            {
                // Unlike the cutting-force path, the stop message is sent only when a progress
                // sink exists.
                if (messageProgress != null)
                {
                    MessageUtil.SystemMessage(messageProgress, "Task Ordered to Stop", "Stopped peacefully.");
                }
                // Estimates finished before cancellation stay in the returned list, and their
                // angle offsets stay written on the steps.
                return estimateResult;
            }
        }
        /// <summary>
        /// Converts src into the form of resultParaTemplate. Forces are simulated under src on a
        /// synthetic four-track cutter built from apt and the given helix and rake angles, then
        /// refitted. It returns null when the training yields nothing.
        /// </summary>
        public static ICuttingPara Convert(ICuttingPara src,
            ICuttingPara resultParaTemplate,
            GeneralApt apt, 
            double helixAngle_rad, double radialRakeAngle_rad,
            IProgress<IMessage> messageProgress,
            CancellationToken cancellationToken,
            int rotationDivisionNum = 36)
        {
            // A fixed four-track uniform fluting with zero offset and a constant-helix side
            // contour stands in for a real tool.
            int trackNum = 4;
            var aptProfile = new AptProfile(apt);
            IFluting fluting = new UniformFluting()
            {
                TrackNum = trackNum,
                BaselineOneContour = new FluteContour()
                {
                    FluteOffsetAngle_deg = 0,
                    BaseSideContour = new ConstHelixSideContour(aptProfile)
                    {
                        Helix_rad = helixAngle_rad,
                        RadialRakeAngle_rad = radialRakeAngle_rad
                    }
                }
            };
            
            var milling = new MillingCutter()
            {
                Fluting = fluting,
                ShaperProfile = aptProfile,
                InnerBeamProfile = new FluteDependentRatioProfile(),
                HoneRadius_um = 0
            };
            var milltool = new MillingTool() { Cutter = milling };
            SampleFlag sampleFlags = SampleFlag.Fx | SampleFlag.Fy | SampleFlag.Fz;

            // Each layer engages the half revolution from -π/2 to π/2, which matches slotting with
            // half of the cutter.
            Range<double> timeRgeHalfCutter = new (-Math.PI/2, Math.PI/2);
            SortedList<double, EngagementLayer> timeRgesBySORDict = new SortedList<double, EngagementLayer>();
            // The layer pitch is one thousandth of the flute height, and ten layers are stacked
            // from one pitch upward. For example, a 10 mm flute height gives layers at 0.01 to
            // 0.10 mm, each 0.01 mm thick.
            var shaperOwnInterval_mm = apt.FluteHeight_mm / 1000;
            for (int i = 1; i < 11; i++)
            {
                timeRgesBySORDict.Add(shaperOwnInterval_mm * i, new EngagementLayer()
                {
                    Dv = shaperOwnInterval_mm,
                    Ranges = [timeRgeHalfCutter]
                });
            }
            // Only side engagement is present; the bottom engagement is left empty, so the end
            // face does not cut.
            var engagement = new LayerMillingEngagement()
            {
                RInterval = shaperOwnInterval_mm,
                BottomEngagements = new SortedList<double, EngagementLayer>(),
                SideEngagements = timeRgesBySORDict,
            };
            // The division count is raised to at least 60, so the default of 36 is never used as
            // given.
            rotationDivisionNum = Math.Max(60, rotationDivisionNum);

            // The empty parameter gives the unit parameters for the working samples, and the
            // template gives them for the pedigree samples, so both sets describe the same shots
            // in two parameter forms.
            ICuttingPara paraEmpty = GenNewPara();

            ConcurrentDictionary<int, List<List<TrainingSample>>> stepTrainingSetsDict = new ();
            ConcurrentDictionary<int, List<List<TrainingSample>>> stepTrainingSets_pedigreeDict = new ();
            // Three feed and speed recipes vary feed per tooth and speed, so the fit can separate
            // feed and speed effects.
            List<(double Feed_mm_min, double Spd_rpm)> feedSpdRecipes = new()
            {
                (720, 1500), // nominal
                (240, 3000), // (low feed, high spd)
                (720, 3000), // (high feed, high spd)
            };
            // Tool physics are built once from the synthetic tool and src, and reused for every
            // recipe.
            var milltoolPhysics = MillingToolPhysicsPack.Build(milltool, src);
            for (int k = 0; k < feedSpdRecipes.Count; k++)
            {
                var recipe = feedSpdRecipes[k];
                // Feed is converted from mm/min to mm/s and spindle speed from rpm to rad/s. For
                // example, 720 mm/min is 12 mm/s, and 1500 rpm is about 157.08 rad/s.
                var feedSpeed_mm_ds = recipe.Feed_mm_min.Convert_mmdmin_To_mmds();
                var rpm_rads = recipe.Spd_rpm.Convert_rpm_To_radds(); 

                // The transform moves along -x by the feed per tooth for four tracks, with an
                // identity end transform.
                var transOrCycleTime = new SeqPair<mat4d_t>(
                    new mat4d_t(new vec3d_t(-MillingUtil.GetFeedPerTooth_mm(feedSpeed_mm_ds, 
                                                                                rpm_rads, 
                                                                                trackNum), 
                                            0, 0)),
                    mat4d_t.Idt);
                // The step lasts exactly one revolution, 2π/ω. For example, 1500 rpm gives about
                // 0.04 s.
                var stepTime = Math.PI * 2 / rpm_rads;
                var st = TimeSpan.FromSeconds(stepTime);
                var step = new MachineMotionStep(step_dur: st,
                                                   traverse_dur: TimeSpan.Zero,
                                                   traverse_ds: double.NaN,
                                                   jointShifts_mm: default,
                                                   feed_mmds: feedSpeed_mm_ds,
                                                   spl_rads: rpm_rads,
                                                   spindleDirection: SpindleDirection.CW,
                                                   coolantMode: CoolantMode.Completely,
                                                   coolantSpray : 1,
                                                   xyGFWBegin: mat4d_t.Idt,
                                                   xyGFWEnd: mat4d_t.Idt,
                                                   transOrCycleTime: transOrCycleTime);

                // Forces are simulated under src, not the template, and the output in the tool
                // running frame gives one force vector per rotation division.
                MillingForceUtil.GetMillingFoce(src, milltool, step, engagement, out MillingForceBrief cuttingForceBrief,
                                                out MillingForceLuggage luggage, double.PositiveInfinity, false, rotationDivisionNum,
                                                milltoolPhysics);
                // Each simulated force becomes a shot with zero acceleration and full survival
                // probability. The shots are spaced evenly over the revolution, for example about
                // 0.67 ms apart for 60 divisions at 0.04 s.
                var trainingSampleNoCanceling = luggage.CuttingForcesToToolOnToolRunningCoordinate_N.Select(
                                    (v, shotIndx) => new ForceAccelShot()
                                    {
                                        Fx_N = v.x,
                                        Fy_N = v.y,
                                        Fz_N = v.z,
                                        Ax_g = 0,
                                        Ay_g = 0,
                                        Az_g = 0,
                                        SurviveProb = 1,
                                        Timecode = st*((double)shotIndx/rotationDivisionNum),
                                    }).ToList();
                // The recipe index k serves as the step key, so each recipe forms its own training
                // set in both dictionaries.
                CollectShotSamples(k, trainingSampleNoCanceling, milltool, step, 1,
                            engagement, paraEmpty, paraEmpty.GenUnitParas(),
                            sampleFlags, false, rotationDivisionNum, stepTrainingSetsDict, null);
                CollectShotSamples(k, trainingSampleNoCanceling, milltool, step, 1,
                            engagement, resultParaTemplate, resultParaTemplate.GenUnitParas(),
                            sampleFlags, false, rotationDivisionNum, stepTrainingSets_pedigreeDict, null);
            }
            double factor = 1.0e-3;
            // Training starts from the empty parameter and takes its output form from the
            // template, with 1.0e-3 passed as the factor argument and no time spans.
            var para = TrainWithPreciseSamples(paraEmpty, resultParaTemplate, sampleFlags, false, factor, null,
                            stepTrainingSetsDict, stepTrainingSets_pedigreeDict, null,
                            rotationDivisionNum,
                            messageProgress, cancellationToken,
                            out _, out _);
            // A rake-face source keeps its physics model version in the converted result.
            if (para != null && src is IRakeFaceCuttingPara)
            {
                para.PhysicsModelVersion = src.PhysicsModelVersion;
            }
            return para;
        }
        /// <summary>
        /// Converts a local profile milling parameter into a 2D rake-face parameter through the
        /// general Convert, with its anchor rake angle set to the given radial rake. It returns
        /// null if the result is not of that type.
        /// </summary>
        public static RakeFaceCuttingPara2d Convert (
                                                     LocalProfileMillingPara src,
                                                     double helixAngle_rad, double radialRakeAngle_rad,
                                                     IProgress<IMessage> messageProgress,
                                                     CancellationToken cancellationToken)
        {
            // The profile parameter is wrapped as a map so that it can serve as the force source
            // for the simulation.
            var fpProfile = new ProfileMillingParaMap(src);
            RakeFaceCuttingPara2d resultParaTemplate = new ()
            {
                AnchorRakeAngle_rad = radialRakeAngle_rad
            };
            // A fixed 10 mm diameter column with a 10 mm flute height serves as the synthetic
            // cutter shape, so the engagement layers span 0.01 to 0.10 mm.
            ColumnApt apt = new() { Diameter_mm = 10, FluteHeight_mm = 10 };
            return Convert(fpProfile, resultParaTemplate, apt.GetGeneralApt(), helixAngle_rad, radialRakeAngle_rad, messageProgress, cancellationToken) as RakeFaceCuttingPara2d;
        }
    }
}
