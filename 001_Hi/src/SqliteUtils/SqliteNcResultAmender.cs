/*
 * Rewrites individual step records inside a finished SQLite ncresult export in place, without
 * rebuilding the file. Callers pass step-ordered actual-time amendments or step briefs. CommitRows
 * groups these by bundle row, 1024 steps per row, and loads that row's BLOBs. A per-item apply
 * method then patches single records, and changed bundles are written back compressed, one
 * transaction per bundle. All work shares one connection, a set of prepared commands kept in
 * commands, a serialization MemoryStream and a growable read buffer, all guarded by gate. The
 * constructor must succeed before any amend call; Dispose ends use of the instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Analysis;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

/// <summary>
/// ncresults のバンドル BLOB を直接 UPDATE することで、
/// 既存の SQLite ncresult を差し替えずに StepBrief・ActualTime だけを書き換える。
/// </summary>
/// <remarks>
/// ステップは <see cref="StepsPerBundle"/> 件ごとに 1 つのバンドル行にまとめられており、
/// バンドル行ごとに 1 つのトランザクションで書き戻す。
/// </remarks>
public sealed class SqliteNcResultAmender : IDisposable
{
    // ───── ncresults テーブルの列名 ─────

    /// <summary>バンドルのインデックスの列です。</summary>
    const string ColBundleIndex = "BUNDLE_INDEX";

    /// <summary>ラウンドトリップに使う区分値の列です。</summary>
    const string ColRouteSectionId = "ROUTE_SECTION_ID";

    /// <summary>積算値ブランチ ID の列です。</summary>
    const string ColAccumBranchId = "ACCUM_BRANCH_ID";

    /// <summary>ステップブリーフ BLOB の列です。</summary>
    const string ColStepBriefs = "STEP_BRIEFS";

    /// <summary>実時間バンドル BLOB の列です。</summary>
    const string ColActualTimes = "ACTUAL_TIMES";

    /// <summary>BLOB の符号化方式の列です。</summary>
    const string ColEncoding = "ENCODING";

    /// <summary>符号化前の BLOB の長さの列です。</summary>
    const string ColRawLength = "RAW_LENGTH";

    /// <summary>工程配下ルートの並び順の列です。</summary>
    const string ColSeqRouteIndex = "SEQ_ROUTE_INDEX";

    /// <summary>ステップ番号の列です。</summary>
    const string ColStepIndex = "STEP_INDEX";

    // ───── SQL 文 ─────

    /// <summary>バンドル行を 1 行読み込む SELECT の先頭。この後に BLOB の列名が続く。</summary>
    const string BundleLoadHead = $"SELECT {ColBundleIndex}, {ColRouteSectionId}, {ColAccumBranchId}, ";

    /// <summary>バンドル行を 1 行読み込む SELECT の末尾。</summary>
    const string BundleLoadTail = $" FROM ncresults WHERE {ColBundleIndex} = $bundleIndex;";

    /// <summary>バンドル BLOB を更新する UPDATE の先頭。この後に BLOB の列名が続く。</summary>
    const string BundleUpdateHead = $"UPDATE ncresults SET {ColEncoding} = $encoding, {ColRawLength} = $rawLength, ";

    /// <summary>バンドル BLOB を更新する UPDATE の末尾。</summary>
    const string BundleUpdateTail = $" = $blob WHERE {ColBundleIndex} = $bundleIndex;";

    /// <summary>ステップの区分値を直接更新する UPDATE。</summary>
    const string StepSectionUpdateSql = $"UPDATE ncsteps SET {ColSeqRouteIndex} = $sectionOrder WHERE {ColStepIndex} = $stepIndex;";

    /// <summary>最後に行った修整の状態と時刻を記録する UPDATE。</summary>
    const string AmendStatusUpdateSql = "UPDATE meta SET LAST_AMEND_STATUS = $status, LAST_AMEND_TIME = $time;";

    /// <summary>実時間の修整の状態。スキーマが修整時刻のキーを選ぶのに使う。</summary>
    internal const string ActualTimesAmendStatus = "タイマー情報の追記";

    /// <summary>接続直後に実行する SQL。</summary>
    const string ConnectionSetupSql = "PRAGMA foreign_keys = ON;";

    /// <summary>実時間バンドルの名前です。</summary>
    const string ActualTimesBundleName = "actual-times";

    /// <summary>ステップブリーフ バンドルの名前です。</summary>
    const string StepBriefsBundleName = "step-briefs";

    // ───── バンドル内のステップ記録の構造 ─────

    /// <summary>1 つのバンドル行にまとめられるステップ数です。</summary>
    const int StepsPerBundle = 1024;

    /// <summary>ステップ記録の本体の長さです。</summary>
    const int RecordCoreLength = 117;

    /// <summary>先頭バイトのビット 0 が立っている場合に続くブロックの長さです。</summary>
    const int OptionalBlockLength = 256;

    /// <summary>先頭バイトのビット 2 が立っている場合に続くブロックの長さです。</summary>
    const int ExtendedBlockLength = 56;

    /// <summary>シリアライズした実時間の長さです。</summary>
    const int ActualTimeLength = 20;

    /// <summary>追記済みの実時間の先頭バイトです。</summary>
    const byte ActualTimeMarker = 1;

    /// <summary>ステップ記録本体の直後に置かれるブリーフ区分の先頭バイトです。</summary>
    const int BriefMarker = 2;

    /// <summary>開いている ncresult エクスポート DB の絶対パスです。</summary>
    public string DatabasePath => databasePath;

    /// <summary>開いている ncresult エクスポート DB の絶対パス。</summary>
    private readonly string databasePath;

    /// <summary>更新対象の ncresult エクスポート DB。</summary>
    private readonly SqliteConnection connection;

    /// <summary>実時間バンドル BLOB を読み込むコマンド。</summary>
    private readonly SqliteCommand actualTimesLoadCommand;

    /// <summary>ステップブリーフ バンドル BLOB を読み込むコマンド。</summary>
    private readonly SqliteCommand stepBriefsLoadCommand;

    /// <summary>実時間バンドル BLOB を書き戻すコマンド。</summary>
    private readonly SqliteCommand actualTimesUpdateCommand;

    /// <summary>ステップブリーフ バンドル BLOB を書き戻すコマンド。</summary>
    private readonly SqliteCommand stepBriefsUpdateCommand;

    /// <summary>ステップの区分値を直接更新するコマンド。</summary>
    private readonly SqliteCommand stepSectionUpdateCommand;

    /// <summary>修整の状態と時刻を記録するコマンド。</summary>
    private readonly SqliteCommand amendStatusUpdateCommand;

    /// <summary>実時間・ステップブリーフをシリアライズするためのバッファです。</summary>
    private readonly MemoryStream serializationBuffer = new();

    /// <summary>破棄済みなら <see langword="true"/>。</summary>
    private bool disposed;

    /// <summary>このインスタンスが作成したコマンドの一覧。</summary>
    private readonly List<SqliteCommand> commands = new();

    /// <summary>このインスタンスの排他ロック。</summary>
    private readonly object gate = new();

    /// <summary>バンドル反映用の writer。</summary>
    private readonly BrotliCodec bundleWriter = new();

    /// <summary>バンドル BLOB の読み取り用バッファ。</summary>
    private byte[] bundleReadBuffer = Array.Empty<byte>();

    /// <summary>
    /// 指定した出力ファイルの ncresult エクスポート DB を開きます。
    /// </summary>
    /// <param name="path">ncresult エクスポート DB のパス。</param>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> が <see langword="null"/>。</exception>
    /// <exception cref="FileNotFoundException">ファイルがない場合。</exception>
    /// <exception cref="InvalidOperationException">ファイルを排他的に開けない場合、または完了した ncresult でない場合。</exception>
    /// <remarks>
    /// Windows では FileMode.Open・FileAccess.ReadWrite・FileShare.None で開けることを事前に確認する。
    /// </remarks>
    internal SqliteNcResultAmender(string path)
    {
        // 引数の検証とファイルアクセスの確認を行います。
        if ( path == null )
            throw new ArgumentNullException(nameof(path));
        // The path is made absolute first, so the existence check, the exclusive-open probe, the
        // connection and DatabasePath all refer to the same file.
        string absolutePath = Path.GetFullPath(path);

        if ( !File.Exists(absolutePath) )
            throw new FileNotFoundException($"ファイルが見つかりません: {absolutePath}", absolutePath);

        // On non-Windows systems this probe always returns true, so there only the SQLite open and
        // the header check stand in front of the file.
        if ( !CanWriteWithoutSharing(absolutePath) )
            throw new InvalidOperationException($"ファイルは更新できません（別プロセスが作業中と思われます）: {absolutePath}");

        databasePath = absolutePath;

        connection = SqliteNcResultStorage.CreateConnection(absolutePath, SqliteOpenMode.ReadWrite);
        // Commands created from this connection afterward default to a two-second timeout.
        connection.DefaultTimeout = 2;

        try
        {
            int schemaVersion = SqliteNcResultStorage.ValidateHeader(connection, absolutePath, null);
            ExecuteStatement(ConnectionSetupSql);

            // The finalized check reads meta using the schema version returned by ValidateHeader,
            // so the header must be validated first.
            if ( !NcResultMeta.Of(connection, schemaVersion).Finalized )
                throw new InvalidOperationException($"ファイルは完了した ncresult ではないため更新できません: {absolutePath}");

            // バンドルの読み込み・書き戻し用のコマンドを作成します。
            actualTimesLoadCommand = CreateBundleLoadCommand(ColActualTimes);
            stepBriefsLoadCommand = CreateBundleLoadCommand(ColStepBriefs);
            actualTimesUpdateCommand = CreateBundleUpdateCommand(ColActualTimes);
            stepBriefsUpdateCommand = CreateBundleUpdateCommand(ColStepBriefs);
            // The parameter order given here is the positional order that ApplyStepBrief and
            // CommitTransaction rely on when they set Parameters[0] and Parameters[1].
            stepSectionUpdateCommand = CompileCommand(StepSectionUpdateSql, ("$sectionOrder", SqliteType.Integer), ("$stepIndex", SqliteType.Integer));
            amendStatusUpdateCommand = CompileCommand(AmendStatusUpdateSql, ("$status", SqliteType.Text), ("$time", SqliteType.Text));
        }
        catch
        {
            // エクスポート DB を解放して接続を残さない。
            Cleanup();
            // Cleanup marks the instance disposed and releases the connection and any commands
            // already compiled; the original exception then propagates.
            throw;
        }
    }

    /// <summary>
    /// 指定した ActualTime 修整を NC 結果へ反映します。
    /// </summary>
    /// <param name="amendments">修整内容の一覧。ステップ番号の昇順で並んでいる必要があります。</param>
    /// <param name="cancellationToken">処理を中断するためのトークン。バンドルの区切りで確認されます。</param>
    /// <exception cref="ArgumentNullException"><paramref name="amendments"/> または要素が <see langword="null"/>。</exception>
    /// <exception cref="ArgumentException"><paramref name="amendments"/> のステップ番号が昇順でない場合。</exception>
    /// <exception cref="ObjectDisposedException">インスタンスが破棄済みの場合。</exception>
    /// <exception cref="InvalidDataException">バンドルの内容が想定した形式でない場合。</exception>
    /// <remarks>
    /// 実時間はステップ記録の末尾に追記され、既に追記済みの場合は置き換えられます。
    /// 対応する行が存在しないステップは書き換えません。
    /// </remarks>
    public NcResultAmendResult AmendActualTimes(IEnumerable<NcResultActualTimeAmendment> amendments, CancellationToken cancellationToken = default)
    {
        // Only the sequence itself is null-checked here; null elements and ordering are checked
        // lazily inside CommitRows as the sequence is enumerated.
        if ( amendments == null )
            throw new ArgumentNullException(nameof(amendments));

        // Holding gate for the whole run keeps amendments one at a time on the shared connection,
        // commands and buffers, and makes Dispose wait until the run finishes.
        lock ( gate )
        {
            ThrowIfDisposed();

            // With withBrief false, only the ACTUAL_TIMES BLOB is loaded per bundle; the
            // step-briefs reader in the state stays null.
            return CommitRows(
                amendments,
                static amendment => amendment.StepIndex,
                withBrief: false,
                ActualTimesAmendStatus,
                cancellationToken,
                ApplyActualTimeAmendment);
        }
    }

    /// <summary>
    /// 指定したステップブリーフで NC 結果のステップブリーフを置き換えます。
    /// </summary>
    /// <param name="briefs">置き換えるステップブリーフ。ステップ番号の昇順で並んでいる必要があります。</param>
    /// <param name="cancellationToken">処理を中断するためのトークン。バンドルの区切りで確認されます。</param>
    /// <exception cref="ArgumentNullException"><paramref name="briefs"/> または要素が <see langword="null"/>。</exception>
    /// <exception cref="ArgumentException">シーケンス物理状態が <see langword="null"/> の要素がある場合、またはステップ番号が昇順でない場合。</exception>
    /// <exception cref="ObjectDisposedException">インスタンスが破棄済みの場合。</exception>
    /// <exception cref="InvalidDataException">バンドルの内容が想定した形式でない場合。</exception>
    /// <remarks>
    /// 対応する行が存在しないステップは書き換えません。
    /// </remarks>
    public NcResultAmendResult AmendStepBriefs(IEnumerable<StepBrief> briefs, CancellationToken cancellationToken = default)
    {
        if ( briefs == null )
            throw new ArgumentNullException(nameof(briefs));

        lock ( gate )
        {
            ThrowIfDisposed();

            // With withBrief true, both bundles are loaded per bundle row, and a different status
            // text is written to meta.
            return CommitRows(
                briefs,
                static stepBrief => stepBrief.StepIndex,
                withBrief: true,
                "ステップブリーフの調整",
                cancellationToken,
                ApplyStepBrief);
        }
    }

    /// <summary>
    /// ncresult エクスポート DB を解放します。
    /// </summary>
    public void Dispose()
    {
        lock ( gate )
        {
            // A second Dispose finds disposed already set and returns without doing anything.
            if ( disposed )
                return;

            Cleanup();
        }
    }

    /// <summary>
    /// Enumerates the steps once and opens one transaction per bundle row touched. Step indexes
    /// must be strictly increasing and non-negative, since stopIndex starts at -1. A bundle is
    /// committed when the next step falls into another bundle or when the sequence ends. An
    /// exception thrown mid-bundle rolls back only that bundle; bundles committed earlier stay
    /// committed.
    /// </summary>
    private NcResultAmendResult CommitRows<TStep>(IEnumerable<TStep> source, Func<TStep, int> selector, bool withBrief, string lastApplyStatus, CancellationToken cancellationToken, Action<BundleState, TStep, Tally> apply) where TStep : class
    {
        var tally = new Tally();
        // 記録する修整時刻は処理開始時刻とする。
        var currentStamp = ( statusParam: lastApplyStatus, timeParam: DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) );
        // stopIndex holds the last accepted step index. prevApplied is the applied count at the
        // start of the current bundle and shows whether that bundle changed anything.
        int stopIndex = -1,
            prevApplied = 0;
        bool cancelled = false;
        BundleState state = null;
        SqliteTransaction transaction = null;

        try
        {
            foreach ( var step in source )
            {
                if ( step == null )
                    throw new ArgumentNullException(nameof(source), "ステップブリーフの一覧に null が含まれています。");

                int stepIndex = selector(step);

                // 直前のステップ番号以下のものは受け付けない。
                if ( stepIndex <= stopIndex )
                    throw new ArgumentException($"ステップ番号 {stepIndex} は直前のステップ番号 {stopIndex} 以下のため、ncresult エクスポート DB に修正できません。一覧はステップ番号の昇順、ステップ番号の重複はありません。", nameof(source));
                stopIndex = stepIndex;

                // ステップが属するバンドル行を決定する。
                int bundleIndex = stepIndex / StepsPerBundle;

                // The bundle number is stepIndex / 1024 with integer division; for example, step
                // 2500 falls in bundle 2, which covers steps 2048–3071. Because input is
                // ascending, each bundle is opened at most once.
                if ( state == null || state.transaction != bundleIndex )
                {
                    // 前のバンドル行をコミットする。
                    if ( state != null )
                    {
                        // shouldApply is true only when this bundle raised tally.applied, so
                        // bundles where nothing was applied commit without touching meta.
                        CommitTransaction(state, transaction, tally.applied > prevApplied, currentStamp.statusParam, currentStamp.timeParam);
                        transaction.Dispose();
                        transaction = null;
                        tally.committedTransactions++;
                    }

                    // 中断が要求されていれば、コミット済みの状態で終了する。
                    if ( cancellationToken.IsCancellationRequested )
                    {
                        // Cancellation is checked only here: between bundles, and once before the
                        // first. Whole bundles stay committed and no partial one is left.
                        // transaction is already null at this point, so the final commit is
                        // skipped.
                        cancelled = true;
                        break;
                    }

                    // Microsoft.Data.Sqlite requires a command's Transaction to match the
                    // connection's active transaction. Every compiled command is therefore pointed
                    // at the new one before it is used.
                    transaction = connection.BeginTransaction();

                    foreach ( var command in commands )
                        command.Transaction = transaction;

                    prevApplied = tally.applied;

                    // 次のバンドル行を読み込む。
                    state = new BundleState
                    {
                        transaction = bundleIndex,
                        actualTimes = BindBundle(actualTimesLoadCommand, ActualTimesBundleName, bundleIndex),
                        breifs = withBrief ? BindBundle(stepBriefsLoadCommand, StepBriefsBundleName, bundleIndex) : null
                    };
                }

                // The bundle readers are null when the ncresults row for this bundle is missing;
                // the apply methods then find no record and skip the step.
                apply(state, step, tally);
            }

            // 最後のバンドル行をコミットする。
            if ( transaction != null )
            {
                // An open transaction left here belongs to the last bundle. An empty sequence
                // leaves it null and returns all-zero counts with nothing written.
                CommitTransaction(state, transaction, tally.applied > prevApplied, currentStamp.statusParam, currentStamp.timeParam);
                transaction.Dispose();
                transaction = null;
                tally.committedTransactions++;
            }

            return new NcResultAmendResult(tally.applied, tally.actualTimes, tally.breifs, tally.committedTransactions, cancelled);
        }
        finally
        {
            // A live transaction remains here only when an exception escaped; disposing it without
            // Commit rolls that bundle back. The commands are then detached from any transaction.
            transaction?.Dispose();
            foreach ( var command in commands )
                command.Transaction = null;
        }
    }

    /// <summary>
    /// バンドル行を読み込み、バンドルとして展開します。
    /// </summary>
    /// <param name="command">読み込みコマンド。</param>
    /// <param name="bundleName">バンドルの名前。</param>
    /// <param name="transaction">バンドルのインデックス。</param>
    /// <returns>展開したバンドル。行が存在しない場合は <see langword="null"/>。</returns>
    private BundleReader BindBundle(SqliteCommand command, string bundleName, int transaction)
    {
        // Parameters[0] is $bundleIndex, the only parameter of a load command.
        command.Parameters[0].Value = (long)transaction;

        int routeSectionId,
            accumBranchId,
            caret;
        using ( SqliteDataReader reader = command.ExecuteReader() )
        {
            if ( !reader.Read() )
                return null;
            // Columns follow BundleLoadHead: 0 is the bundle index, 1 the route section id, 2 the
            // accum branch id, and 3 the BLOB column named when the command was built.
            routeSectionId = reader.GetInt32(1);
            accumBranchId = reader.GetInt32( 2 );
            caret = ReadBundle( reader, 3 );
        }

        // The span covers only the first caret bytes of bundleReadBuffer, which may be longer; the
        // next ReadBundle call overwrites that same buffer.
        return BundleReader.Attach(Bundle.Import(bundleName, transaction, routeSectionId, accumBranchId, bundleReadBuffer.AsSpan(0, caret), null));
    }

    /// <summary>
    /// 変更されたバンドルを書き戻します。
    /// </summary>
    /// <param name="state"></param>
    private void CommitIntervals(BundleState state)
    {
        // Each bundle is written only if its reader reports a change; in actual-times runs the
        // step-briefs reader is null and is skipped.
        if ( state.actualTimes?.AnyUpdated() ?? false )
            Execute(actualTimesUpdateCommand, state.actualTimes);
        if ( state.breifs?.AnyUpdated() ?? false )
            Execute(stepBriefsUpdateCommand, state.breifs);
    }

    /// <summary>
    /// バンドルを符号化して更新コマンドを実行します。
    /// </summary>
    /// <param name="command"></param>
    /// <param name="target"></param>
    /// <exception cref="InvalidDataException">更新された行が 1 行でない場合。</exception>
    private void Execute(SqliteCommand command, BundleReader target)
    {
        byte[] bundleBlob = target.ExportArray();
        ReadOnlySpan<byte> binary = bundleWriter.Compress(bundleBlob);

        SqliteParameterCollection parameters = command.Parameters;
        // Positions follow CreateBundleUpdateCommand: ENCODING is set to 1, RAW_LENGTH to the
        // uncompressed export length, and the BLOB column to the bytes compressed by bundleWriter.
        // The bundle index goes in the WHERE clause.
        parameters[0].Value = 1L;
        parameters[1].Value = (long)bundleBlob.Length;
        // ToArray gives the parameter its own copy of the compressed span.
        parameters[2].Value = binary.ToArray();
        parameters[3].Value = (long)target.GetIndex();

        // Exactly one row must change. Any other count throws, and CommitRows' finally then rolls
        // back this bundle's transaction.
        if ( command.ExecuteNonQuery() != 1 )
            throw new InvalidDataException($"ncresult エクスポート DB の更新に失敗しました（バンドルのインデックス: {target.GetIndex()}）。");
    }

    /// <summary>
    /// バンドルを書き戻し、修整があれば状態と時刻を記録してコミットします。
    /// </summary>
    /// <param name="state"></param>
    /// <param name="transaction"></param>
    /// <param name="shouldApply"></param>
    /// <param name="statusText"></param>
    /// <param name="currentTime"></param>
    private void CommitTransaction(BundleState state, SqliteTransaction transaction, bool shouldApply, string statusText, string currentTime)
    {
        // Bundles are written before meta and before Commit, so both changes land in the same
        // transaction, together or not at all.
        CommitIntervals(state);

        if ( shouldApply )
        {
            amendStatusUpdateCommand.Parameters[0].Value = statusText;
            amendStatusUpdateCommand.Parameters[1].Value = currentTime;
            // The meta UPDATE has no WHERE clause, so it sets status and time on every meta row.
            amendStatusUpdateCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Copies one BLOB column into the reusable bundleReadBuffer and returns its byte length; the
    /// buffer itself may be longer than the data.
    /// </summary>
    private int ReadBundle(SqliteDataReader reader, int column)
    {
        using ( Stream values = reader.GetStream(column) )
        {
            long length = values.Length;

            if ( length is < 0 or > int.MaxValue )
                throw new InvalidDataException($"ncresult バンドルの BLOB の長さが不正です: {length}");

            // Growth at least doubles the buffer. For example, a 5000-byte buffer and a 6000-byte
            // BLOB give a 10000-byte buffer. The first read into the empty buffer allocates
            // exactly the BLOB length.
            if ( bundleReadBuffer.Length < length )
                bundleReadBuffer = new byte[Math.Max((int)length, bundleReadBuffer.Length * 2)];

            int read = 0;
            // Stream.Read may return fewer bytes than requested, so reading loops. A chunk of zero
            // or less before length bytes means the stream ended early.
            while ( read < length )
            {
                int chunk = values.Read(bundleReadBuffer, read, (int)length - read);
                if ( chunk <= 0 )
                    throw new InvalidDataException($"ncresult バンドルの BLOB の読み込み長が一致しません（長さ: {length}, 読み込み済み: {read}）。");

                read += chunk;
            }

            return (int)length;
        }
    }

    /// <summary>
    /// Returns whether the file opens for read/write with no sharing. The stream closes at once, so
    /// the probe leaves no lock behind. IOException and UnauthorizedAccessException become false;
    /// other exceptions propagate.
    /// </summary>
    private static bool CanWriteWithoutSharing(string filePath)
    {
        if ( !OperatingSystem.IsWindows() )
            return true;

        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            return false;
        }
    }

    /// <summary>
    /// Builds and prepares a parameterized command, then registers it in commands. CommitRows can
    /// then attach transactions to it, and Cleanup can dispose it. Parameters keep the given order,
    /// which callers rely on when they set values by position.
    /// </summary>
    private SqliteCommand CompileCommand(string sql, params (string, SqliteType)[] parameters)
    {
        var commandSpec = connection.CreateCommand();
        commandSpec.CommandText = sql;

        foreach ( var value in parameters )
        {
            var (name, type) = value;
            commandSpec.Parameters.Add(name, type);
        }

        commandSpec.Prepare();

        commands.Add(commandSpec);
        return commandSpec;
    }

    /// <summary>
    /// For ACTUAL_TIMES the text is SELECT BUNDLE_INDEX, ROUTE_SECTION_ID, ACCUM_BRANCH_ID,
    /// ACTUAL_TIMES FROM ncresults WHERE BUNDLE_INDEX = $bundleIndex;
    /// </summary>
    private SqliteCommand CreateBundleLoadCommand(string blobColumn) => CompileCommand(BundleLoadHead + blobColumn + BundleLoadTail, ("$bundleIndex", SqliteType.Integer));
    /// <summary>
    /// The text sets ENCODING, RAW_LENGTH and the named BLOB column WHERE BUNDLE_INDEX matches,
    /// with four parameters in exactly this order.
    /// </summary>
    private SqliteCommand CreateBundleUpdateCommand(string blobColumn) => CompileCommand(BundleUpdateHead + blobColumn + BundleUpdateTail, ("$encoding", SqliteType.Integer), ("$rawLength", SqliteType.Integer), ("$blob", SqliteType.Blob), ("$bundleIndex", SqliteType.Integer));

    /// <summary>
    /// 結果を返さない SQL 文を実行します。
    /// </summary>
    /// <param name="sql">実行する SQL。</param>
    private void ExecuteStatement(string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        // This command is not added to commands and is disposed on return, so it never has a
        // transaction assigned.
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private void Cleanup()
    {
        // disposed is set first, so after Cleanup starts, amend calls throw
        // ObjectDisposedException and Dispose returns early.
        disposed = true;

        // 各種コマンドを解放します。
        foreach ( var command in commands )
            command.Dispose();
        commands.Clear();

        // 接続を解放します。
        connection.Dispose();

        // バッファを解放します。
        serializationBuffer.Dispose();
        // Dropping the read buffer releases its memory; it regrows only inside ReadBundle, which
        // no longer runs once disposed is set.
        bundleReadBuffer = Array.Empty<byte>();
    }

    private void ThrowIfDisposed()
    {
        if ( disposed )
            throw new ObjectDisposedException(nameof(SqliteNcResultAmender));
    }

    /// <summary>
    /// Applies one actual-time amendment to the step's record in the ACTUAL_TIMES bundle. Steps
    /// without a record are skipped and not counted.
    /// </summary>
    private void ApplyActualTimeAmendment(BundleState state, NcResultActualTimeAmendment amendment, Tally tally)
    {
        // 対応する記録がなければ何もしない。
        byte[] existingTimes = state.actualTimes?.TryGet(amendment.StepIndex);
        if ( existingTimes == null )
            return;

        // 先頭バイトには既知のフラグ（ビット 0～2）のみが許される。
        byte flags = existingTimes[0];
        // Only bits 0–2 of the flag byte may be set; the 0xF8 mask covers bits 3–7.
        if ( ( flags & 0xF8 ) != 0 )
            throw new InvalidDataException($"ncresult のステップ {amendment.StepIndex}（バンドルのインデックス: {state.transaction}）に未知のフラグが含まれているため、更新できませんでした（先頭バイト: {flags:X2}）。");

        // 実時間をシリアライズする。
        serializationBuffer.SetLength(0L);
        using ( var writer = new BinaryWriter( serializationBuffer, Encoding.UTF8, true ) )
            amendment.ActualTime.WriteBin(writer);

        // The fixed length matters because an appended time is later found as the last 20 bytes of
        // the record.
        if ( serializationBuffer.Length != ActualTimeLength )
            throw new InvalidOperationException($"カスタムバイナリー形式の生成時のタイマー情報のサイズが想定外だったため、ncresult エクスポート DB に書き込めませんでした（生成サイズ: {serializationBuffer.Length}, 想定サイズ: {ActualTimeLength}）。");

        // 追記済みの実時間があればそれを除いた長さを求める。
        bool alreadyAugmented = ( flags & 0x02 ) != 0;
        // Bit 1 marks a record that already ends with an actual time; that tail is cut so it is
        // replaced, not appended twice. For example, a 118-byte record with flag 0x00 becomes 138
        // bytes with flag 0x02. Amending it again gives rawLength 118 and keeps 138 bytes.
        int rawLength = alreadyAugmented ? existingTimes.Length - ActualTimeLength : existingTimes.Length;
        // The record must hold at least the flag byte plus the 117-byte core, and an existing tail
        // must begin with ActualTimeMarker.
        if ( rawLength < 1 + RecordCoreLength || ( alreadyAugmented && existingTimes[rawLength] != ActualTimeMarker ) )
            throw new InvalidDataException($"タイマー情報の追記に対応しないバンドル形式のため、ncresult のステップ {amendment.StepIndex}（バンドルのインデックス: {state.transaction}）を更新できませんでした（想定した先頭バイト: {ActualTimeMarker}）。");

        // 記録本体に新たな実時間を接着する。
        var updated = new byte[rawLength + ActualTimeLength];
        Array.Copy(existingTimes, updated, rawLength);
        // GetBuffer reads the stream's internal array without copying; its first 20 bytes are the
        // serialization just checked.
        serializationBuffer.GetBuffer().AsSpan(0, ActualTimeLength).CopyTo(updated.AsSpan(rawLength));
        // Setting bit 1 records that the tail now holds an actual time, which the next amendment
        // of this step relies on.
        updated[0] = (byte)( flags | 0x02 );

        state.actualTimes.Replace(amendment.StepIndex, updated);

        tally.applied++;
        tally.actualTimes++;
    }

    /// <summary>
    /// Applies one step brief in up to three places: SEQ_ROUTE_INDEX in ncsteps, one byte inside
    /// the ACTUAL_TIMES record, and the whole STEP_BRIEFS record. The step counts once as applied
    /// if any of them changed.
    /// </summary>
    private void ApplyStepBrief(BundleState state, StepBrief brief, Tally tally)
    {
        if ( brief.SeqPhysicsState == null )
            throw new ArgumentException($"ステップ {brief.StepIndex} のシーケンス物理状態が null のため、ncresult エクスポート DB に書き込めませんでした。", "briefs");

        // ステップブリーフをシリアライズする。
        serializationBuffer.SetLength(0L);
        using ( var writer = new BinaryWriter( serializationBuffer, Encoding.UTF8, true ) )
        {
            // The milling force brief is written before the physics state. The resulting bytes
            // become both the new step-briefs record and the source of sectionOrder.
            MillingForceBrief.WriteBin(writer, brief.MillingForceBrief);
            brief.SeqPhysicsState.WriteBin(writer);
        }

        byte[] updatedBytes = serializationBuffer.GetBuffer().AsSpan(0, (int)serializationBuffer.Length).ToArray();
        // sectionOrder is the byte at offset 1 of that serialization.
        byte sectionOrder = updatedBytes[1];
        bool updated = false;

        // ステップの区分値を直接更新する。
        stepSectionUpdateCommand.Parameters[0].Value = (long)sectionOrder;
        stepSectionUpdateCommand.Parameters[1].Value = (long)brief.StepIndex;
        // The ncsteps update runs inside the current bundle's transaction, so it rolls back with
        // the bundle if a later step fails.
        if ( stepSectionUpdateCommand.ExecuteNonQuery() != 0 )
        {
            updated = true;
        }

        // 実時間バンドルの記録に含まれる区分値を更新する。
        byte[] breifBytes = state.actualTimes?.TryGet(brief.StepIndex);
        if ( breifBytes != null )
        {
            byte flags = breifBytes[0];

            if ( ( flags & 0xF8 ) != 0 )
                throw new InvalidDataException($"ncresult のステップ {brief.StepIndex}（バンドルのインデックス: {state.transaction}）に未知のフラグが含まれているため、更新できませんでした（先頭バイト: {flags:X2}）。");

            // The brief section starts after the flag byte, the blocks chosen by bits 0 and 2, and
            // the core. Flags 0x00 give 1+117=118; flags 0x05 give 1+256+56+117=430.
            int timerEndExclusive = 1 + ( ( flags & 0x01 ) != 0 ? OptionalBlockLength : 0 ) + ( ( flags & 0x04 ) != 0 ? ExtendedBlockLength : 0 ) + RecordCoreLength;
            // At least three bytes must follow from that offset, the first equal to BriefMarker.
            // The byte at offset +2 receives sectionOrder, for example byte 120 for flags 0x00.
            if ( breifBytes.Length < timerEndExclusive + 3 || breifBytes[timerEndExclusive] != BriefMarker )
                throw new InvalidDataException($"ncresult の ACTUAL_TIMES バンドルに識別できるシーケンス物理状態が含まれていないため、ステップ {brief.StepIndex}（バンドルのインデックス: {state.transaction}）を更新できませんでした（想定したブリーフ区分の先頭: {BriefMarker}）。");

            // Cloning leaves the array returned by TryGet unchanged; Replace stores the modified
            // copy.
            var updatedBundle = (byte[])breifBytes.Clone();
            updatedBundle[timerEndExclusive + 2] = sectionOrder;
            state.actualTimes.Replace(brief.StepIndex, updatedBundle);

            tally.actualTimes++;
            updated = true;
        }

        // ステップブリーフ バンドルに記録があれば置き換える。
        if ( state.breifs?.TryGet(brief.StepIndex) != null )
        {
            state.breifs.Replace(brief.StepIndex, updatedBytes);
            tally.breifs++;
            updated = true;
        }

        // applied counts steps, while actualTimes and breifs count record rewrites, so one step
        // can raise all three.
        if ( updated )
            tally.applied++;
    }

    /// <summary>
    /// 処理中のバンドル行の状態。
    /// </summary>
    private sealed class BundleState
    {
        /// <summary>
        /// バンドルのインデックス。
        /// </summary>
        public int transaction;

        /// <summary>
        /// 実時間バンドル。
        /// </summary>
        public BundleReader actualTimes;

        /// <summary>
        /// ステップブリーフ バンドル。
        /// </summary>
        public BundleReader breifs;
    }

    /// <summary>
    /// 修整処理の件数の集計
    /// </summary>
    private sealed class Tally
    {
        /// <summary>
        /// 修整したステップの個数
        /// </summary>
        public int applied;

        /// <summary>
        /// 実時間バンドルで書き換えた記録の個数
        /// </summary>
        public int actualTimes;

        /// <summary>
        /// ステップブリーフ バンドルで書き換えた記録の個数
        /// </summary>
        public int breifs;

        /// <summary>
        /// コミットしたトランザクションの個数
        /// </summary>
        public int committedTransactions;
    }
}
