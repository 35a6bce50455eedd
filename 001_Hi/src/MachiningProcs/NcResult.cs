using System.Diagnostics.CodeAnalysis;
using Hi.Cbtr;
using Hi.MachiningSteps;
using Hi.Milling.Engagements;
using Hi.MillingForces;
using Hi.SqliteUtils;

namespace Hi.MachiningProcs;

/// <summary>
/// Read-only snapshot of the recorded counts of a result recorder.
/// </summary>
public readonly record struct NcResultRecorderCounts(
    long Positions,
    long Steps,
    long Briefs,
    long Pieces,
    long NullPieceEvents,
    long Refused,
    long Dropped,
    long LiveSerialized,
    long RecordFaults);

/// <summary>
/// Row of an NC-result folder listing.
/// A row is in any of the states opened / not readable / not an NC-result file / newer schema.
/// </summary>
public sealed record class NcResultRow(
    string Directory,
    string NcName,
    DateTime? CreatedUtc,
    bool IsFinalized,
    bool? PlayCompleted,
    int? StepCount,
    bool HasWct,
    bool HasLuggage,
    bool IsUnderReview,
    string? Error)
{
    /// <summary><see cref="Error"/> value marking a non existent result file — a folder not a result at all.</summary>
    public const string ErrorNotResultFile = "notResultFile";

    /// <summary><see cref="Error"/> value of an existing but unreadable file.</summary>
    public const string ErrorUnreadable = "unreadable";

    /// <summary><see cref="Error"/> value of a file written by a later version of the schema.</summary>
    public const string ErrorNewerSchema = "newerSchema";

    /// <summary>Creates a row out of an <see cref="NcResultEntry"/>, expressing its folder relative to the base directory.</summary>
    public static NcResultRow Of(NcResultEntry entry, string baseDirectory, string? reviewingDirectory)
    {
        if (entry == null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        // Precedence matters: an opened entry has no error, and the newer-schema check runs before
        // the not-result-file check. A file that is both newer and unreadable is reported as newer
        // schema.
        var error = entry.Opened
            ? null
            : entry.IsNewerSchema
                ? ErrorNewerSchema
                : entry.IsNotResultFile
                    ? ErrorNotResultFile
                    : ErrorUnreadable;
        return new NcResultRow(
            Directory: NcResultFolders.ToProjectRelative(entry.Directory, baseDirectory),
            NcName: entry.NcName,
            CreatedUtc: entry.CreatedUtc,
            IsFinalized: entry.IsFinalized,
            PlayCompleted: entry.PlayCompleted,
            StepCount: entry.StepCount,
            HasWct: entry.HasWct,
            HasLuggage: entry.HasLuggage,
            IsUnderReview: NcResultFolders.IsSameFolder(entry.Directory, reviewingDirectory),
            Error: error);
    }
}

/// <summary>
/// A review opened at a result folder.
/// It owns the <see cref="SqliteNcResultReader"/> and the optional luggage reader, both closed by <see cref="Dispose"/>.
/// </summary>
public sealed class NcResultReview : IDisposable
{
    readonly SqliteNcResultReader _reader;
    volatile SqliteNcLuggageReader? _luggageReader;
    readonly string _directory;
    readonly DateTime _openedUtc;

    /// <summary>
    /// One path can map to several file indices when the same source file was recorded more than
    /// once. Lookup is ordinal, so paths that differ only in case are different keys.
    /// </summary>
    readonly Dictionary<string, List<int>> _fileIndicesByPath = new(StringComparer.Ordinal);

    /// <summary>For each piece, the step range [first, last] that its passes produced.
    /// A later insertion of a piece id merges into the range instead of replacing it.
    /// Filled and read concurrently, so a concurrent dictionary.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<int, (int First, int Last)> _pieceStepRangeById = new();

    internal NcResultReview(string directory, SqliteNcResultReader reader)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        // Stamped once at construction, in UTC, so it is independent of the machine's time zone.
        _openedUtc = DateTime.UtcNow;
        // Preserves the order of NcFiles within each path's index list.
        foreach (var file in reader.NcFiles)
        {
            if (!_fileIndicesByPath.TryGetValue(file.FilePath, out var indices))
            {
                _fileIndicesByPath[file.FilePath] = indices = new List<int>();
            }

            indices.Add(file.FileIndex);
        }
    }

    public string Directory => _directory;

    public string DatabasePath => _reader.DatabasePath;

    public NcResultMeta Meta => _reader.Meta;

    public DateTime OpenedUtc => _openedUtc;

    /// <summary>
    /// Stays -1 until the opener sets it, meaning no step is known.
    /// </summary>
    public int FirstStepIndex { get; internal set; } = -1;

    /// <summary>
    /// Stays -1 until set, like FirstStepIndex.
    /// </summary>
    public int LastStepIndex { get; internal set; } = -1;

    public int PositionCount { get; internal set; }

    public int StepCount { get; internal set; }

    public int BriefCount { get; internal set; }

    /// <summary>The piece count from the meta data, or else the number of pieces with a known step range.</summary>
    public int PieceCount => Meta.PieceCount ?? _pieceStepRangeById.Count;

    public int StripOffset { get; internal set; }

    public NcResultWctState WctState { get; internal set; }

    public string? WctPath { get; internal set; }

    public CubeTreeRebindStats? NodeRebind { get; internal set; }

    public int NodeRebindPositions { get; internal set; }

    public int NodeRebindOrphanKeys { get; internal set; }

    /// <summary>
    /// Coloured only when the rebind statistics exist and at least one node was rebound.
    /// </summary>
    public bool WctColoured => NodeRebind is { } stats && stats.Rebound > 0L;

    public TimeSpan OpenDuration { get; internal set; }

    public NcResultLuggageState LuggageState { get; internal set; }

    public string? LuggagePath { get; internal set; }

    public NcLuggageMeta? LuggageMeta => _luggageReader?.Meta;

    public bool HasLuggage => LuggageState == NcResultLuggageState.Loaded;

    public IReadOnlyList<NcResultSourceFile> NcFiles => _reader.NcFiles;

    internal SqliteNcResultReader Reader => _reader;

    internal SqliteNcLuggageReader? LuggageReader
    {
        get => _luggageReader;
        set => _luggageReader = value;
    }

    public IReadOnlyList<int> FindFileIndices(string filePath)
    {
        if (filePath == null)
        {
            throw new ArgumentNullException(nameof(filePath));
        }

        // An unknown path gives an empty list rather than null.
        if (!_fileIndicesByPath.TryGetValue(filePath, out var indices))
        {
            return Array.Empty<int>();
        }

        return indices;
    }

    public List<int> FindPieceIds(string filePath, int lineIndex) => _reader.FindPieceIds(filePath, lineIndex);

    public List<int> FindPieceIds(int fileIndex, int lineIndex) => _reader.FindPieceIds(fileIndex, lineIndex);

    public List<NcResultPieceAddress> FindPieceAddresses(int fileIndex, int lineBegin, int lineEnd)
        => _reader.FindPieceAddresses(fileIndex, lineBegin, lineEnd);

    public bool TryGetSyntaxPiece(int pieceId, out SyntaxPieceRecord piece)
        => _reader.TryGetSyntaxPiece(pieceId, out piece);

    public bool TryGetStepRow(int stepIndex, out NcResultStepRow row)
        => _reader.TryGetStepRow(stepIndex, out row);

    public bool TryGetStepBlockText(int stepIndex, out string blockText)
        => _reader.TryGetStepBlockText(stepIndex, out blockText);

    public bool TryGetStepBrief(int stepIndex, out StepBrief brief)
        => _reader.TryGetStepBrief(stepIndex, out brief);

    public List<StepBrief> FindStepBriefs(int beginIndex, int endIndex)
        => _reader.FindStepBriefs(beginIndex, endIndex);

    public bool TryGetMillingForceLuggage(int stepIndex, [MaybeNullWhen(false)] out MillingForceLuggage luggage)
    {
        // Copy the volatile field once so the null check and the call use the same reader, even if
        // another thread swaps the luggage reader in between.
        var luggageReader = _luggageReader;
        if (luggageReader == null)
        {
            // The out value is null only on a false return, as MaybeNullWhen(false) declares.
            luggage = null!;
            return false;
        }

        return luggageReader.TryGetMillingForceLuggage(stepIndex, out luggage);
    }

    public bool TryGetLayerMillingEngagement(int stepIndex, [MaybeNullWhen(false)] out LayerMillingEngagement engagement)
    {
        // Read the volatile field once, so the reader that passed the null check is the one that
        // gets called.
        var luggageReader = _luggageReader;
        if (luggageReader == null)
        {
            engagement = null!;
            return false;
        }

        return luggageReader.TryGetLayerMillingEngagement(stepIndex, out engagement);
    }

    /// <summary>
    /// Never returns null. With no luggage loaded, callers get an empty dictionary.
    /// </summary>
    public Dictionary<int, MillingForceLuggage> FindMillingForceLuggages(int beginIndex, int endIndex)
        => _luggageReader?.FindMillingForceLuggages(beginIndex, endIndex) ?? new Dictionary<int, MillingForceLuggage>();

    public bool TryGetStepRangeOfPiece(int pieceId, out int first, out int last)
    {
        if (_pieceStepRangeById.TryGetValue(pieceId, out var range))
        {
            first = range.First;
            last = range.Last;
            return true;
        }

        // Both outputs are -1 on a miss, matching the unset value of the step index properties.
        first = last = -1;
        return false;
    }

    /// <summary>The ids of the pieces with a known step range, in ascending order.</summary>
    public IEnumerable<int> PieceIdsWithSteps => _pieceStepRangeById.Keys.OrderBy(id => id);

    /// <summary>Widens the step range of a piece to cover the given step (safe for concurrent callers).</summary>
    internal void AddPieceStep(int pieceId, int stepIndex)
    {
        // A negative piece id marks a step with no piece, so it never gets a range.
        if (pieceId < 0)
        {
            return;
        }

        // Merges by minimum and maximum, so insertion order and repeated calls give the same
        // range; a retried update delegate gives the same result too. Example: range (5, 9) plus
        // step 3 gives (3, 9), and step 7 leaves it unchanged.
        _pieceStepRangeById.AddOrUpdate(
            pieceId,
            (stepIndex, stepIndex),
            (_, range) => (Math.Min(range.First, stepIndex), Math.Max(range.Last, stepIndex)));
    }

    public void Dispose()
    {
        // The main reader is always present; the luggage reader exists only when luggage was
        // loaded, hence the null-conditional call.
        Reader.Dispose();
        LuggageReader?.Dispose();
    }
}
