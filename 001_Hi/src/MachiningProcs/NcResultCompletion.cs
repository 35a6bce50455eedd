using System.Runtime.CompilerServices;
using Hi.SqliteUtils;
using Microsoft.Data.Sqlite;

namespace Hi.MachiningProcs;

/// <summary>
/// Outcome of recording an NC play into a result directory.
/// </summary>
public sealed record NcResultCompletion(
    NcResultCompletionOutcome Outcome,
    string ResultDirectory,
    string DatabasePath,
    bool PlayCompleted,
    NcResultRecorderCounts Counts,
    int FirstStepIndex,
    int LastStepIndex)
{
    /// <summary>
    /// These explicit properties take the positional values and replace the generated ones, so
    /// deconstruction and with-expressions use them.
    /// </summary>
    public NcResultCompletionOutcome Outcome { get; init; } =
        Outcome;

    public string ResultDirectory { get; init; } =
        ResultDirectory;

    public string DatabasePath { get; init; } =
        DatabasePath;

    public bool PlayCompleted { get; init; } =
        PlayCompleted;

    public NcResultRecorderCounts Counts { get; init; } =
        Counts;

    public int FirstStepIndex { get; init; } =
        FirstStepIndex;

    public int LastStepIndex { get; init; } =
        LastStepIndex;

    /// <summary>
    /// Only Success and WctAbsent count as finalized. Because it is computed from
    /// Outcome, it follows any change made with a with-expression.
    /// </summary>
    public bool IsFinalized
    {
        get
        {
            return Outcome is NcResultCompletionOutcome.Success or NcResultCompletionOutcome.WctAbsent;
        }
    }

    /// <summary>Luggage archival result.</summary>
    public NcLuggageArchiveOutcome Luggage { get; init; }

    /// <summary>Luggage rows present.</summary>
    public long LuggageRows { get; init; }
}
