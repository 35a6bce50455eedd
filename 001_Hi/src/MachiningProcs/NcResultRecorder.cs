using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.SqliteUtils;

namespace Hi.MachiningProcs;

// An IMachiningResultSink that records one NC run into result.db. AddClStripPos / AddMachiningStep /
// AddStepBrief / AddSyntaxPiece never touch the disk: each record becomes a message and is queued; a
// dedicated background thread dequeues the messages and writes the database asynchronously.
//
// Output is a result FOLDER, minted at the first record from the directory template tokens. Inside it:
//   • result.db — ClStripPos, MachiningStep, StepBrief and SyntaxPiece rows, plus NODE attachments at close-out.
//   • finish.wct — the close-out WCT file written by the caller's callback; its hash is committed into result.db.
//   • luggage.db — an optional archive produced once at the end of a run.

/// <summary>Sink + queue + background writer for one NC run's result.db. Create one, hand it to the engine
/// for the whole run, then either <see cref="Complete(bool, Action{string}?)"/> it (the run ended) or
/// <see cref="Abort"/> it (the run failed / was interrupted).</summary>
public sealed class NcResultRecorder : IMachiningResultSink, IDisposable
{
    /// <summary>Default bound on the queue between the engine callbacks and the background writer (128 Ki
    /// records).</summary>
    public const int DefaultQueueCapacity = 1 << 17;

    /// <summary>The result database file name inside the result folder.</summary>
    public const string DatabaseFileName = "result.db";

    /// <summary>The close-out WCT file inside the result folder.</summary>
    public const string WctFileName = "finish.wct";

    /// <summary>The luggage archive inside the result folder, written once at the end of a run before
    /// result.db closes. A skipped or failed archive is reported and leaves the run's outcome unaffected.</summary>
    public const string LuggageFileName = "luggage.db";

    public static readonly TimeSpan DefaultCompleteDrainTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultAbortDrainTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The [NcName] template token — the executed NC file name, or the fallback name when none is known.</summary>
    public const string NcNameToken = "[NcName]";

    /// <summary>The [timestamp] template token — "yyyyMMddHHmmss", resolved when the folder is minted.</summary>
    public const string TimestampToken = "[timestamp]";

    /// <summary>The default result-folder template.</summary>
    public const string DefaultRelDirectoryTemplate = "Output/results/" + NcNameToken + "-" + TimestampToken;

    private const int NotStartedStateCode = 0;
    private const int MaxFolderAttempts = 1000;

    private readonly string _baseDirectory;       // the anchor for the result folder (fallback cwd)
    private readonly string _relDirTemplate;      // the result-folder template
    private readonly string _fallbackNcName;      // [NcName] source when no executed piece named a file
    private readonly bool _explicitBase;          // a base directory was passed by the caller → honour it
    private readonly IProgress<IMessage>? _progress;
    private readonly BlockingCollection<MachiningMessage> _queue;
    private readonly Thread _consumer;
    private int _nextStepIndex;
    private int _stateCode;
    private string? _ncName;
    private string? _resultDirectory;          // the minted result folder — readable across threads
    private long _enqueued;                    // records successfully queued
    private SqliteNcResultWriter? _writer;
    private Exception? _failure;               // set by the background consumer when the database write fails
    private NcResultCompletion? _completion;   // the decision made by Complete/Abort
    private long _posCount, _stepCount, _briefCount, _pieceCount, _nullPieceEvents, _stepBindFailures,
        _backpressureEvents, _jsonSkippedPieces, _nodeAttachmentFailures;
    private int _stepRecorded, _playCutShort;
    private int _writeFailWarned, _nodeAttachWarned, _backpressureWarned;
    private int _writerReleases;               // the writer is disposed by whichever of the two releasers comes second
    private readonly ConditionalWeakTable<SentenceSnapshot, StrongBox<int>> _stepByAnchor = [];
    private readonly Queue<(SyntaxPiece, int)> _pieceQueue = new();
    private readonly object _pieceLock = new();
    private readonly object _completeLock = new();   // serializes Complete/Abort
    private int _firstStepIndex = -1, _lastStepIndex = -1;

    public NcResultRecorder(string? baseDirectory, string relDirectoryTemplate, string fallbackNcName, IProgress<IMessage>? progress, int queueCapacity = DefaultQueueCapacity)
    {
        if (queueCapacity < 1) throw new ArgumentOutOfRangeException(nameof(queueCapacity), queueCapacity, "The queue capacity has to be a positive count of recorded machining messages.");

        _explicitBase = baseDirectory is not null;
        _baseDirectory = baseDirectory ?? Directory.GetCurrentDirectory();
        _relDirTemplate = string.IsNullOrWhiteSpace(relDirectoryTemplate) ? DefaultRelDirectoryTemplate : relDirectoryTemplate;
        _fallbackNcName = string.IsNullOrWhiteSpace(fallbackNcName) ? "NONAME" : fallbackNcName;
        _progress = progress;
        _queue = new BlockingCollection<MachiningMessage>(queueCapacity);
        _consumer = new Thread(ConsumeLoop) { IsBackground = true, Name = "Hi.NcResultRecorder" };
        _consumer.Start();
    }

    // ---- Public surface ----

    public TimeSpan CompleteDrainTimeout { get; init; } = DefaultCompleteDrainTimeout;
    public TimeSpan AbortDrainTimeout { get; init; } = DefaultAbortDrainTimeout;
    internal NcLuggageArchiveOptions LuggageOptions { get; set; } = NcLuggageArchiveOptions.Default;
    public NcResultRecorderState State => (NcResultRecorderState)Volatile.Read(ref _stateCode);

