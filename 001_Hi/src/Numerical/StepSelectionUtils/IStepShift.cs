namespace Hi.Numerical.StepSelectionUtils;

/// <summary>A move of a selection bound away from its anchored step, by time or by path length.</summary>
public interface IStepShift
{
}
