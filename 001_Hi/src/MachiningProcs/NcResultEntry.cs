using System.Runtime.CompilerServices;

namespace Hi.MachiningProcs;

/// <summary>
/// One NC result directory as listed under a root.
/// </summary>
public sealed record NcResultEntry(
    string Directory,
    string NcName,
    DateTime? CreatedUtc,
    bool IsFinalized,
    bool? PlayCompleted,
    int? StepCount,
    int? PositionCount,
    int? PieceCount,
    DateTime? ActualTimesAmendedUtc,
    DateTime? BriefsAmendedUtc,
    bool HasWct,
    bool HasLuggage,
    bool IsNotResultFile,
    string? Error)
{
    /// <summary>The record-store database path.</summary>
    public string DatabasePath => Path.Combine(Directory, NcResultFolderLayout.StorageFileName);

    /// <summary>True when no error was recorded for the entry.</summary>
    public bool Opened => Error is null;

    /// <summary>True when the database was written by a newer recorder.</summary>
    public bool IsNewerSchema { get; init; }
}