    /// <summary>The minted result-folder path — null until the first record minted it.</summary>
    public string? ResultDirectory => Volatile.Read(ref _resultDirectory);

    /// <summary>True when the run queued nothing at all and holds no pending syntax piece.</summary>
    public bool IsEmpty => Interlocked.Read(ref _enqueued) == 0 && PendingPieceCount == 0;

    /// <summary>Syntax pieces held back from the queue until they are frozen.</summary>
    private int PendingPieceCount {
        get { lock (_pieceLock) return _pieceQueue.Count; }
    }

    /// <summary>The result.db path — null while the folder did not yet resolve.</summary>
    public string? DatabasePath => ResultDirectory is { } d ? Path.Combine(d, DatabaseFileName) : null;
    /// <summary>First step index recorded.</summary>
    public int FirstStepIndex => Volatile.Read(ref _firstStepIndex);
    /// <summary>Last step index recorded.</summary>
    public int LastStepIndex => Volatile.Read(ref _lastStepIndex);
    /// <summary>True when a machining step was queued since the last <see cref="NotePlayEnded"/>.</summary>
    public bool StepRecordedSincePlayEnd => Volatile.Read(ref _stepRecorded) != 0;
    /// <summary>True once <see cref="NotePlayEnded(bool)"/> was told the play did NOT run to its own end.</summary>
    public bool PlayCutShort => Volatile.Read(ref _playCutShort) != 0;

    public NcResultRecorderCounts Counts => new(
        Interlocked.Read(ref _posCount), Interlocked.Read(ref _stepCount), Interlocked.Read(ref _briefCount),
        Interlocked.Read(ref _pieceCount), Interlocked.Read(ref _nullPieceEvents), Interlocked.Read(ref _stepBindFailures),
        Interlocked.Read(ref _backpressureEvents), Interlocked.Read(ref _jsonSkippedPieces),
        Interlocked.Read(ref _nodeAttachmentFailures));

    public Exception? Failure => Volatile.Read(ref _failure);

    /// <summary>Queues one ClStripPos record for the background writer. Never blocks: a full queue drops
    /// the record (counted, warned once).</summary>
    public void AddClStripPos(in ClStripPosRecord pos)
    {
        TryEnqueue(new MachiningMessage {
            Kind = MachiningMessageKind.ClStripPos,
            ClStripPos = pos,
        });
    }

    /// <summary>Hook fired per executed ClStripPos. Same degradation rules as <see cref="AddClStripPos"/>.</summary>
    public void NotePosAdded(ClStripPos pos)
    {
        // A null position is ignored without counting, unlike a null syntax piece.
        if (pos is null) return;
        try {
            AddClStripPos(ClStripPosRecord.Of(pos));
        } catch (Exception ex) {
            NoteNodeAttachFailure(ex, $"ClStripPos[{pos.Index}]");
        }
    }

    /// <summary>Queues one finished machining step into result.db, tagged with the step index of its
    /// sentence. Never throws and never blocks.</summary>
    public void AddMachiningStep(MachiningStepRecord step)
    {
        if (step is null) return;
        // A step whose sentence was never anchored by a syntax piece gets step index -1; this
        // lookup never assigns a new index.
        int si = (step.Sentence is not null && _stepByAnchor.TryGetValue(step.Sentence, out var box))
            ? box.Value : -1;
        if (TryEnqueue(new MachiningMessage {
                Kind = MachiningMessageKind.Step,
                Step = step,
                StepIndex = si,
            })) Volatile.Write(ref _stepRecorded, 1);
    }

    /// <summary>Queues one finished machining step's pre-computed brief. Same degradation rules as
    /// <see cref="AddMachiningStep"/>.</summary>
    public void AddStepBrief(StepBrief brief)
    {
        if (brief is null) return;
        TryEnqueue(new MachiningMessage {
            Kind = MachiningMessageKind.StepBrief,
            StepBrief = brief,
        });
    }

    /// <summary>Queues one syntax piece record, tagged with the step index of its sentence. Same enqueue
    /// rules as <see cref="AddStepBrief"/>.</summary>
    public void AddSyntaxPiece(SyntaxPieceRecord piece)
    {
        if (piece is null) return;
        TryEnqueue(new MachiningMessage {
            Kind = MachiningMessageKind.Piece,
            Piece = piece,
            StepIndex = AnchorStepIndex(piece.Sentence),
        });
    }

    /// <summary>Notes one syntax piece as executed. A null piece is only counted. The first piece naming an
    /// NC file fixes the [NcName] token; the piece is held until it is frozen (or the hold grows too deep)
    /// and then queued.</summary>
    public void NoteSyntaxPieceRan(SyntaxPiece? piece)
    {
        if (piece is null) { Interlocked.Increment(ref _nullPieceEvents); return; }
        if (!AcceptsProducers) return;
        try {
            var snap = SentenceSnapshot.Of(piece);
            int idx = AnchorStepIndex(snap);
            // The first non-blank file name wins. CompareExchange keeps the name fixed even when
            // several producers race, and the folder uses the name seen at mint time.
            if (Volatile.Read(ref _ncName) == null && !string.IsNullOrWhiteSpace(snap.FilePath)) {
                string ncName = Path.GetFileName(snap.FilePath.TrimEnd('/', '\\'));
                if (!string.IsNullOrWhiteSpace(ncName))
                    Interlocked.CompareExchange(ref _ncName, ncName, null);
            }
            lock (_pieceLock) {
                _pieceQueue.Enqueue((piece, idx));
                DrainHeldPieces();
            }
        } catch (Exception ex) {
            NoteNodeAttachFailure(ex, "syntaxPiece");
        }
    }

