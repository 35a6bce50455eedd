namespace Hi.Numerical.StepSelectionUtils;

/// <summary>Moves a selection bound by tool path length; negative moves back.</summary>
public class DistanceShift(double shift_mm) : IStepShift
{
    public double Shift_mm { get; set; } = shift_mm;
}
