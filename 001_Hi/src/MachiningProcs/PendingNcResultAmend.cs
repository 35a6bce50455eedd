namespace Hi.MachiningProcs;

/// <summary>
/// Amends still due on one finished NC result: the actual times of its step span, step-brief
/// ranges and luggage ranges (half-open), and the last amend error.
/// </summary>
internal sealed class PendingNcResultAmend
{
    /// <summary>Path of the result database.</summary>
    public string DatabasePath;
    /// <summary>First step index of the result.</summary>
    public int FirstStepIndex;
    /// <summary>Last step index of the result.</summary>
    public int LastStepIndex;
    /// <summary>True while the actual times are still to be amended.</summary>
    public bool ActualTimesDue;
    /// <summary>Step-brief ranges to amend.</summary>
    public List<(int, int)> StepBriefRanges = new();
    /// <summary>Luggage ranges to amend.</summary>
    public List<(int, int)> LuggageRanges = new();
    /// <summary>Text of the last failed amend; null after a good pass.</summary>
    public string LastError;
}
