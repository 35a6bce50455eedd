/*
 * Checks milling training on synthetic data. Helpers build angle buckets whose outputs are exact
 * linear sums of known coefficients, the training entry points run on them, and each test expects
 * the coefficients back to six decimal places with the reported fit value at 1. Buckets feeds the
 * merged path, while PhaseBuckets builds phase-shifted groups plus contexts for the context-based
 * and corrected paths. The remaining tests cover the refusal and the warning of CutterFilter and
 * the estimate consistency check.
 */
using System.Collections.Concurrent;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.Milling.Engagements;
using Hi.Milling.MillingTools;
using Hi.MillingForces.Fittings;
using Hi.MillingForces.RakeFaceCuttingParas;
using Hi.MillingForces.Training;
using Hi.Vibrations;
using Xunit;

namespace Hi.Tests.MillingForces;

public class MillingTrainingTests
{
    /// <summary>
    /// Eight angle buckets per step; only bucket 3 carries the inputs that produced the outputs,
    /// and every other bucket receives shifted inputs.
    /// </summary>
    const int BucketNum = 8, TrueBucket = 3;
    static readonly SampleFlag[] Forces = [SampleFlag.Fx, SampleFlag.Fy, SampleFlag.Fz];

    /// <summary>
    /// Angle buckets of <paramref name="stepNum"/> steps whose outputs come from
    /// <paramref name="coefficients"/> on the inputs of bucket 3; the other buckets hold inputs
    /// moved off by amounts that cancel over the buckets.
    /// </summary>
    static ConcurrentDictionary<int, List<List<TrainingSample>>> Buckets(double[] coefficients, int stepNum)
    {
        // A fixed seed keeps the generated inputs and offsets the same on every run; each
        // component lies in [-1, 1).
        var random = new Random(7);
        double[] Vector() => coefficients.Select(_ => random.NextDouble() * 2 - 1).ToArray();
        var buckets = new ConcurrentDictionary<int, List<List<TrainingSample>>>();
        for (int step = 0; step < stepNum; step++)
        {
            var lists = Enumerable.Range(0, BucketNum).Select(_ => new List<TrainingSample>()).ToList();
            foreach (var flag in Forces)
            {
                var input = Vector();
                double output = input.Zip(coefficients, (x, k) => x * k).Sum();
                // Bucket 3 gets a zero offset and every other bucket a fresh random one, while all
                // buckets share the same output.
                var offsets = Enumerable.Range(0, BucketNum).Select(j => j == TrueBucket ? new double[input.Length] : Vector()).ToList();
                for (int i = 0; i < input.Length; i++)
                {
                    // The sum over all eight buckets, where bucket 3 adds zero, is divided by
                    // seven and subtracted from the seven others, so their offsets sum to zero per
                    // component; for example, offsets summing to 0.7 give a mean of 0.1, and each
                    // drops by 0.1. The mean input over the eight buckets is then exactly the true
                    // input.
                    double mean = offsets.Sum(o => o[i]) / (BucketNum - 1);
                    for (int j = 0; j < BucketNum; j++)
                        if (j != TrueBucket)
                            offsets[j][i] -= mean;
                }
                for (int j = 0; j < BucketNum; j++)
                    lists[j].Add(new TrainingSample
                    {
                        Category = new SampleCategory(step, 0, flag),
                        InputArray = input.Zip(offsets[j], (x, o) => x + o).ToArray(),
                        Output = output,
                    });
            }
            // Each step index is its own bucket key, holding one list per angle bucket with one
            // sample per force flag.
            buckets[step] = lists;
        }
        return buckets;
    }

    [Fact]
    public void TrainingOnSamplesMadeFromKnownCoefficientsRecoversThem()
    {
        var template = new RakeFaceCuttingPara2d();
        // The signs alternate and the sizes grow, e.g. 100, -100, 300, -200 for the first four
        // elements, so a swapped or sign-flipped coefficient fails the check.
        var known = Enumerable.Range(0, template.ElementNum).Select(i => 100.0 * (i + 1) * (i % 2 == 0 ? 1 : -0.5)).ToArray();
        // Twice as many steps as unknowns, each with three flagged samples, gives the fit more
        // equations than coefficients.
        var buckets = Buckets(known, 2 * known.Length);

        // With an empty valid index set neither precise branch applies, so the call goes straight
        // to merged training with the same buckets as both base and precise samples.
        var trained = MillingTraining.TrainWithPreciseSamples(template, template, SampleFlag.Fx | SampleFlag.Fy | SampleFlag.Fz, 1,
            null, new HashSet<int>(), null, buckets, buckets, null, BucketNum, null, CancellationToken.None,
            out double correlation, out int sampleNum);

        Assert.NotNull(trained);
        for (int i = 0; i < known.Length; i++)
            Assert.Equal(known[i], trained.GetElementByIndex(i), 6);
        Assert.Equal(1, correlation, 9);
        // The expected count is one sample per force flag per step: 3 × 2 × ElementNum.
        Assert.Equal(3 * 2 * known.Length, sampleNum);
    }

