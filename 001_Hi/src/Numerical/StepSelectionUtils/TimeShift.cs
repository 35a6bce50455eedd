namespace Hi.Numerical.StepSelectionUtils;

/// <summary>Moves a selection bound by machining time; negative moves back.</summary>
public class TimeShift(double shift_s) : IStepShift
{
    public double Shift_s { get; set; } = shift_s;
}
