using Hi.MillingForces.Fittings;
using Hi.MillingForces.Training;
using Xunit;

namespace Hi.Tests.MillingForces;

public class SetupAngleEstimationTests
{
    const int ElementNum = 360;

    static double Model(double element)
    {
        double a = 2 * Math.PI * element / ElementNum;
        return Math.Cos(a) + 0.6 * Math.Sin(2 * a) + 0.3 * Math.Cos(3 * a);
    }

    /// <summary>A step whose measured MX is the model turned by <paramref name="angle_deg"/>, scaled by 1.7.</summary>
    static SetupAngleStepSamples Step(int stepIndex, double angle_deg, int shotNum = 60, double start = 0)
    {
        var position = Enumerable.Range(0, shotNum).Select(k => start + 5.3 * k).ToArray();
        return new SetupAngleStepSamples
        {
            StepIndex = stepIndex,
            ModelMx = Enumerable.Range(0, ElementNum).Select(e => Model(e)).ToArray(),
            Position = position,
            Mx = position.Select(p => 1.7 * Model(p + angle_deg * ElementNum / 360)).ToArray(),
            WindowLength = ElementNum,
        };
    }

    static SetupAngleEstimate Estimate(params SetupAngleStepSamples[] steps)
        => SetupAngleEstimation.Estimate(steps, SampleFlag.End, 2, 360, 0, null, CancellationToken.None, 0);

    [Fact]
    public void EstimateFindsTheAngleTheSamplesWereMadeWith()
    {
        var estimate = Estimate(Step(3, 23.4), Step(4, 23.4, start: 17), Step(5, 23.4, start: 101));

        Assert.True(estimate.Succeeded, estimate.Note);
        Assert.Equal(23.4, estimate.Angle_deg, 0.3);
        Assert.Equal(1.7, estimate.ScaleRatio, 0.05);
        Assert.Equal(3, estimate.UsedStepNum);
        Assert.True(estimate.Scatter_deg < 1);
        Assert.Null(SetupAngleEstimation.GetApplyRefusal(estimate, SetupAngleEstimation.MaxScatterToApply_deg));
    }

    [Fact]
    public void ReportRoundTripsItsJson()
    {
        var estimate = Estimate(Step(3, -40), Step(4, -40, start: 9));
        var report = SetupAngleReport.From(estimate, "para.xml", SampleFlag.None, 0.1);
        string json = SetupAngleReport.ToJson([report]);

        var back = Assert.Single(SetupAngleReport.FromJson(json));

        Assert.Equal(json, SetupAngleReport.ToJson([back]));
        Assert.Equal(estimate.Angle_deg, back.Angle_deg);
        Assert.Equal(estimate.Curve.Count, back.Curve.Count);
        Assert.Equal(2, back.Steps.Count);
        Assert.True(double.IsNaN(back.FourierFitCost));
        Assert.Equal(estimate.SelectedChannels.ToString(), back.SampleFlags);
    }

    [Fact]
    public void TooFewSamplesAreRefused()
    {
        var estimate = Estimate(Step(3, 10, shotNum: 10));

        Assert.False(estimate.Succeeded);
        Assert.Contains("Too few samples", estimate.Note);
        Assert.NotNull(SetupAngleEstimation.GetApplyRefusal(estimate, SetupAngleEstimation.MaxScatterToApply_deg));
    }

    [Fact]
    public void ApplyRefusesAScatteredEstimate()
    {
        var estimate = Estimate(Step(3, 10), Step(4, 70, start: 17), Step(5, 130, start: 101));

        Assert.True(estimate.Succeeded, estimate.Note);
        Assert.True(estimate.Scatter_deg > SetupAngleEstimation.MaxScatterToApply_deg);
        Assert.Contains("scatter", SetupAngleEstimation.GetApplyRefusal(estimate, SetupAngleEstimation.MaxScatterToApply_deg));
    }
}