    /// <summary>
    /// 24 angle divisions; group 7 is the only group whose inputs line up with the outputs.
    /// </summary>
    const int DivisionNum = 24, TrueShift = 7;

    /// <summary>
    /// Angle buckets of the steps in <paramref name="stepScales"/>: in group j, sample i takes the
    /// load at angle j + i and its output comes from <paramref name="known"/> at angle
    /// <see cref="TrueShift"/> + i, times the step's scale. Each step gets a context.
    /// </summary>
    static (ConcurrentDictionary<int, List<List<TrainingSample>>> Buckets, Dictionary<int, SampleContext> Contexts) PhaseBuckets(
        double[] known, params double[] stepScales)
    {
        var random = new Random(11);
        // The cutter is engaged over two thirds of the turn, with an uneven load along it.
        double Load(int angle) => angle < 16 ? 1 + Math.Sin(2 * Math.PI * angle / 16) + 0.05 * angle : 0;
        var inputs = new[] { SampleFlag.Fx, SampleFlag.Fy }.ToDictionary(f => f, f =>
        {
            // Each flag gets its own direction per coefficient, scaled by the load and by up to 30
            // percent random noise per angle, so the Fx and Fy inputs differ beyond the shared
            // load.
            var direction = known.Select(_ => random.NextDouble()).ToArray();
            return Enumerable.Range(0, DivisionNum)
                .Select(a => direction.Select(d => Load(a) * (d + 0.3 * random.NextDouble())).ToArray()).ToArray();
        });
        var buckets = new ConcurrentDictionary<int, List<List<TrainingSample>>>();
        var contexts = new Dictionary<int, SampleContext>();
        var tool = new MillingTool();
        for (int step = 0; step < stepScales.Length; step++)
        {
            // Sample i of group j reads the input at angle (j + i) mod 24, while its output uses
            // angle (7 + i) mod 24, so only group 7 pairs each input with its own output; e.g.
            // group 0, sample 20 reads angle 20, which has zero load, against an output from angle
            // 3.
            buckets[step] = Enumerable.Range(0, DivisionNum).Select(j => inputs.SelectMany(flag => Enumerable.Range(0, DivisionNum)
                .Select(i => new TrainingSample
                {
                    Category = new SampleCategory(step, i, flag.Key),
                    InputArray = flag.Value[(j + i) % DivisionNum],
                    Output = stepScales[step] * flag.Value[(TrueShift + i) % DivisionNum].Zip(known, (x, k) => x * k).Sum(),
                })).ToList()).ToList();
            // Each context uses the step index as its bucket index, one flute and a one-second
            // cycle period, and all contexts share one tool.
            contexts[step] = new SampleContext
            {
                SampleBucketIndex = step, TimeSpan = TimeSpan.FromSeconds(step), CyclePeriod = TimeSpan.FromSeconds(1),
                FluteNum = 1, MachiningTool = tool,
            };
        }
        return (buckets, contexts);
    }

    [Fact]
    public void PhaseGroupedTrainingFindsEachStepsBucketAndRecoversTheCoefficients()
    {
        var template = new RakeFaceCuttingPara2d();
        var known = Enumerable.Range(0, template.ElementNum).Select(i => 50.0 + 20 * i).ToArray();
        var (buckets, contexts) = PhaseBuckets(known, 1, 1, 1);

        // The contexts are passed in directly, so no steps are needed to build them and an empty
        // step list is given.
        var trained = MillingTraining.TrainBySampleContexts(template, SampleFlag.Fx | SampleFlag.Fy, 1, [], contexts,
            buckets, DivisionNum, null, CancellationToken.None, out double correlation, out int sampleNum, out string refusal);

        Assert.Null(refusal);
        Assert.NotNull(trained);
        for (int i = 0; i < known.Length; i++)
            Assert.Equal(known[i], trained.GetElementByIndex(i), 6);
        Assert.Equal(1, correlation, 9);
    }

