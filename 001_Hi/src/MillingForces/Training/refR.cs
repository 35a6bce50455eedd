using System.Runtime.CompilerServices;

namespace Hi.MillingForces.Training;

/// <summary>
/// Hidden strings of the holder-zero check and the sampling reports (the keys of the estimate stand
/// record, the machine-code keys it compares, the refusal and report texts), held like ala.atx's:
/// the repository holds none of them, so each member hands out a blank string, and a formatted one
/// a blank format with its arguments.
/// </summary>
internal static class refR
{
    public static string get_s0() => "";
    /// <summary>Stand key of the holder field (the smart holder id).</summary>
    public static string get_s1() => "";
    /// <summary>The field of a tool without a smart holder id.</summary>
    public static string get_s2() => "";
    /// <summary>Stand key of the transverse channel.</summary>
    public static string get_s4() => "";
    public static string get_s10() => "";
    public static string get_s11() => "";
    public static string get_s12() => "";
    public static string get_s13() => "";
    public static string get_s14() => "";
    /// <summary>Stand key of the accelerometer direction.</summary>
    public static string get_s16() => "";
    /// <summary>Stand key of the hand-zero azimuth, degrees.</summary>
    public static string get_s17() => "";
    public static string get_s18() => "";
    public static string get_s19() => "";
    public static string get_s21() => "";
    public static string get_s22() => "";
    public static string get_s24() => "";
    public static string get_s25() => "";
    public static string get_s27() => "";
    public static string get_s28() => "";
    public static string get_s29() => "";
    public static string get_s42() => "";
    public static string get_s30() => "";
    public static string get_s31() => "";
    public static FormattableString get_s32(int stepIndex) => FormattableStringFactory.Create("", stepIndex);
    public static string get_s33() => "";
    public static FormattableString get_s34(int stepIndex) => FormattableStringFactory.Create("", stepIndex);
    public static string get_s35() => "";
    public static FormattableString get_s36(double ratio) => FormattableStringFactory.Create("", ratio);
    public static string get_s37() => "";
    public static FormattableString get_s38(double ratio) => FormattableStringFactory.Create("", ratio);
    /// <summary>Machine-code keys the stand compares, values in radians.</summary>
    public static string get_s39() => "";
    public static string get_s40() => "";
    public static string get_s41() => "";
    /// <summary>Machine-code keys of the machine azimuth and its correction.</summary>
    public static string get__keyMachineAzimuth() => "";
    public static string get__keyMachineAzimuthCorrection() => "";
    public static string get_s43() => "";
    public static string get_s44() => "";
    public static FormattableString get_s45(int stepNum) => FormattableStringFactory.Create("", stepNum);
    public static string get_s46() => "";
    public static FormattableString get_s47(int stepNum) => FormattableStringFactory.Create("", stepNum);
    public static string get_s48() => "";
    public static string get_s49() => "";
    public static FormattableString get_s50(int touchedNum) => FormattableStringFactory.Create("", touchedNum);
    public static string get_s51() => "";
    public static FormattableString get_s52(int touchedNum) => FormattableStringFactory.Create("", touchedNum);
    public static string get_s53() => "";
}
