/*
 * Copies per-step luggage blobs from an ordinary result database into a separate SQLite sidecar,
 * and later merges new rows into that sidecar. Archive attaches the source as src, checks free
 * space and picks a page size from sampled row sizes. It then creates the Meta and StepLuggage
 * tables plus two reader views, copies rows in chunks inside one transaction, and finally writes
 * the row and byte tallies and sets Finalized to True. Amend accepts only a finalized sidecar
 * whose recorded result-creation time matches. It replaces rows chunk by chunk and commits each
 * chunk with its Meta tallies adjusted by measured deltas. The shared helpers open unpooled
 * connections, verify the Application ID, schema version and tables, and upsert Meta key/value
 * pairs.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Hi.Common.Messages;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

/// <summary>
/// Creates and reads the sidecar database that preserves stripped per-step
/// luggage outside the ordinary result database.
/// </summary>
public static class SqliteNcLuggageStorage
{
    /// <summary>SQLite Application ID for NC luggage sidecar databases.</summary>
    public const int ApplicationId = 0x48694E4C;
    /// <summary>Version of this sidecar table contract.</summary>
    public const int SchemaVersion = 2;

    /// <summary>Default number of original step records read per chunk.</summary>
    public const int DefaultChunkSteps = 65536;

    /// <summary>Default number of original rows sampled for the page-size choice.</summary>
    public const int DefaultSampleRows = 4096;

    /// <summary>Default pacing interval, in written steps, between progress reports.</summary>
    public const long DefaultProgressEverySteps = 1048576L;

    /// <summary>
    /// Must match the alias written into AttachSource, because every query that reaches the source
    /// database puts this prefix before its table name.
    /// </summary>
    private const string SourceAlias = "src";
    /// <summary>
    /// Keys of the Meta rows. Values are always stored as invariant-culture text, with instants in
    /// round-trip "O" format and flags as bool.TrueString or bool.FalseString.
    /// </summary>
    internal const string SchemaVersionKey = "SchemaVersion";
    internal const string AppVersionKey = "AppVersion";
    internal const string CreatedUtcKey = "CreatedUtc";
    internal const string ResultCreatedUtcKey = "ResultCreatedUtc";
    internal const string FirstStepIndexKey = "FirstStepIndex";
    internal const string LastStepIndexKey = "LastStepIndex";
    internal const string PageSizeKey = "PageSize";
    internal const string FinalizedKey = "Finalized";
    internal const string FinalizedUtcKey = "FinalizedUtc";
    internal const string RowCountKey = "RowCount";
    internal const string ForceRowsKey = "ForceRows";
    internal const string HeaderOnlyForceRowsKey = "HeaderOnlyForceRows";
    internal const string EngagementRowsKey = "EngagementRows";
    internal const string SourceBytesKey = "SourceBytes";
    internal const string LuggageAmendedUtcKey = "LuggageAmendedUtc";
    /// <summary>
    /// Files that may sit beside a sidecar. Archive deletes stale ones before writing and
    /// DeleteSidecar removes them with the sidecar. The first also counts toward the source size,
    /// and the third triggers SettleSidecar.
    /// </summary>
    internal static readonly string[] CompanionSuffixes = [".meta", ".writer", ".lock"];
    /// <summary>
    /// A fixed 1 MiB added to the scaled projection, so even a tiny luggage payload demands some
    /// free space before the sidecar is written.
    /// </summary>
    private const long HeadroomSlackBytes = 1048576L;

    /// <summary>Page size used when sampled rows average at least <see cref="LargePageRowBytes"/>.</summary>
    public const int SmallPageSize = 4096;

    /// <summary>
    /// Page size used when sampled rows average less than <see cref="LargePageRowBytes"/>,
    /// or when no rows could be sampled.
    /// </summary>
    public const int LargePageSize = 16384;

    /// <summary>
    /// Average sampled row size, in bytes, that separates <see cref="LargePageSize"/>
    /// from <see cref="SmallPageSize"/>.
    /// </summary>
    public const int LargePageRowBytes = 4000;

    /// <summary>Sidecar table containing one stripped luggage stream per original result step.</summary>
    public const string StepLuggageTableName = "StepLuggage";
    /// <summary>Compressed nominal-force luggage column within <see cref="StepLuggageTableName"/>.</summary>
    public const string MillingForceLuggageColumn = "MillingForceLuggageData";
    /// <summary>Compressed layer milling engagement column within <see cref="StepLuggageTableName"/>.</summary>
    public const string LayerMillingEngagementColumn = "LayerMillingEngagementData";

    /// <summary>Sidecar metadata table key/value tuples.</summary>
    public const string MetaTableName = "Meta";

    /// <summary>
    /// Writes sidecar tables in chunks. The sidecar is skipped when the destination
    /// volume reports too little free space for it.
    /// </summary>
    public static NcLuggageArchiveResult Archive(
        string sourcePath, // ordinary result database that already contains the per-step luggage columns
        string destinationPath, // sidecar database, which must not exist
        int firstStepIndex,
        int lastStepIndex,
        DateTime resultCreatedUtc,
        IProgress<IMessage>? progress,
        NcLuggageArchiveOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(destinationPath);

        if (firstStepIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(firstStepIndex), firstStepIndex,
                $"{nameof(firstStepIndex)} cannot be negative.");
        }
        // Both bounds are inclusive here, unlike the ranges passed to Amend, so equal bounds
        // archive exactly one step.
        if (lastStepIndex < firstStepIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(lastStepIndex), lastStepIndex,
                $"{nameof(lastStepIndex)} cannot be less than {nameof(firstStepIndex)}.");
        }

        // Missing options fall back to defaults, and a missing free-space probe is replaced by the
        // drive probe, so FreeSpaceOf is non-null from here on.
        options ??= NcLuggageArchiveOptions.Default;
        if (options.FreeSpaceOf is null)
        {
            options = options with { FreeSpaceOf = NcLuggageArchiveOptions.DriveFreeSpace };
        }

        // Full paths are used so the companion suffixes, the attach and the error messages all
        // name the same file regardless of the current directory.
        string sourcePathFull = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePathFull))
        {
            throw new FileNotFoundException($"The result source database {sourcePathFull} does not exist.", sourcePathFull);
        }

        string destinationPathFull = Path.GetFullPath(destinationPath);
        // An existing sidecar is never overwritten here; amending one goes through Amend.
        if (File.Exists(destinationPathFull))
        {
            throw new IOException($"The NC luggage sidecar {destinationPathFull} already exists.");
        }

        string? destinationDirectory = Path.GetDirectoryName(destinationPathFull);
        if (!string.IsNullOrEmpty(destinationDirectory))
        {
            // Creating the directory first lets the ReadWriteCreate open below create the file
            // even in a new folder.
            Directory.CreateDirectory(destinationDirectory);
        }

        // Stale companion files from an earlier run are removed so they are not left beside the
        // new database.
        foreach (string suffix in CompanionSuffixes)
        {
            string companionPath = destinationPathFull + suffix;
            if (File.Exists(companionPath))
            {
                File.Delete(companionPath);
            }
        }

        Stopwatch elapsed = Stopwatch.StartNew();
        // completed turns true only after the result is built. Any exception, and also the Skipped
        // return, leaves it false, so the finally block deletes the partly written or empty
        // sidecar and its companions.
        bool completed = false;
        try
        {
            NcLuggageArchiveResult result;
            // ReadWriteCreate creates the database file on Open, which is why the skip path below
            // relies on the finally block to remove it.
            using (SqliteConnection destinationConnection = OpenDatabase(destinationPathFull, SqliteOpenMode.ReadWriteCreate))
            {
                destinationConnection.Open();
                // Attaching the source to the destination connection lets single INSERT ... SELECT
                // statements copy blobs inside SQLite rather than through managed memory.
                AttachSource(destinationConnection, sourcePathFull);
                // Source size is the result database plus its first companion file; a missing or
                // unreadable file counts as zero.
                long sourceBytes = ApproximateFileBytes(sourcePathFull)
                    + ApproximateFileBytes(sourcePathFull + CompanionSuffixes[0]);

                // The sidecar is supplementary: when the volume looks tight, the
                // projected luggage payload decides whether it is written at all.
                long reserveBytes = Math.Max(0L, options.ReserveBytes);
                // A null freeBytes means the volume gave no figure, and then no space check is
                // made at all.
                long? freeBytes = options.FreeSpaceOf(destinationDirectory ?? destinationPathFull);
                long headroom = 0;
                // The cheap source-size test runs first. Only when free space is below sourceBytes
                // plus the reserve is the luggage payload summed, which reads every blob length in
                // range.
                if (freeBytes is not null && freeBytes.Value < sourceBytes + reserveBytes)
                {
                    double projectedBytes =
                        ToDouble(Scalar(destinationConnection,
                            $"""
                            SELECT TOTAL(COALESCE(LENGTH({MillingForceLuggageColumn}), 0) + COALESCE(LENGTH({LayerMillingEngagementColumn}), 0))
                            FROM {SourceAlias}.{StepLuggageTableName}
                            WHERE StepIndex >= $FirstStepIndex AND StepIndex <= $LastStepIndex
                            """,
                            ("$FirstStepIndex", firstStepIndex),
                            ("$LastStepIndex", lastStepIndex)));
                    // Example: 10,000,000 projected bytes with a Headroom factor of 1.5 give
                    // 15,000,000 plus 1,048,576 slack. So 16,048,576 bytes plus the reserve must
                    // be free, or the archive is skipped.
                    headroom = ((long)Math.Ceiling(projectedBytes * options.Headroom)) + HeadroomSlackBytes;
                    if (freeBytes.Value < headroom + reserveBytes)
                    {
                        // Skipped reports the projected payload, the free space and the computed
                        // headroom, with zero rows and page size. The file opened above is deleted
                        // in finally because completed stays false.
                        return new NcLuggageArchiveResult(
                            NcLuggageArchiveOutcome.Skipped,
                            0,
                            0,
                            0,
                            0,
                            (long)projectedBytes,
                            0,
                            0,
                            elapsed.Elapsed,
                            freeBytes,
                            sourceBytes,
                            headroom,
                            reserveBytes);
                    }
                }

                // The page size is set before any table exists, because SQLite applies page_size
                // only to an empty database; auto_vacuum below has the same requirement.
                int pageSize = FindSourcePageSize(destinationConnection, firstStepIndex, lastStepIndex, options.SampleRows);
                Execute(destinationConnection, $"PRAGMA main.page_size = {pageSize}");
                // The Application ID and user_version are what EnsureSchema checks when the
                // sidecar is reopened.
                Execute(destinationConnection, $"PRAGMA main.application_id = {ApplicationId}");
                Execute(destinationConnection, $"PRAGMA main.user_version = {SchemaVersion}");
                // No rollback journal and no syncs are kept. A run that throws is cleaned up by
                // the finally block deleting the file, and Finalized stays False until the last
                // step.
                Execute(destinationConnection, "PRAGMA main.journal_mode = OFF");
                Execute(destinationConnection, "PRAGMA main.synchronous = OFF");
                Execute(destinationConnection, "PRAGMA main.auto_vacuum = NONE");
                // The schema and the initial Meta rows, with Finalized False, are committed
                // together before any luggage row is copied.
                using (SqliteTransaction metaTransaction = destinationConnection.BeginTransaction(deferred: true))
                {
                    // Meta holds text pairs only; WITHOUT ROWID keyed by Key gives UpdateMeta's ON
                    // CONFLICT(Key) upsert the unique key it needs.
                    Execute(destinationConnection, $"""
                        CREATE TABLE IF NOT EXISTS main.{MetaTableName} (
                            Key TEXT PRIMARY KEY NOT NULL,
                            Value TEXT NOT NULL
                        ) WITHOUT ROWID
                        """, metaTransaction);
                    // WITHOUT ROWID keyed by StepIndex keeps one row per step in index order, and
                    // the CHECK rejects negative indexes.
                    Execute(destinationConnection, $"""
                        CREATE TABLE IF NOT EXISTS main.{StepLuggageTableName} (
                            StepIndex INTEGER PRIMARY KEY NOT NULL CHECK (StepIndex >= 0),
                            {MillingForceLuggageColumn} BLOB,
                            {LayerMillingEngagementColumn} BLOB
                        ) WITHOUT ROWID
                        """, metaTransaction);
                    // The reader's names for the two luggage columns.
                    Execute(destinationConnection, $"CREATE VIEW IF NOT EXISTS main.mil_force AS SELECT StepIndex AS step_index, {MillingForceLuggageColumn} AS data FROM {StepLuggageTableName}", metaTransaction);
                    Execute(destinationConnection, $"CREATE VIEW IF NOT EXISTS main.mil_engage AS SELECT StepIndex AS step_index, {LayerMillingEngagementColumn} AS data FROM {StepLuggageTableName}", metaTransaction);
                    // AppVersion falls back to "unknown" when the assembly has no version.
                    // ResultCreatedUtc is converted to UTC so Amend can compare it with its own
                    // argument converted the same way.
                    UpdateMeta(
                        destinationConnection,
                        metaTransaction,
                        (SchemaVersionKey, SchemaVersion.ToString(CultureInfo.InvariantCulture)),
                        (AppVersionKey, typeof(SqliteNcLuggageStorage).Assembly.GetName().Version?.ToString() ?? "unknown"),
                        (CreatedUtcKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)),
                        (ResultCreatedUtcKey, resultCreatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)),
                        (FirstStepIndexKey, firstStepIndex.ToString(CultureInfo.InvariantCulture)),
                        (LastStepIndexKey, lastStepIndex.ToString(CultureInfo.InvariantCulture)),
                        (PageSizeKey, pageSize.ToString(CultureInfo.InvariantCulture)),
                        (FinalizedKey, bool.FalseString));
                    metaTransaction.Commit();
                }

                string reserveSummary;
                // reserveSummary and spaceSummary only build the first progress message; they do
                // not affect what is written.
                if (reserveBytes <= 0L)
                {
                    reserveSummary = " No space is reserved.";
                }
                else
                {
                    reserveSummary = $" {reserveBytes:N0} bytes stay reserved.";
                }

                string spaceSummary;
                if (headroom != 0L)
                {
                    // headroom is nonzero only after the tight-space branch ran, and that branch
                    // requires freeBytes, so the null-forgiving access holds.
                    spaceSummary = $"{freeBytes!.Value:N0} bytes are free; the projected luggage needs {headroom:N0} bytes.{reserveSummary}";
                }
                else if (freeBytes is not null)
                {
                    spaceSummary = $"{freeBytes.Value:N0} bytes are free; the source holds {sourceBytes:N0} bytes.{reserveSummary}";
                }
                else
                {
                    spaceSummary = "The destination volume did not report free space.";
                }

                if (progress is not null)
                {
                    MessageUtil.SystemProgressFmt(
                        progress,
                        "NC luggage archive",
                        $"Archiving NC luggage rows {firstStepIndex:N0}-{lastStepIndex:N0} into {destinationPathFull}. {spaceSummary} Page size: {pageSize:N0} bytes.",
                        null);
                }

                // Running totals across chunks. stepsSinceReport counts requested steps, not rows
                // found, so gaps in StepIndex still advance the progress pacing.
                long writtenSteps = 0, forceRows = 0, headerOnlyForceRows = 0, engagementRows = 0, luggageBytes = 0, stepsSinceReport = 0;

                // All chunks share one transaction, so the luggage rows become visible in a single
                // commit; chunking only bounds each statement and paces progress.
                using (SqliteTransaction dataTransaction = destinationConnection.BeginTransaction(deferred: true))
                {
                    using SqliteCommand insertLuggage = destinationConnection.CreateCommand();
                    insertLuggage.Transaction = dataTransaction;
                    // A plain INSERT fails on a duplicate StepIndex. That cannot happen in the
                    // fresh table, since the chunks cover disjoint index ranges.
                    insertLuggage.CommandText = $"""
                        INSERT INTO main.{StepLuggageTableName}(StepIndex, {MillingForceLuggageColumn}, {LayerMillingEngagementColumn})
                        SELECT StepIndex, {MillingForceLuggageColumn}, {LayerMillingEngagementColumn}
                        FROM {SourceAlias}.{StepLuggageTableName}
                        WHERE StepIndex >= $FirstStepIndex AND StepIndex <= $LastStepIndex
                        """;
                    // Despite its name, stepParameter carries the chunk's first index, and
                    // dataParameter carries its last.
                    SqliteParameter stepParameter = insertLuggage.Parameters.Add("$FirstStepIndex", SqliteType.Integer);
                    SqliteParameter dataParameter = insertLuggage.Parameters.Add("$LastStepIndex", SqliteType.Integer);

                    using SqliteCommand insertEvidence = destinationConnection.CreateCommand();
                    insertEvidence.Transaction = dataTransaction;
                    // Tallies are taken from the source over the same bounds the insert just
                    // copied, so they describe exactly the rows that went in. COUNT of a column
                    // counts non-null values. TOTAL(LENGTH(force) <= 8) counts force blobs of at
                    // most 8 bytes as header-only, and nulls add nothing.
                    insertEvidence.CommandText = $"""
                        SELECT
                            COUNT(*),
                            COUNT({MillingForceLuggageColumn}),
                            TOTAL(LENGTH({MillingForceLuggageColumn}) <= 8),
                            COUNT({LayerMillingEngagementColumn}),
                            TOTAL(COALESCE(LENGTH({MillingForceLuggageColumn}), 0) + COALESCE(LENGTH({LayerMillingEngagementColumn}), 0))
                        FROM {SourceAlias}.{StepLuggageTableName}
                        WHERE StepIndex >= $FirstStepIndex AND StepIndex <= $LastStepIndex
                        """;
                    SqliteParameter firstStepParameter = insertEvidence.Parameters.Add("$FirstStepIndex", SqliteType.Integer);
                    SqliteParameter lastStepParameter = insertEvidence.Parameters.Add("$LastStepIndex", SqliteType.Integer);

                    // A ChunkSteps of zero or below becomes 1, so the loop always advances.
                    int chunkSteps = Math.Max(1, options.ChunkSteps);
                    // The loop variable is long, so adding chunkSteps near int.MaxValue cannot
                    // wrap. Example: steps 0 to 100,000 with 65,536 per chunk run as 0–65,535 and
                    // then 65,536–100,000.
                    for (long firstInChunk = firstStepIndex; firstInChunk <= lastStepIndex; firstInChunk += chunkSteps)
                    {
                        // The minus one is there because both chunk bounds are inclusive.
                        long lastInChunk = Math.Min(lastStepIndex, firstInChunk + chunkSteps - 1L);
                        stepParameter.Value = firstInChunk;
                        dataParameter.Value = lastInChunk;
                        insertLuggage.ExecuteNonQuery();
                        firstStepParameter.Value = firstInChunk;
                        lastStepParameter.Value = lastInChunk;
                        using (SqliteDataReader aggregate = insertEvidence.ExecuteReader())
                        {
                            if (aggregate.Read())
                            {
                                writtenSteps += aggregate.GetInt64(0);
                                forceRows += aggregate.GetInt64(1);
                                // TOTAL returns a floating-point value even for counts and sums,
                                // hence GetDouble and the cast back to long.
                                headerOnlyForceRows += (long)aggregate.GetDouble(2);
                                engagementRows += aggregate.GetInt64(3);
                                luggageBytes += (long)aggregate.GetDouble(4);
                            }
                        }

                        stepsSinceReport += lastInChunk - firstInChunk + 1;
                        // No report follows the final chunk; the returned result covers it. With
                        // 1,048,576 steps per report and 65,536-step chunks, a report falls due
                        // every 16 chunks.
                        if (stepsSinceReport >= options.ProgressEverySteps && lastInChunk < lastStepIndex)
                        {
                            // The counter resets even without a progress sink, so the pacing does
                            // not depend on one being present.
                            stepsSinceReport = 0;
                            if (progress is not null)
                            {
                                MessageUtil.SystemProgressFmt(
                                    progress,
                                    "NC luggage archive",
                                    $"Wrote NC luggage sidecar rows into {destinationPathFull}: {writtenSteps:N0} rows of {firstStepIndex:N0}-{lastInChunk:N0}; consumed {elapsed.Elapsed.TotalSeconds:N1} s.",
                                    null);
                            }
                        }
                    }

                    dataTransaction.Commit();
                }

                // The tallies are written after the data commit. With no transaction passed, each
                // key autocommits on its own.
                UpdateMeta(destinationConnection, null,
                    (RowCountKey, writtenSteps.ToString(CultureInfo.InvariantCulture)),
                    (ForceRowsKey, forceRows.ToString(CultureInfo.InvariantCulture)),
                    (HeaderOnlyForceRowsKey, headerOnlyForceRows.ToString(CultureInfo.InvariantCulture)),
                    (EngagementRowsKey, engagementRows.ToString(CultureInfo.InvariantCulture)),
                    (SourceBytesKey, luggageBytes.ToString(CultureInfo.InvariantCulture)),
                    (FinalizedUtcKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
                // Finalized flips to True in its own write only after the tallies and FinalizedUtc
                // are stored, so a header that reads finalized carries its counts. Amend refuses
                // any sidecar still marked False.
                UpdateMeta(destinationConnection, null, (FinalizedKey, bool.TrueString));
                Execute(destinationConnection, "PRAGMA main.optimize");

                // FileBytes is 0 here and is filled in after the connection is disposed.
                result = new NcLuggageArchiveResult(
                    NcLuggageArchiveOutcome.Archived,
                    writtenSteps,
                    forceRows,
                    headerOnlyForceRows,
                    engagementRows,
                    luggageBytes,
                    0,
                    pageSize,
                    elapsed.Elapsed,
                    freeBytes,
                    sourceBytes,
                    headroom,
                    reserveBytes);
            }

            completed = true;
            // The file length is read after the unpooled connection has closed, so it reflects the
            // finished database. Elapsed is restamped to include the close.
            return result with { FileBytes = ApproximateFileBytes(destinationPathFull), Elapsed = elapsed.Elapsed };
        }
        finally
        {
            if (!completed)
            {
                DeleteSidecar(destinationPathFull);
            }
        }
    }

    /// <summary>
    /// Copies the requested step luggage from a result database into an already-finalized
    /// sidecar, overwriting rows that exist and inserting the rest, and keeps its Meta header
    /// in step with the amended rows.
    /// </summary>
    /// <param name="destinationPath">The existing, finalized sidecar database to amend.</param>
    /// <param name="sourcePath">The result database holding the new luggage.</param>
    /// <param name="resultCreatedUtc">The result-creation instant; a mismatch with the
    /// sidecar's recorded value means it does not describe this result, and nothing is merged.</param>
    /// <param name="ranges">
    /// The step ranges whose sidecar rows are (re)written; each range's last index is exclusive.
    /// </param>
    /// <param name="cancellationToken">Cancellation token, polled between chunks of each range.</param>
    /// <param name="options">Chunking options; defaults to <see cref="NcLuggageArchiveOptions.Default"/>.</param>
    /// <returns>
    /// A result with <see cref="NcLuggageAmendResult.Amended"/> false when the merge must not
    /// happen (no, unreadable or un-finalized sidecar, or a result-creation mismatch); otherwise the
    /// amend outcome. Each chunk commits on its own, so a cancelled merge keeps the chunks it finished.
    /// </returns>
    public static NcLuggageAmendResult Amend(
        string destinationPath,
        string sourcePath,
        DateTime resultCreatedUtc,
        IReadOnlyList<(int FirstStepIndex, int LastStepIndex)> ranges,
        CancellationToken cancellationToken,
        NcLuggageArchiveOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(destinationPath);
        ArgumentNullException.ThrowIfNull(sourcePath);
        ArgumentNullException.ThrowIfNull(ranges);
        options ??= NcLuggageArchiveOptions.Default;

        // A ChunkSteps of zero or below becomes 1, so each range loop always advances.
        int chunkSteps = Math.Max(1, options.ChunkSteps);
        string destinationPathFull = Path.GetFullPath(destinationPath);
        if (!File.Exists(destinationPathFull))
        {
            // No sidecar (yet): the caller falls back to the full archive.
            return new NcLuggageAmendResult(false, 0, 0, false);
        }

        string sourcePathFull = Path.GetFullPath(sourcePath);
        // Unlike a missing sidecar, which yields Amended false, a missing source is an error.
        if (!File.Exists(sourcePathFull))
        {
            throw new FileNotFoundException($"The result source database {sourcePathFull} does not exist.", sourcePathFull);
        }

        NcLuggageMeta meta;
        int schemaVersion;
        // ReadWrite mode cannot create the file; its existence was checked above, and EnsureSchema
        // opens the connection itself.
        using (SqliteConnection destination = OpenDatabase(destinationPathFull, SqliteOpenMode.ReadWrite))
        {
            try
            {
                // schemaVersion may be 1 or 2. An older sidecar is upgraded only once a chunk
                // actually changes rows.
                schemaVersion = EnsureSchema(destination, destinationPathFull, null);
                meta = NcLuggageMeta.Read(destination, schemaVersion);
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidCastException)
            {
                return new NcLuggageAmendResult(false, 0, 0, false);
            }

            // Both sides are compared in UTC: Archive stored resultCreatedUtc.ToUniversalTime(),
            // and the argument is converted the same way before the exact comparison.
            if (!meta.Finalized || meta.ResultCreatedUtc is null || meta.ResultCreatedUtc.Value != resultCreatedUtc.ToUniversalTime())
            {
                return new NcLuggageAmendResult(false, 0, 0, false);
            }

            // The source is attached only after validation, so a rejected sidecar never touches
            // it.
            AttachSource(destination, sourcePathFull);

            // One timestamp serves the whole call, so every chunk that changes rows records the
            // same LuggageAmendedUtc.
            string amendedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            long stepsWritten = 0;
            int rangesProcessed = 0;
            bool cancelled = false;
            // Without a complete set of recorded tallies the header is recomputed
            // from the rows once the merge has written anything.
            bool tallyBase = meta.RowCount is not null && meta.ForceRows is not null
                && meta.HeaderOnlyForceRows is not null && meta.EngagementRows is not null && meta.SourceBytes is not null;
            // Deltas accumulate over all chunks, and each chunk writes the recorded base plus the
            // running delta, so the header matches the committed rows after every commit.
            long rowCountDelta = 0, forceRowsDelta = 0, headerOnlyForceRowsDelta = 0, engagementRowsDelta = 0, luggageBytesDelta = 0;
            try
            {
                using SqliteCommand insert = destination.CreateCommand();
                // INSERT OR REPLACE overwrites rows whose StepIndex exists and inserts the rest.
                // The upper bound is exclusive here, unlike in Archive.
                insert.CommandText = $"""
                    INSERT OR REPLACE INTO main.{StepLuggageTableName}(StepIndex, {MillingForceLuggageColumn}, {LayerMillingEngagementColumn})
                    SELECT StepIndex, {MillingForceLuggageColumn}, {LayerMillingEngagementColumn}
                    FROM {SourceAlias}.{StepLuggageTableName}
                    WHERE StepIndex >= $FirstStepIndex AND StepIndex < $LastStepIndex
                    """;
                SqliteParameter firstParameter = insert.Parameters.Add("$FirstStepIndex", SqliteType.Integer);
                SqliteParameter lastParameter = insert.Parameters.Add("$LastStepIndex", SqliteType.Integer);

                using SqliteCommand aggregate = destination.CreateCommand();
                // Counts the destination rows in one chunk. Read before and after the insert
                // inside the same transaction, the difference is what that chunk changed in each
                // tally.
                aggregate.CommandText = $"""
                    SELECT
                        COUNT(*),
                        COUNT({MillingForceLuggageColumn}),
                        TOTAL(LENGTH({MillingForceLuggageColumn}) <= 8),
                        COUNT({LayerMillingEngagementColumn}),
                        TOTAL(COALESCE(LENGTH({MillingForceLuggageColumn}), 0) + COALESCE(LENGTH({LayerMillingEngagementColumn}), 0))
                    FROM main.{StepLuggageTableName}
                    WHERE StepIndex >= $FirstStepIndex AND StepIndex < $LastStepIndex
                    """;
                SqliteParameter aggregateFirstParameter = aggregate.Parameters.Add("$FirstStepIndex", SqliteType.Integer);
                SqliteParameter aggregateLastParameter = aggregate.Parameters.Add("$LastStepIndex", SqliteType.Integer);

                foreach ((int rangeFirst, int rangeLast) in ranges)
                {
                    // Ranges are clamped to the sidecar's recorded span, whose last index is
                    // inclusive, hence the +1. Example: a sidecar of steps 0–999 and a range (900,
                    // 1200) give 900 up to 1000 exclusive, which is 100 steps. A range wholly
                    // outside the span gives first >= last and no chunks.
                    long first = Math.Max(rangeFirst, meta.FirstStepIndex);
                    long last = Math.Min(rangeLast, meta.LastStepIndex + 1L);
                    for (long firstInChunk = first; firstInChunk < last; firstInChunk += chunkSteps)
                    {
                        // Cancellation is checked before each chunk, so a chunk once started
                        // always completes and commits.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            cancelled = true;
                            break;
                        }

                        // Example: first 900, last 1000 and 65,536 per chunk give the single chunk
                        // 900 up to 1000 exclusive.
                        long endInChunk = Math.Min(last, firstInChunk + chunkSteps);
                        using SqliteTransaction transaction = destination.BeginTransaction(deferred: true);
                        // The shared commands are bound to each chunk's new transaction, which the
                        // provider requires while a transaction is open.
                        insert.Transaction = transaction;
                        aggregate.Transaction = transaction;

                        long beforeRowCount = 0, beforeForce = 0, beforeHeader = 0, beforeEngagement = 0, beforeBytes = 0;
                        // Before-values are skipped without a tally base, since the header is
                        // recomputed in full afterwards.
                        if (tallyBase)
                        {
                            (beforeRowCount, beforeForce, beforeHeader, beforeEngagement, beforeBytes) =
                                ReadRangeAggregates(aggregate, aggregateFirstParameter, aggregateLastParameter, firstInChunk, endInChunk);
                        }

                        firstParameter.Value = firstInChunk;
                        lastParameter.Value = endInChunk;
                        // changed is the statement's affected-row count. Zero leaves both the
                        // version and Meta untouched for this chunk.
                        int changed = insert.ExecuteNonQuery();
                        if (changed > 0)
                        {
                            // The version bump commits in the same transaction as the first chunk
                            // that changes rows, so user_version and the Meta SchemaVersion stay
                            // in agreement.
                            if (schemaVersion < SchemaVersion)
                            {
                                Execute(destination, $"PRAGMA main.user_version = {SchemaVersion}", transaction);
                                UpdateMeta(destination, transaction,
                                    (SchemaVersionKey, SchemaVersion.ToString(CultureInfo.InvariantCulture)));
                                schemaVersion = SchemaVersion;
                            }

                            if (tallyBase)
                            {
                                (long afterRowCount, long afterForce, long afterHeader, long afterEngagement, long afterBytes) =
                                    ReadRangeAggregates(aggregate, aggregateFirstParameter, aggregateLastParameter, firstInChunk, endInChunk);
                                // Example: with a recorded RowCount of 1,000, a chunk holding 10
                                // rows before and 15 after adds 5, so Meta gets 1,005. A replaced
                                // row with a shorter blob makes the byte delta negative.
                                rowCountDelta += afterRowCount - beforeRowCount;
                                forceRowsDelta += afterForce - beforeForce;
                                headerOnlyForceRowsDelta += afterHeader - beforeHeader;
                                engagementRowsDelta += afterEngagement - beforeEngagement;
                                luggageBytesDelta += afterBytes - beforeBytes;

                                UpdateMeta(destination, transaction,
                                    (LuggageAmendedUtcKey, amendedUtc),
                                    (RowCountKey, (meta.RowCount!.Value + rowCountDelta).ToString(CultureInfo.InvariantCulture)),
                                    (ForceRowsKey, (meta.ForceRows!.Value + forceRowsDelta).ToString(CultureInfo.InvariantCulture)),
                                    (HeaderOnlyForceRowsKey, (meta.HeaderOnlyForceRows!.Value + headerOnlyForceRowsDelta).ToString(CultureInfo.InvariantCulture)),
                                    (EngagementRowsKey, (meta.EngagementRows!.Value + engagementRowsDelta).ToString(CultureInfo.InvariantCulture)),
                                    (SourceBytesKey, (meta.SourceBytes!.Value + luggageBytesDelta).ToString(CultureInfo.InvariantCulture)));
                            }
                            else
                            {
                                // Without a tally base, only the amend timestamp is written per
                                // chunk; RecomputeTotals fixes the counts after the loop.
                                UpdateMeta(destination, transaction, (LuggageAmendedUtcKey, amendedUtc));
                            }
                        }

                        stepsWritten += changed;
                        transaction.Commit();
                    }

                    // A cancelled range is not counted, so rangesProcessed covers only ranges that
                    // ran to their end.
                    if (cancelled)
                    {
                        break;
                    }

                    rangesProcessed++;
                }

                // Runs once, outside any chunk transaction, whenever rows changed, including after
                // a cancellation, so the header reflects the committed rows.
                if (stepsWritten > 0 && !tallyBase)
                {
                    RecomputeTotals(destination);
                }

                return new NcLuggageAmendResult(true, stepsWritten, rangesProcessed, cancelled);
            }
            finally
            {
                // The finally block runs on every exit after the attach, including cancellation
                // and exceptions thrown from a chunk.
                try
                {
                    Execute(destination, "PRAGMA main.optimize");
                }
                catch (SqliteException)
                {
                    // Optimizing is best effort; the amended rows are already committed.
                }
            }
        }
    }

    private static (long RowCount, long ForceRows, long HeaderOnlyForceRows, long EngagementRows, long LuggageBytes) ReadRangeAggregates(
        SqliteCommand command,
        SqliteParameter firstParameter,
        SqliteParameter lastParameter,
        long first,
        long last)
    {
        // Binds the bounds and reads the five tallies of the shared aggregate command; with no
        // result row all five are zero.
        firstParameter.Value = first;
        lastParameter.Value = last;
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return default;
        }

        return (
            reader.GetInt64(0),
            reader.GetInt64(1),
            (long)reader.GetDouble(2),
            reader.GetInt64(3),
            (long)reader.GetDouble(4));
    }

    /// <summary>
    /// Re-reads the whole sidecar and rewrites the Meta header's row counts and
    /// luggage byte total for a sidecar whose tallies were never recorded.
    /// </summary>
    private static void RecomputeTotals(SqliteConnection connection)
    {
        long rowCount, forceRows, headerOnlyForceRows, engagementRows, luggageBytes;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Computes the same five tallies as the per-chunk queries, but over the whole table
            // with no bounds.
            command.CommandText = $"""
                SELECT
                    COUNT(*),
                    COUNT({MillingForceLuggageColumn}),
                    TOTAL(LENGTH({MillingForceLuggageColumn}) <= 8),
                    COUNT({LayerMillingEngagementColumn}),
                    TOTAL(COALESCE(LENGTH({MillingForceLuggageColumn}), 0) + COALESCE(LENGTH({LayerMillingEngagementColumn}), 0))
                FROM main.{StepLuggageTableName}
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            // If no row comes back, the header is left as it was.
            if (!reader.Read())
            {
                return;
            }

            rowCount = reader.GetInt64(0);
            forceRows = reader.GetInt64(1);
            headerOnlyForceRows = (long)reader.GetDouble(2);
            engagementRows = reader.GetInt64(3);
            luggageBytes = (long)reader.GetDouble(4);
        }

        // No transaction is passed, so each key autocommits separately.
        UpdateMeta(connection, null,
            (RowCountKey, rowCount.ToString(CultureInfo.InvariantCulture)),
            (ForceRowsKey, forceRows.ToString(CultureInfo.InvariantCulture)),
            (HeaderOnlyForceRowsKey, headerOnlyForceRows.ToString(CultureInfo.InvariantCulture)),
            (EngagementRowsKey, engagementRows.ToString(CultureInfo.InvariantCulture)),
            (SourceBytesKey, luggageBytes.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Opens a NC luggage sidecar for typed reads, verifying its layout.</summary>
    public static SqliteNcLuggageReader OpenRead(string databasePath)
    {
        // Construction is handed entirely to SqliteNcLuggageReader, with the path passed
        // unchanged.
        return new SqliteNcLuggageReader(databasePath);
    }

    /// <summary>
    /// Opens and reads the sidecar once when its companion file is present, so that
    /// SQLite settles the companion before the sidecar is used elsewhere.
    /// </summary>
    internal static void SettleSidecar(string destinationPathFull)
    {
        // Only the presence of the third companion file triggers the settle; without it nothing is
        // opened.
        if (!File.Exists(destinationPathFull + CompanionSuffixes[2]))
        {
            return;
        }

        try
        {
            using SqliteConnection connection = OpenDatabase(destinationPathFull, SqliteOpenMode.ReadWrite);
            connection.Open();
            // Reading user_version makes SQLite actually open the file; the value itself is
            // discarded.
            Scalar(connection, "PRAGMA main.user_version");
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Best effort; the sidecar is left as it is.
        }
    }

    internal static NcLuggageMeta ReadMeta(string destinationPath)
    {
        // Unlike Amend, a missing file throws here, and validation failures reach the caller as
        // InvalidDataException.
        string destinationPathFull = Path.GetFullPath(destinationPath);
        if (!File.Exists(destinationPathFull))
        {
            throw new FileNotFoundException($"The NC luggage sidecar {destinationPathFull} does not exist.", destinationPathFull);
        }

        using SqliteConnection connection = OpenDatabase(destinationPathFull, SqliteOpenMode.ReadOnly);
        // ReadOnly mode; EnsureSchema opens the connection and runs no setup SQL.
        int schemaVersion = EnsureSchema(connection, destinationPathFull, null);
        return NcLuggageMeta.Read(connection, schemaVersion);
    }

    /// <summary>Opens the connection and verifies the sidecar's Application ID, schema version and tables.</summary>
    internal static int EnsureSchema(SqliteConnection connection, string destinationPathFull, string? setupSql)
    {
        long applicationId, schemaVersion;
        bool hasTables;
        try
        {
            // The connection is opened here, so callers pass it unopened.
            connection.Open();
            if (setupSql != null)
            {
                // Setup SQL runs after opening and before every check, so its effects apply to the
                // checks below.
                Execute(connection, setupSql);
            }

            applicationId = (long)Scalar(connection, "PRAGMA main.application_id")!;
            schemaVersion = (long)Scalar(connection, "PRAGMA main.user_version")!;
            // Both names must exist as tables, giving a count of exactly 2.
            hasTables = (long)Scalar(connection, $"SELECT COUNT(*) FROM main.sqlite_master WHERE type = 'table' AND name IN ('{MetaTableName}', '{StepLuggageTableName}')")! == 2L;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode is 11 or 26)
        {
            // These two SQLite error codes become InvalidDataException, so Amend treats an
            // unreadable file like any other invalid sidecar. Other SqliteExceptions propagate
            // unchanged.
            throw new InvalidDataException($"{destinationPathFull} is not a valid NC luggage sidecar database: {ex.Message}", ex);
        }

        if (applicationId != ApplicationId)
        {
            throw new InvalidDataException($"{destinationPathFull} has unexpected Application ID {applicationId}; expected {ApplicationId}.");
        }

        // Version 1 is still accepted so older sidecars can be read and then upgraded by Amend;
        // anything newer than SchemaVersion is refused.
        if (schemaVersion is < 1 or > SchemaVersion)
        {
            throw new InvalidDataException($"{destinationPathFull} has unsupported schema version {schemaVersion}; expected 1 to {SchemaVersion}.");
        }

        if (!hasTables)
        {
            throw new InvalidDataException($"{destinationPathFull} lacks the {MetaTableName} or the {StepLuggageTableName} table.");
        }

        return (int)schemaVersion;
    }

    internal static SqliteConnection OpenDatabase(string databasePathFull, SqliteOpenMode mode)
    {
        // Pooling is off, so disposing the connection releases the file at once, and it can then
        // be measured or deleted right away.
        return new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePathFull,
            Mode = mode,
            Pooling = false,
        }.ToString());
    }

    private static void AttachSource(SqliteConnection connection, string sourcePathFull)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The path is bound as a parameter rather than spliced into the SQL text.
        command.CommandText = "ATTACH DATABASE $SourcePath AS src";
        command.Parameters.AddWithValue("$SourcePath", sourcePathFull);
        command.ExecuteNonQuery();
    }

    private static int FindSourcePageSize(SqliteConnection connection, int firstStepIndex, int lastStepIndex, int sampleRows)
    {
        // Samples only rows whose force blob is longer than 8 bytes, which excludes header-only
        // rows and null forces. The first sampleRows of these in step order are averaged; a count
        // of zero or below becomes 1.
        object? averageBytes = Scalar(
            connection,
            $"""
            SELECT AVG(RowBytes)
            FROM (
                SELECT LENGTH({MillingForceLuggageColumn}) + COALESCE(LENGTH({LayerMillingEngagementColumn}), 0) AS RowBytes
                FROM {SourceAlias}.{StepLuggageTableName}
                WHERE StepIndex >= $FirstStepIndex AND StepIndex <= $LastStepIndex
                  AND LENGTH({MillingForceLuggageColumn}) > 8
                ORDER BY StepIndex
                LIMIT $SampleRows
            )
            """,
            ("$FirstStepIndex", firstStepIndex),
            ("$LastStepIndex", lastStepIndex),
            ("$SampleRows", Math.Max(1, sampleRows)));

        // With no qualifying rows, AVG yields NULL and the larger page is used.
        if (averageBytes is null or DBNull)
        {
            return LargePageSize;
        }

        // Example: an average of 3,000 bytes picks 16,384-byte pages and 5,000 bytes picks 4,096.
        // Exactly 4,000 falls to the small page.
        return ToDouble(averageBytes) < LargePageRowBytes
            ? LargePageSize
            : SmallPageSize;
    }

    private static void UpdateMeta(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        params (string Key, string Value)[] rows)
    {
        using SqliteCommand command = connection.CreateCommand();
        // A null transaction makes each upsert autocommit; passing one keeps all the keys inside
        // the caller's commit.
        command.Transaction = transaction;
        // An existing key has its value replaced, so repeated writes of one key keep a single row.
        command.CommandText = $"""
            INSERT INTO main.{MetaTableName}(Key, Value) VALUES ($Key, $Value)
            ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value
            """;
        SqliteParameter key = command.Parameters.Add("$Key", SqliteType.Text);
        SqliteParameter value = command.Parameters.Add("$Value", SqliteType.Text);
        // One prepared command is reused for every pair, and a later duplicate key in the same
        // call wins.
        foreach ((string rowKey, string rowValue) in rows)
        {
            key.Value = rowKey;
            value.Value = rowValue;
            command.ExecuteNonQuery();
        }
    }

    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Callers inside an open transaction pass it, because the provider rejects a command
        // without it while one is pending.
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        using SqliteCommand command = connection.CreateCommand();
        // No transaction is set, so this helper is only used while none is open on the connection.
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        return command.ExecuteScalar();
    }

    private static double ToDouble(object? value)
    {
        // NULL results, such as AVG over no rows, become 0.0.
        return value is null or DBNull ? 0.0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    private static long ApproximateFileBytes(string path)
    {
        try
        {
            // Missing files count as zero, and so do read errors, since the value only feeds
            // estimates and reports.
            return File.Exists(path) ? new FileInfo(path).Length : 0L;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    /// <summary>Removes the sidecar database and its companion files.</summary>
    internal static void DeleteSidecar(string destinationPathFull)
    {
        // The main file is removed first, then each companion, all through DeleteFileQuietly.
        SqliteNcResultStorage.DeleteFileQuietly(destinationPathFull);

        foreach (string suffix in CompanionSuffixes)
        {
            SqliteNcResultStorage.DeleteFileQuietly(destinationPathFull + suffix);
        }
    }
}