    // Buckets 0 to 2 are the valid precise ones; their base samples are off (as from another
    // feed) and must stay out of the base fit that picks the shifts of buckets 3 to 9.
    [Fact]
    public void CorrectedTrainingFitsTheBaseOnTheBaseBucketsAlone()
    {
        var template = new RakeFaceCuttingPara2d();
        var known = Enumerable.Range(0, template.ElementNum).Select(i => 50.0 + 20 * i).ToArray();
        var (precise, contexts) = PhaseBuckets(known, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1);
        // Steps 0 to 2 of the base set have outputs scaled by -10, opposite in sign and ten times
        // larger, while steps 3 to 9 match the precise set.
        var (based, _) = PhaseBuckets(known, -10, -10, -10, 1, 1, 1, 1, 1, 1, 1);

        // Three of the ten precise buckets are valid, so the some-valid branch routes to
        // TrainByCorrectedSamples with contexts for buckets 0 to 2 only.
        var trained = MillingTraining.TrainWithPreciseSamples(template, template, SampleFlag.Fx | SampleFlag.Fy, 1, [],
            new HashSet<int> { 0, 1, 2 }, contexts.Where(c => c.Key < 3).ToDictionary(), based, precise, null, DivisionNum,
            null, CancellationToken.None, out double correlation, out _);

        Assert.NotNull(trained);
        for (int i = 0; i < known.Length; i++)
            Assert.Equal(known[i], trained.GetElementByIndex(i), 6);
        Assert.Equal(1, correlation, 9);
    }

    /// <summary>
    /// Builds a step marked as touched, with tool 1, 6000 rpm and 600 mm/min; the tests attach a
    /// MillingTool afterwards.
    /// </summary>
    static MachiningStep TouchedStep()
    {
        var brief = new SubstractionBrief { IsTouched = true };
        return new MachiningStep(null, 0, null, new MachineMotionStep { ToolId = 1, SpindleSpeed_rpm = 6000, Feedrate_mmdmin = 600 }, ref brief, null);
    }

    [Fact]
    public void SamplingIsRefusedWithoutALicence()
    {
        var step = TouchedStep();
        step.MachiningTool = new MillingTool();
        var shots = new ConcurrentDictionary<int, List<ITimeShot>>
        {
            [0] = [new ForceAccelShot { SampleFlag = SampleFlag.Fx }, new ForceAccelShot { Timecode = TimeSpan.FromMilliseconds(5), SampleFlag = SampleFlag.Fx }],
        };
        var para = new RakeFaceCuttingPara2d();

        // The refusal surfaces as an AggregateException whose inner exception is an
        // UnauthorizedAccessException.
        var refusal = Assert.Throws<AggregateException>(() => MillingTraining.CutterFilter(shots, [step], (_, _) => new() { [0] = new LayerMillingEngagement() },
            para, para.GenUnitParas(), SampleFlag.Fx, SampleFlag.Fx, false, new(), new BucketizeErrorModulateData(), true, 36, null, CancellationToken.None));
        Assert.IsType<UnauthorizedAccessException>(refusal.InnerException);
    }

    [Fact]
    public void TrainingWarnsOfTheStepItSkipsForWantOfEngagement()
    {
        var step = TouchedStep();
        step.MachiningTool = new MillingTool();
        var shots = new ConcurrentDictionary<int, List<ITimeShot>> { [0] = [new ForceAccelShot { SampleFlag = SampleFlag.Fx }] };
        var para = new RakeFaceCuttingPara2d();
        var messages = new Hi.Common.Messages.MessageCollector();

        // The engagement lookup returns an empty dictionary, so step 0 has no engagement; the call
        // still returns true, and exactly one warning is collected.
        Assert.True(MillingTraining.CutterFilter(shots, [step], (_, _) => new(), para, para.GenUnitParas(), SampleFlag.Fx, SampleFlag.Fx,
            false, new(), new BucketizeErrorModulateData(), true, 36, messages, CancellationToken.None));
        Assert.Single(messages.Messages, m => m.GetSeverity() == Hi.Common.Messages.MessageSeverity.Warning);
    }

    // The stand's own keys are hidden strings (blank here), so a formatted stand is refused with a
    // blank refusal; the selector keys of a record are still compared.
    [Fact]
    public void HolderStandIsRefusedOnItsHiddenKeysAndComparesItsSelectorKeys()
    {
        string[] keys = ["A", "B"];
        double[] values = [0.1, 0.2];
        var up = new vec3d_t(0, 0, 1);
        // The text is formatted from holder H1, YRipple, the up axis, 12.5 and the two selector
        // keys with their values.
        var stand = MillingTraining.FormatSampleFeatureText("H1", SampleFlag.YRipple, up, 12.5, keys, values);

        Assert.Equal("", MillingTraining.CheckEstimateConsistency(stand, "H1", SampleFlag.YRipple, up, 12.5, keys, values));
        // The selector record passes while its values match and is refused once B changes from 0.2
        // to 0.3.
        Assert.Null(MillingTraining.CheckEstimateConsistency("A=0.1|B=0.2", "H1", SampleFlag.YRipple, up, 12.5, keys, values));
        Assert.NotNull(MillingTraining.CheckEstimateConsistency("A=0.1|B=0.2", "H1", SampleFlag.YRipple, up, 12.5, keys, [0.1, 0.3]));
    }
}
