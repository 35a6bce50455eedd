namespace Hi.MachiningProcs;

/// <summary>Step-property keys that the built-in step colour trees read.</summary>
public static class StepPropertyKeys
{
    /// <summary>
    /// Each value is its member's name through nameof. Renaming a constant changes the key the
    /// colour trees read.
    /// </summary>
    public const string Geom = nameof(Geom);
    public const string Rapid = nameof(Rapid);
    public const string RapidCut = nameof(RapidCut);
    public const string Collide = nameof(Collide);
    public const string StressRat = nameof(StressRat);
    public const string BreakageProbRat = nameof(BreakageProbRat);
    public const string ThrmlRat = nameof(ThrmlRat);
    public const string SpdlRat = nameof(SpdlRat);
    public const string SpdlTrqRat = nameof(SpdlTrqRat);
    public const string SpdlPwrRat = nameof(SpdlPwrRat);
    public const string SpdlSustainRat = nameof(SpdlSustainRat);
    public const string SpdlTrqBrief = nameof(SpdlTrqBrief);
    public const string SpdlPwrBrief = nameof(SpdlPwrBrief);
    public const string SpdlOvhRat = nameof(SpdlOvhRat);
}
