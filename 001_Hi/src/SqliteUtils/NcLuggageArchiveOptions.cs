using System.IO;

namespace Hi.SqliteUtils;

/// <summary>How <see cref="SqliteNcLuggageStorage.Archive"/> chunks its copy and decides whether the volume has room.</summary>
public sealed record NcLuggageArchiveOptions
{
    public static NcLuggageArchiveOptions Default { get; } = new();

    /// <summary>Steps copied per chunk.</summary>
    public int ChunkSteps { get; init; } = SqliteNcLuggageStorage.DefaultChunkSteps;
    /// <summary>Rows sampled for the page-size choice.</summary>
    public int SampleRows { get; init; } = SqliteNcLuggageStorage.DefaultSampleRows;
    /// <summary>Written steps between progress reports.</summary>
    public long ProgressEverySteps { get; init; } = SqliteNcLuggageStorage.DefaultProgressEverySteps;
    /// <summary>Bytes that must stay free beside the sidecar.</summary>
    public long ReserveBytes { get; init; }
    /// <summary>Factor on the projected payload that the volume must hold.</summary>
    public double Headroom { get; init; } = 1.5;
    /// <summary>Free bytes of the volume holding a directory; null when unknown. Null here means <see cref="DriveFreeSpace"/>.</summary>
    public Func<string, long?>? FreeSpaceOf { get; init; }

    /// <summary>Free bytes reported by the drive of <paramref name="directory"/>; null when it cannot tell.</summary>
    public static long? DriveFreeSpace(string directory)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(directory));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>What became of a luggage archive.</summary>
public enum NcLuggageArchiveOutcome
{
    None,
    Archived,
    Skipped,
    Failed,
}

/// <summary>Outcome and tallies of <see cref="SqliteNcLuggageStorage.Archive"/>.</summary>
public sealed record NcLuggageArchiveResult(
    NcLuggageArchiveOutcome Outcome,
    long Rows,
    long ForceRows,
    long HeaderOnlyForceRows,
    long EngagementRows,
    long ProjectedBytes,
    long FileBytes,
    int PageSize,
    TimeSpan Elapsed,
    long? FreeBytes,
    long SourceBytes,
    long BoundBytes,
    long ReservedBytes)
{
    /// <summary>Free bytes the archive needs: the reserve plus the bound of the projected payload.</summary>
    public long NeededBytes => ReservedBytes + BoundBytes;
}
