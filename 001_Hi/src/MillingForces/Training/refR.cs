namespace Hi.MillingForces.Training;

/// <summary>
/// Texts of the holder-zero check and the sampling reports: the keys of the estimate stand record,
/// the machine-code keys it compares, and the refusal and report texts.
/// </summary>
internal static class refR
{
    public static string get_s0() => "The stand record is malformed.";
    /// <summary>Stand key of the holder field (the smart holder id).</summary>
    public static string get_s1() => "Field";
    /// <summary>The field of a tool without a smart holder id.</summary>
    public static string get_s2() => "";
    /// <summary>Stand key of the transverse channel.</summary>
    public static string get_s4() => "Group";
    public static string get_s10() => "The stand was taken on holder '";
    public static string get_s11() => "', not on '";
    public static string get_s12() => "'.";
    public static string get_s13() => "The stand was taken on channel ";
    public static string get_s14() => ", not on ";
    /// <summary>Stand key of the accelerometer direction.</summary>
    public static string get_s16() => "Direction";
    /// <summary>Stand key of the hand-zero azimuth, degrees.</summary>
    public static string get_s17() => "HandZero_deg";
    public static string get_s18() => "The stand was taken with another accelerometer direction.";
    public static string get_s19() => "A sampled step runs at a spindle force/speed ratio other than 1.";
    public static string get_s21() => "The sampled steps do not share one accelerometer direction.";
    public static string get_s22() => "The sampled steps do not share one rotary axis position.";
    public static string get_s24() => "Holder ";
    public static string get_s25() => " is used by this tool only; its zero azimuth cannot be told apart from the setup angle.";
    public static string get_s27() => " is used by this tool only; other holders: ";
    public static string get_s28() => ", ";
    public static string get_s29() => " (tools).";
    public static string get_s42() => " (tools on the same channel).";
    public static string get_s30() => "Future engagement";
    public static string get_s31() => "No engagement";
    public static FormattableString get_s32(int stepIndex) => $"Step {stepIndex} has no layer engagement; it is skipped.";
    public static string get_s33() => "Engagement declined";
    public static FormattableString get_s34(int stepIndex) => $"The engagement provider gave nothing for step {stepIndex}; it is skipped.";
    public static string get_s35() => "Sampling halted";
    public static FormattableString get_s36(double ratio) => $"The sampled ratio {ratio} reached 1; the pass is halted.";
    public static string get_s37() => "Sampling stopped";
    public static FormattableString get_s38(double ratio) => $"The sampled ratio {ratio} reached 1; the pass is stopped.";
    /// <summary>Machine-code keys of the rotary axes, values in radians.</summary>
    public static string get_s39() => "A";
    public static string get_s40() => "B";
    public static string get_s41() => "C";
    /// <summary>Machine-code keys of the spindle position in the machine X and Y.</summary>
    public static string get__keyMachineAzimuth() => "X";
    public static string get__keyMachineAzimuthCorrection() => "Y";
    public static string get_s43() => "Take is not a policy for a measured ratio.";
    public static string get_s44() => "No touched step";
    public static FormattableString get_s45(int stepNum) => $"None of the {stepNum} steps touches the workpiece; nothing was taken.";
    public static string get_s46() => "No touched step";
    public static FormattableString get_s47(int stepNum) => $"None of the {stepNum} steps touches the workpiece; the pass is halted.";
    public static string get_s48() => "No touched step";
    public static string get_s49() => "No training sample";
    public static FormattableString get_s50(int touchedNum) => $"{touchedNum} steps touch the workpiece but none gave a training sample.";
    public static string get_s51() => "No training sample";
    public static FormattableString get_s52(int touchedNum) => $"{touchedNum} steps touch the workpiece but none gave a training sample; the pass is halted.";
    public static string get_s53() => "No training sample";
}
