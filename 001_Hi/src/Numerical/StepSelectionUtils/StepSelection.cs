namespace Hi.Numerical.StepSelectionUtils;

/// <summary>Which step a selection edge anchors to.</summary>
public enum AnchorMode
{
    /// <summary>The step closest to the selected point.</summary>
    Closest,
    /// <summary>The first step at or after the selected point.</summary>
    Ceil,
}

/// <summary>A shift applied to a selection edge.</summary>
public interface IStepShift
{
}

/// <summary>Shifts a selection edge by <paramref name="Seconds"/> of machining time.</summary>
public sealed record TimeShift(double Seconds) : IStepShift;

/// <summary>Shifts a selection edge by <paramref name="Distance_mm"/> of tool path.</summary>
public sealed record DistanceShift(double Distance_mm) : IStepShift;
