namespace Hi.MachiningProcs;

/// <summary>
/// Amends still due on one finished NC result: the actual times of its step span, step-brief
/// ranges and luggage ranges (half-open), and the last amend error.
/// </summary>
internal sealed class anl
{
    /// <summary>Path of the result database.</summary>
    public string aHx;
    /// <summary>First step index of the result.</summary>
    public int aHY;
    /// <summary>Last step index of the result.</summary>
    public int aHy;
    /// <summary>True while the actual times are still to be amended.</summary>
    public bool aHZ;
    /// <summary>Step-brief ranges to amend.</summary>
    public List<(int, int)> aHz = new();
    /// <summary>Luggage ranges to amend.</summary>
    public List<(int, int)> ahA = new();
    /// <summary>Text of the last failed amend; null after a good pass.</summary>
    public string aha;
}
