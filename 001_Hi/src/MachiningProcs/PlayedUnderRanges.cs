namespace Hi.MachiningProcs;

/// <summary>The step ranges (first and last, inclusive) played under the facts reported.</summary>
public sealed record PlayedUnderRanges(IReadOnlyList<(int First, int Last)> Ranges);