    private void DrainHeldPieces()
    {
        int cap = 2 * NcRunnerSessionState.FreezeLagPieceCount;
        while (_pieceQueue.Count > 0) {
            var (piece, idx) = _pieceQueue.Peek();
            bool frozen = piece.IsFrozen;
            // A piece that is not yet frozen is held back, but only while the hold is at most
            // twice the freeze lag. Past that cap the oldest piece is queued unfrozen, so the hold
            // cannot grow without bound.
            if (!frozen && _pieceQueue.Count <= cap) break;   // lag-hold until frozen
            _pieceQueue.Dequeue();
            try {
                var record = SyntaxPieceRecord.Of(piece);
                // An unfrozen piece that carries JSON is still queued, but it is counted as a
                // JSON-skipped piece.
                if (!frozen && record.HasJson) Interlocked.Increment(ref _jsonSkippedPieces);
                TryEnqueue(new MachiningMessage {
                    Kind = MachiningMessageKind.Piece, Piece = record, StepIndex = idx,
                });
            } catch (Exception ex) {
                NoteNodeAttachFailure(ex, $"syntaxPiece#{idx}");
            }
        }
    }

    private void FlushPendingPieces()
    {
        (SyntaxPiece, int)[] held;
        lock (_pieceLock) {
            // Copying and clearing under the lock means later NoteSyntaxPieceRan calls cannot
            // re-flush these pieces. The slow blocking adds then run outside the lock.
            held = [.. _pieceQueue];
            _pieceQueue.Clear();
        }
        long lies = 0; // pieces that reached the queue unfrozen
        var sw = Stopwatch.StartNew();
        foreach (var (piece, idx) in held) {
            try {
                bool wasFrozen = piece.IsFrozen;
                var record = SyntaxPieceRecord.Of(piece);
                if (!wasFrozen && record.HasJson) { lies++; Interlocked.Increment(ref _jsonSkippedPieces); }
                var msg = new MachiningMessage { Kind = MachiningMessageKind.Piece, Piece = record, StepIndex = idx };
                // Blocking add with a rest budget: the final pieces should not be dropped, but a stuck
                // consumer must not hold the close-out forever.
                bool ok;
                try {
                    var budget = FlushTimeBudget - sw.Elapsed;
                    // The budget is shared by all held pieces. Once the 5 s are used up, each
                    // remaining add becomes non-blocking, and a full queue then counts as
                    // backpressure instead of waiting.
                    ok = budget > TimeSpan.Zero ? _queue.TryAdd(msg, budget) : _queue.TryAdd(msg);
                } catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) { ok = false; }
                if (ok) Interlocked.Increment(ref _enqueued); else Interlocked.Increment(ref _backpressureEvents);
            } catch (Exception ex) {
                NoteNodeAttachFailure(ex, $"syntaxPiece#{idx}");
            }
        }
        if (lies > 0) _progress?.SystemProgressFmt("NC result recording", $"{lies} syntax piece(s) reached result.db ungreenlet'd despite being greenlet-capable (no greenlet-aware runner was attached on the producing context).");
    }
    // Total hold per close-out flush (all pieces).
    private static readonly TimeSpan FlushTimeBudget = TimeSpan.FromSeconds(5);

    /// <summary>The play ended: resets the step-since flag and records whether the play was cut short.</summary>
    public void NotePlayEnded(bool ranToEnd = true)
    {
        Volatile.Write(ref _stepRecorded, 0);
        if (!ranToEnd) Volatile.Write(ref _playCutShort, 1);
    }

    /// <summary>Completes the run without NODE capture or luggage archive. <paramref name="writeWct"/> (when
    /// non-null) writes the close-out WCT file to the path it is given.</summary>
    public NcResultCompletion Complete(bool playCompleted, Action<string>? writeWct)
    {
        return Complete(playCompleted, writeWct, null);
    }

    /// <summary>Completes the run with a NODE attachment capture; <paramref name="captureNodeAttachments"/>
    /// runs only when a close-out WCT was produced, and its attachments are written into result.db.</summary>
    public NcResultCompletion Complete(bool playCompleted, Action<string>? writeWct, Func<long[]?>? captureNodeAttachments)
    {
        return Complete(playCompleted, writeWct, captureNodeAttachments, null);
    }

    /// <summary>Completes the run: no further messages are accepted, held pieces are flushed, the background
    /// writer drains and stops, the close-out WCT and NODE attachments are produced, the luggage archive is
    /// written when <paramref name="luggageSourcePath"/> is non-null and a step was recorded, and result.db is
    /// finalized. <paramref name="playCompleted"/>: the play drained to its own end. A second call returns the
    /// first decision.</summary>
    public NcResultCompletion Complete(bool playCompleted, Action<string>? writeWct, Func<long[]?>? captureNodeAttachments, string? luggageSourcePath)
    {
        lock (_completeLock) {
            // A repeated Complete, or a Complete after Abort, returns the first decision without
            // touching the writer again.
            if (_completion is not null) return _completion;

            // Closing is entered before the flush so that producers stop at AcceptsProducers. The
            // state seen before closing is kept, because a Failed run has to be reported as Failed
            // below.
            var priorState = EnterClosing();
            FlushPendingPieces();

            // WaitForBackgroundConsumer calls CompleteAdding first, so the consumer ends once the
            // queue is drained. Reading _writer or the counts before this join would race with the
            // background thread.
            if (!WaitForBackgroundConsumer(CompleteDrainTimeout)) {
                Interlocked.CompareExchange(ref _failure,
                    new TimeoutException($"NC result recording: the background writer did not drain within {CompleteDrainTimeout.TotalSeconds:0.#} s after CompleteAdding."), null);
                // On timeout the consumer thread may still hold the writer. This registers the
                // owner's release, and the writer is disposed by whichever side releases second.
                DisposeWriterFromRecordingThread();
                _progress?.SystemWarningFmt("NC result recording warning",
                    $"NC result recording: result.db under {ResultDirectory ?? "(folder not resolved)"} was not completed (recording drain timed out after {CompleteDrainTimeout.TotalSeconds:0.#} s).");
                _completion = SetState(NcResultRecorderState.Completed, new NcResultCompletion(
                    NcResultCompletionOutcome.Failed, ResultDirectory, DatabasePath, false, Counts,
                    FirstStepIndex, LastStepIndex));
                return _completion;
            }

            var counts = Counts;

            // A null writer after a clean drain means no message ever reached the consumer, so no
            // folder was minted and the run is reported Empty with no paths.
            if (_writer == null) {
                if (Volatile.Read(ref _failure) is not null) {
                    _completion = SetState(NcResultRecorderState.Completed, new NcResultCompletion(
                        NcResultCompletionOutcome.Failed, ResultDirectory, DatabasePath, false, counts,
                        FirstStepIndex, LastStepIndex));
                    return _completion;
                }
                _progress?.SystemProgress("NC result recording",
                    "No machining step was recorded; the NC result folder is removed.");
                _completion = SetState(NcResultRecorderState.Completed, new NcResultCompletion(
                    NcResultCompletionOutcome.Empty, null, null, false, counts, -1, -1));
                return _completion;
            }

            if (priorState == NcResultRecorderState.Failed || Volatile.Read(ref _failure) is not null) {
                _completion = SetState(NcResultRecorderState.Completed, new NcResultCompletion(
                    NcResultCompletionOutcome.Failed, ResultDirectory, DatabasePath, false, counts,
                    FirstStepIndex, LastStepIndex));
                return _completion;
            }

            // The csv / WCT pair only closes when the play ran to its own end and nothing was dropped.
            bool csvReady = playCompleted && counts.Dropped == 0 && !PlayCutShort;
            var wct = ProduceWctFile(writeWct);
            // Attachments are only captured when a close-out WCT exists. A capture that throws is
            // only warned; only a failed database write is returned here.
            var nodeFailure = wct is not null && captureNodeAttachments is not null
                ? CaptureNodeAttachments(captureNodeAttachments) : null;

            var luggageOutcome = NcLuggageArchiveOutcome.None;
            long luggageRows = 0;
            // FirstStepIndex >= 0 means at least one step was committed. Without a step there is
            // no index range to archive.
            if (luggageSourcePath is not null && FirstStepIndex >= 0)
                luggageOutcome = ArchiveLuggage(luggageSourcePath, out luggageRows);

            string? resolvedDatabase = null;
            PathRefusal refusal = default;
            // The database path is checked only when nothing has failed yet; a refusal is handled
            // as a close-out failure.
            if (nodeFailure is null && !PathPolicy.Current.TryResolve(ResultDirectory, DatabaseFileName, PathAccess.Write, out resolvedDatabase, out refusal))
                nodeFailure = new PathRefusedException(refusal, PathUtil.Combine(ResultDirectory, DatabaseFileName));

            try {
                if (nodeFailure is null) {
                    if (wct is not null) _writer.Complete(csvReady, WctFileName, wct);
                    else _writer.Complete(csvReady);
                }
            } catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException) {
                // The writer is disposed in finally on every path, so the recovery steps below
                // reopen result.db by path and never through _writer.
                nodeFailure = ex;   // one close-out failure path for both the WCT capture and the database commit
            } finally {
                _writer.Dispose();
            }

            var finalized = null as NcResultMeta;
            if (nodeFailure is not null) {
                finalized = TryReadFinalized();
                // Recovery is attempted when the metadata cannot be read or already holds a step
                // count. If finalizing succeeds, the failure is cleared and the run is reported as
                // a normal success.
                if (finalized is null || finalized.StepCount is not null) {
                    if (TryFinalizeCrashEvidence()) nodeFailure = null;
                    else finalized ??= TryReadFinalized();
                }
            }

            NcResultCompletionOutcome outcome;
            if (nodeFailure is null) {
                outcome = wct is not null
                    ? NcResultCompletionOutcome.Success : NcResultCompletionOutcome.WctAbsent;
                string nullPieceClause = counts.NullPieceEvents > 0
                    ? $", {counts.NullPieceEvents} null syntax-piece event(s)" : "";
                string droppedClause = counts.Dropped > 0
                    ? $", {counts.Dropped} recording event(s) were dropped" : "";
                string csvStatus = csvReady ? "drive final: csv/wct pair committed"
                    : "drive partial: csv/wct pair skips to drop scope";
                string wctClause = wct is null ? ", no close-out WCT" : "";
                string luggageClause = luggageOutcome switch {
                    NcLuggageArchiveOutcome.Archived => $">> {LuggageFileName} ({luggageRows:N0} rows).",
                    NcLuggageArchiveOutcome.Skipped => ">> luggage file skipped (existing or source unavailable).",
                    NcLuggageArchiveOutcome.Failed => ">> luggage archive failed — see warning.",
                    _ => ">> no luggage.",
                };
                _progress?.SystemSuccessFmt("NC Success",
                    $"""

                    .           NC result : {ResultDirectory}
                    .            Stream : {counts.Steps} steps, {counts.Positions} ClStripPos positions, {counts.Briefs} step briefs, {counts.Pieces} syntax pieces{nullPieceClause}{droppedClause}, {csvStatus}{wctClause}, {luggageClause}

                    """);
            } else if (finalized is not null && finalized.StepCount is not null) {
                outcome = NcResultCompletionOutcome.NotFinalized;
                _progress?.SystemWarningFmt("NC Abort",
                    $"""

                    .           NC result : {ResultDirectory} (not finalized)
                    .            Stream : {nodeFailure.Message}. The close-out WCT was not created because crash evidence remains authoritative.

                    """, nodeFailure);
            } else {
                outcome = NcResultCompletionOutcome.Failed;
                _progress?.SystemWarningFmt("NC Failure",
                    $"""

                    .           NC result : {ResultDirectory}
                    .            Stream : NODE attachment capture failed, and the recovery record could not be finalized as source-identified: {(finalized is null ? "the database could not be verified" : "identity is missing")}. {nodeFailure.Message}

                    """, nodeFailure);
            }
            _completion = SetState(NcResultRecorderState.Completed, new NcResultCompletion(
                outcome, ResultDirectory, DatabasePath, csvReady, counts,
                FirstStepIndex, LastStepIndex) {
                Luggage = luggageOutcome,
                LuggageRows = luggageRows,
            });
            return _completion;
        }
    }

    /// <summary>Archives luggage rows from <paramref name="sourcePath"/> into <see cref="LuggageFileName"/>.
    /// Returns the outcome; <paramref name="rows"/> carries the row count when archived. Failures are
    /// reported and never thrown.</summary>
    private NcLuggageArchiveOutcome ArchiveLuggage(string sourcePath, out long rows)
    {
        rows = 0;
        string archivePath = Path.Combine(ResultDirectory!, LuggageFileName);
        try {
            string archiveInputPath = PathPolicy.Current.Resolve(ResultDirectory!, LuggageFileName, PathAccess.Write);
            // The result database's size is reserved as headroom beside the archive.
            var luggageOpts = (LuggageOptions ?? NcLuggageArchiveOptions.Default) with { ReserveBytes = FileSizeOrZero(DatabasePath) };
            var luggageResult = SqliteNcLuggageStorage.Archive(
                sourcePath, archiveInputPath, FirstStepIndex, LastStepIndex,
                _writer!.CreatedUtc, _progress, luggageOpts);
            if (luggageResult.Outcome == NcLuggageArchiveOutcome.Skipped) {
                _progress?.SystemWarningFmt("NC Info", $"""

                    .           NC result : {ResultDirectory}
                    .            Luggage : could not safely secure {LuggageFileName} headroom (free {luggageResult.FreeBytes ?? 0} bytes; required {luggageResult.NeededBytes} = {luggageResult.ReservedBytes} reserved + {luggageResult.BoundBytes} byte-bound); ordinary output completing.
                    """);
                return NcLuggageArchiveOutcome.Skipped;
            }
            rows = luggageResult.Rows;
            _progress?.SystemProgressFmt("NC luggage", $"""

                .            luggage : {archivePath}
                .               rows : {luggageResult.Rows:N0} ({luggageResult.ForceRows:N0} FORCE:{luggageResult.HeaderOnlyForceRows:N0} header-only +  Engagement:{luggageResult.EngagementRows:N0})
                .               size : {luggageResult.FileBytes:N0} bytes (page {luggageResult.PageSize}), {luggageResult.Elapsed.TotalSeconds:0.0} s

                """);
            return NcLuggageArchiveOutcome.Archived;
        } catch (Exception ex) {
            _progress?.SystemWarningFmt("NC Failure", $"""

                .           NC result : {ResultDirectory}
                .            Luggage : archive could not be produced : {ex.Message}; ordinary output completing.
                """, ex);
            return NcLuggageArchiveOutcome.Failed;
        }
    }

    /// <summary>On-disk size of the database's companion file, 0 when absent/unreadable.</summary>
    private static long FileSizeOrZero(string? path)
    {
        try { var fi = new FileInfo(path + "-wal"); return fi.Exists ? fi.Length : 0L; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0L; }
    }

    /// <summary>Reads the result database's metadata, null when it cannot be read.</summary>
    private NcResultMeta? TryReadFinalized()
    {
        try {
            string result = PathPolicy.Current.Resolve(ResultDirectory!, DatabaseFileName, PathAccess.Read);
            // Both branches resolve the same path with Read access.
            if (NcResultFolders.InApplicationWorkspace(result)) result = PathPolicy.Current.Resolve(ResultDirectory!, DatabaseFileName, PathAccess.Read);
            return SqliteNcResultStorage.ReadMeta(result);
        } catch (Exception ex) when (ex is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Tries (three times, 200 ms apart) to finalize the result database after a close-out failure.</summary>
    private bool TryFinalizeCrashEvidence()
    {
        for (int attempt = 0; attempt < 3; attempt++) {
            // The sleep runs before every attempt, including the first. Example: three failing
            // attempts wait about 600 ms in total. An I/O or SQLite exception stops the retries at
            // once.
            Thread.Sleep(200);
            try {
                if (SqliteNcResultStorage.TryFinalize(PathPolicy.Current.Resolve(ResultDirectory!, DatabaseFileName, PathAccess.Write))) return true;
            } catch (Exception ex) when (ex is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException or UnauthorizedAccessException) { return false; }
        }
        return false;
    }

    /// <summary>Aborts the run: no further messages, the background writer drains briefly and the SQLite
    /// writer closes. A no-op if already completed or aborted.</summary>
    public void Abort()
    {
        lock (_completeLock) {
            if (_completion is not null) return; // already decided — do not clobber
            EnterClosing();

            if (WaitForBackgroundConsumer(AbortDrainTimeout)) {
                // The consumer has exited, and its finally already counted one release, so this
                // dispose may be the second. Disposing an already-disposed writer is expected
                // here.
                _writer?.Dispose();
            } else {
                DisposeWriterFromRecordingThread();
            }
            _completion = SetState(NcResultRecorderState.Aborted, new NcResultCompletion(
                _writer is null ? NcResultCompletionOutcome.Empty : NcResultCompletionOutcome.Interrupted,
                ResultDirectory, DatabasePath, false, Counts,
                FirstStepIndex, LastStepIndex));
        }
    }

    public void Dispose()
    {
        Abort();
    }

    /// <summary>Producers are accepted before the first record and while recording (also degraded).</summary>
    private bool AcceptsProducers {
        get {
            var s = State;
            // NotStarted is not a named enum member and is compared by its raw code. Degraded
            // still accepts records; Closing, Completed, Aborted and Failed reject them.
            return (int)s == NotStartedStateCode || s == NcResultRecorderState.Recording || s == NcResultRecorderState.Degraded;
        }
    }

    /// <summary>The producer funnel: the acceptance gate first, then a non-blocking queue add. A closed queue
    /// rejects silently; a full queue is accounted as backpressure.</summary>
    private bool TryEnqueue(MachiningMessage message)
    {
        if (!AcceptsProducers) return false;
        bool added;
        try {
            added = _queue.TryAdd(message);
        } catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException) {
            // After CompleteAdding, a racing producer lands here; it is not counted as
            // backpressure.
            return false; // the queue is closed for producers
        }
        if (added) {
            Interlocked.Increment(ref _enqueued);
            return true;
        }
        return NoteQueueFull(message);
    }

    /// <summary>Counts the dropped record, degrades the state and warns once per run.</summary>
    private bool NoteQueueFull(MachiningMessage message)
    {
        Interlocked.Increment(ref _backpressureEvents);
        // Only Recording and NotStarted are moved to Degraded. A recorder that is Closing or
        // Failed keeps its state.
        Interlocked.CompareExchange(ref _stateCode, (int)NcResultRecorderState.Degraded, (int)NcResultRecorderState.Recording);
        Interlocked.CompareExchange(ref _stateCode, (int)NcResultRecorderState.Degraded, NotStartedStateCode);
        if (Interlocked.Exchange(ref _backpressureWarned, 1) == 0)
            _progress?.SystemWarningFmt("NC result recording warning", $"NC result recording: the recording queue is full or closed; {DescribeSwitch(message)} was not recorded and the run continues (first occurrence in this run).");
        return false;
    }

    private static string DescribeSwitch(MachiningMessage message) => message.Kind switch {
        MachiningMessageKind.ClStripPos => message.ClStripPos.StepIndex.ToString(CultureInfo.InvariantCulture),
        MachiningMessageKind.Step => message.Step!.StepIndex.ToString(CultureInfo.InvariantCulture),
        MachiningMessageKind.StepBrief => message.StepBrief!.StepIndex.ToString(CultureInfo.InvariantCulture),
        _ => "?",
    };

    /// <summary>Resolves the step index of a sentence, assigning the next index the first time it is seen.</summary>
    private int AnchorStepIndex(SentenceSnapshot sentence)
    {
        // The table holds sentences weakly, so the same snapshot instance always maps to one index
        // while it is alive.
        return _stepByAnchor.GetValue(sentence, NewStepBox).Value;
    }

    private StrongBox<int> NewStepBox(SentenceSnapshot sentence)
    {
        // Increment minus one gives a zero-based index: the first new sentence gets 0, the next
        // gets 1.
        return new StrongBox<int>(Interlocked.Increment(ref _nextStepIndex) - 1);
    }

    private void ConsumeLoop()
    {
        try {
            foreach (var message in _queue.GetConsumingEnumerable())
                ConsumeMessage(in message);
        } catch (Exception ex) {
            TryFailWriter(ex);
        } finally {
            DisposeWriterFromRecordingThread();
        }
    }

    /// <summary>Handles ONE queued message on the background writer thread. Never throws — failures are isolated.</summary>
    private void ConsumeMessage(in MachiningMessage message)
    {
        // After a failure the loop keeps draining so producers never block, but it writes nothing
        // more.
        if (Volatile.Read(ref _failure) is not null) return; // the database is gone; nothing left to feed

        try {
            if (_writer is null && !EnsureWriter()) return; // the folder could not be minted (Failed)

            switch (message.Kind) {
                case MachiningMessageKind.ClStripPos:
                    _writer!.AddClStripPos(in message.ClStripPos);
                    Interlocked.Increment(ref _posCount);
                    break;
                case MachiningMessageKind.Step:
                    _writer!.AddMachiningStep(message.Step!, message.StepIndex);
                    Interlocked.Increment(ref _stepCount);
                    // The step is only recorded as first/last after the writer accepted it, so
                    // these indices never point at an unwritten step.
                    NoteStepIndex(message.Step!.StepIndex); // after the commit, so a poll sees it
                    break;
                case MachiningMessageKind.StepBrief:
                    _writer!.AddStepBrief(message.StepBrief!);
                    Interlocked.Increment(ref _briefCount);
                    break;
                case MachiningMessageKind.Piece:
                    _writer!.AddSyntaxPiece(message.Piece!, message.StepIndex);
                    Interlocked.Increment(ref _pieceCount);
                    break;
            }
        } catch (ArgumentException ex) {
            // A row that could not be bound: counted, warned once, the run continues.
            Interlocked.Increment(ref _stepBindFailures);
            if (Interlocked.Exchange(ref _writeFailWarned, 1) == 0)
                _progress?.SystemWarningFmt("NC result recording warning", $"NC result recording: a machining step row could not be bound ({ex.Message}); that step is left unportrayed in result.db and the run continues.", ex);
        } catch (Exception ex) {
            TryFailWriter(ex);
        }
    }

    /// <summary>Disposes the writer once both the background consumer and the owner's timeout path released it.</summary>
    private void DisposeWriterFromRecordingThread()
    {
        // Both the background consumer's finally block and the owner's timeout path call this;
        // only the second caller disposes, so the writer is never disposed while the other side
        // may still be using it.
        if (Interlocked.Increment(ref _writerReleases) != 2) return;
        try { _writer?.Dispose(); } catch (Exception) { }
    }

    private void NoteStepIndex(int stepIndex)
    {
        // This runs only on the consumer thread, so the plain reads do not race; the volatile
        // writes publish the indices to readers on other threads.
        if (_firstStepIndex < 0 || stepIndex < _firstStepIndex) Volatile.Write(ref _firstStepIndex, stepIndex);
        if (stepIndex > _lastStepIndex) Volatile.Write(ref _lastStepIndex, stepIndex);
    }

    /// <summary>The writer failed (or its mint failed) — the state becomes Failed, the writer is closed, and
    /// the background loop discards the remainder without writing.</summary>
    private void TryFailWriter(Exception ex)
    {
        if (Interlocked.CompareExchange(ref _failure, ex, null) is not null) return; // already failed

        // A failure overrides any state, including Closing; Complete then reads it back through
        // _failure.
        Volatile.Write(ref _stateCode, (int)NcResultRecorderState.Failed);
        try { _writer?.Dispose(); } catch (Exception) { }

        _progress?.SystemWarningFmt("NC result recording warning",
            $"NC result recording failed{(ResultDirectory == null ? "" : " for " + ResultDirectory)}; the run continues without result recording: {ex.Message}", ex);
    }

    /// <summary>Mints the result folder at the FIRST record: resolves the template, takes the first free
    /// candidate (the template's folder, then numbered siblings), and opens the writer there.
    /// Background-thread only.</summary>
    private bool EnsureWriter()
    {
        try {
            string? ncName = Volatile.Read(ref _ncName);
            string ncNameSource = string.IsNullOrWhiteSpace(ncName) ? _fallbackNcName : ncName;
            string baseFolder = MintFolder(ncNameSource);
            string folder;
            var policy = PathPolicy.Current;
            int attempt = 1;
            while (true) {
                if (attempt > MaxFolderAttempts)
                    throw new IOException($"No free result folder up to {baseFolder}-{MaxFolderAttempts}.");
                // Attempt 1 uses the template folder itself. Later attempts append "-2", "-3" and
                // so on, up to "-1000", before giving up.
                folder = attempt == 1 ? baseFolder
                    : policy.Resolve(null, baseFolder + "-" + attempt.ToString(CultureInfo.InvariantCulture), PathAccess.Write);
                // Any existing file or folder is skipped. Between this check and Create, another
                // recorder may take the folder, and the IOException filter below treats that as
                // taken.
                if (!Directory.Exists(folder) && !File.Exists(folder)) {
                    Directory.CreateDirectory(folder);
                    try {
                        _writer = SqliteNcResultStorage.Create(Path.Combine(folder, DatabaseFileName), ncNameSource);
                        break;
                    } catch (IOException) when (File.Exists(Path.Combine(folder, DatabaseFileName))) {
                        // taken by a concurrent writer — try the next number
                    }
                }
                attempt++;
            }

            // The folder is published only after the writer exists, so a non-null ResultDirectory
            // always has a database being written.
            Volatile.Write(ref _resultDirectory, folder);
            // Changing only from NotStarted keeps a Degraded state that an earlier full queue has
            // already set.
            Interlocked.CompareExchange(ref _stateCode, (int)NcResultRecorderState.Recording, NotStartedStateCode);

            _progress?.SystemProgressFmt("NC Initialization", $"""

                .        designated NC  : {ncNameSource}
                .   result folder      : {folder}

                """);
            return true;
        } catch (Exception ex) {
            TryFailWriter(ex);
            return false;
        }
    }

    /// <summary>Resolves the template: [NcName] → the sanitized NC name, [timestamp] → "yyyyMMddHHmmss".</summary>
    private string MintFolder(string ncNameSource)
    {
        string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        string relative = _relDirTemplate
                .Replace('\\', '/')
                .Replace(NcNameToken, FileNameSanitizer(ncNameSource), StringComparison.Ordinal)
                .Replace(TimestampToken, timestamp, StringComparison.Ordinal);

        var pp = PathPolicy.Current;
        // Under a restricted policy, the implicit base (the working directory) is dropped in
        // favour of the policy's own root. An explicit base is always passed through.
        string absolute = pp.Resolve(pp.IsRestricted && !_explicitBase ? null : _baseDirectory,
            relative, PathAccess.Write);
        return absolute.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static string FileNameSanitizer(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (chars[i] == '\\' || Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        string sanitized = new string(chars).Trim();
        // An all-blank or all-invalid name falls back to "NONAME" so the [NcName] token never
        // resolves to an empty path segment.
        return sanitized.Length == 0 ? "NONAME" : sanitized;
    }

    /// <summary>Shared projection for capture failures: count, one-time warning, no re-throw.</summary>
    private void NoteNodeAttachFailure(Exception ex, string what)
    {
        Interlocked.Increment(ref _nodeAttachmentFailures);
        if (Interlocked.Exchange(ref _nodeAttachWarned, 1) == 0)
            _progress?.SystemWarningFmt("NC Failure",
                $"NC result recording outbound data acquisition was omitted for {what}; the database is finalized without realtime provenance for that datum: {ex.Message}.", ex);
    }

    /// <summary>Marks the recorder as closing and returns the state it was in.</summary>
    private NcResultRecorderState EnterClosing()
    {
        int prior;
        do {
            prior = Volatile.Read(ref _stateCode);
        } while (Interlocked.CompareExchange(ref _stateCode, (int)NcResultRecorderState.Closing, prior) != prior);
        return (NcResultRecorderState)prior;
    }

    private bool WaitForBackgroundConsumer(TimeSpan timeout)
    {
        if (!_queue.IsAddingCompleted) _queue.CompleteAdding();
        // Joining the consumer from inside its own thread would deadlock, so the current-thread
        // case counts as drained.
        if (!_consumer.IsAlive || ReferenceEquals(_consumer, Thread.CurrentThread)) return true;
        return _consumer.Join(timeout);
    }

    /// <summary>Runs the NODE attachment capture and writes its result into result.db. Returns the write
    /// failure; a failing capture itself is only warned.</summary>
    private Exception? CaptureNodeAttachments(Func<long[]?> captureNodeAttachments)
    {
        Exception failure;
        try {
            var sw = Stopwatch.StartNew();
            long[]? attachments = captureNodeAttachments();
            // A null or empty capture writes nothing and is not a failure.
            if (attachments is null || attachments.Length == 0) return null;
            int attached = 0;
            foreach (long attachment in attachments)
                if (attachment != 0) attached++;
            try {
                _writer!.AddNodeAttachments(attachments);
            } catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException) {
                _progress?.SystemWarningFmt("NC result recording warning",
                    $"NC result recording: NODE attachments could not be written into result.db under {ResultDirectory}: {ex.Message}", ex);
                return ex;
            }
            _progress?.SystemProgressFmt("NC result recording",
                $"NODE attachments : {ResultDirectory} ({attachments.Length} nodes, {attached} attached, {sw.Elapsed.TotalSeconds:0.0} s)");
            return null;
        } catch (Exception ex) {
            failure = ex;
        }
        _progress?.SystemWarningFmt("NC result recording warning",
            $"NC result recording: NODE attachment capture failed for {ResultDirectory}: {failure.Message}", failure);
        return null;
    }

    /// <summary>Lets <paramref name="writeWct"/> write the close-out WCT file into the result folder and
    /// returns its SHA-256 hash; null when there is no callback, no (or an empty) file, or a failure.</summary>
    private byte[]? ProduceWctFile(Action<string>? writeWct)
    {
        if (writeWct is null) return null;
        string wctPath = Path.Combine(ResultDirectory!, WctFileName);
        string? resolved = null;
        try {
            var policy = PathPolicy.Current;
            resolved = policy.Resolve(ResultDirectory, WctFileName, PathAccess.Write);
            _progress?.SystemProgressFmt("NC result recording", $"close-out WCT : {wctPath}");
            var sw = Stopwatch.StartNew();
            writeWct(resolved);
            // The path is resolved again after the callback has run, so the existence and size
            // checks use the path the policy gives now.
            resolved = policy.Resolve(ResultDirectory, WctFileName, PathAccess.Write);
            // An empty WCT file is deleted and then handled as if no WCT was produced.
            if (File.Exists(resolved) && new FileInfo(resolved).Length == 0)
                NcResultFolders.RemoveEntryIfFilesystemCanRestrict(policy, ResultDirectory, WctFileName);
            if (!File.Exists(resolved)) {
                _progress?.SystemProgressFmt("NC result recording", $"No close-out WCT was produced under {ResultDirectory}.");
                return null;
            }
            byte[] hash;
            // Hashing with FileShare.Read keeps the file from being changed while its hash is
            // taken.
            if (!policy.TryOpenConfirmedUnder(ResultDirectory, resolved, FileMode.Open, FileAccess.Read, FileShare.Read, out var stream, out var openRefusal))
                throw new PathRefusedException(openRefusal, resolved);
            using (stream) {
                hash = SHA256.HashData(stream);
            }
            _progress?.SystemProgressFmt("NC result recording",
                $"close-out WCT : {wctPath} ({new FileInfo(resolved).Length} bytes, {sw.Elapsed.TotalSeconds:0.0} s)");
            return hash;
        } catch (Exception ex) {
            try {
                // A failure after the path was resolved may leave a partial file. It is removed so
                // the folder never holds a WCT whose hash was not committed.
                if (resolved is not null)
                    NcResultFolders.RemoveEntryIfFilesystemCanRestrict(PathPolicy.Current, ResultDirectory, WctFileName);
            } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) {
            }
            _progress?.SystemWarningFmt("NC result recording warning",
                $"The close-out WCT {wctPath} could not be produced: {ex.Message}", ex);
            return null;
        }
    }

    private NcResultCompletion SetState(NcResultRecorderState state, NcResultCompletion completion)
    {
        Volatile.Write(ref _stateCode, (int)state);
        return completion;
    }

    void IMachiningResultSink.AddClStripPos(in ClStripPosRecord pos) => AddClStripPos(in pos);

    private sealed class MachiningMessage
    {
        public MachiningMessageKind Kind;
        public ClStripPosRecord ClStripPos;
        public MachiningStepRecord? Step;
        public int StepIndex;
        public StepBrief? StepBrief;
        public SyntaxPieceRecord? Piece;
    }

    private enum MachiningMessageKind : byte
    {
        ClStripPos,
        Step,
        StepBrief,
        Piece,
    }
}
