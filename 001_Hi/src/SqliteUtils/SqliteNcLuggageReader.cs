/*
 * Opens an existing luggage database file read-only, checks its schema to get an archive revision,
 * reads its metadata, and prepares four integer-parameterized queries on the mil_force and
 * mil_engage tables. Single-step and range lookups go through two generic helpers. These run a
 * prepared command and decode each data blob with BinIoUtil into a MillingForceLuggage or
 * LayerMillingEngagement. One lock covers every query and Dispose, so the shared connection and
 * commands are used by one caller at a time, and any query after Dispose throws
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Hi.Common;
using Hi.Milling.Engagements;
using Hi.MillingForces;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

/// <summary>
/// NCブロック拡張情報を読み取るファイルリーダ
/// </summary>
public sealed class SqliteNcLuggageReader : IDisposable
{
    readonly SqliteConnection _connection;
    readonly SqliteCommand _millingForceLuggageCommand;
    readonly SqliteCommand _layerMillingEngagementCommand;
    readonly SqliteCommand _millingForceLuggagesCommand;
    readonly SqliteCommand _layerMillingEngagementsCommand;
    bool IsDisposed;
    readonly string _databasePath;
    readonly NcLuggageMeta _meta;
    /// <summary>
    /// The single lock for the shared connection and prepared commands, whose parameter values are
    /// overwritten on every query, and for the IsDisposed flag.
    /// </summary>
    readonly object SyncRoot = new object();

    #region コンストラクタ

    /// <summary>
    /// ファイルを読み取り専用モードで開く
    /// </summary>
    /// <param name="luggagePath">NCブロック拡張情報ファイル</param>
    internal SqliteNcLuggageReader(string luggagePath)
    {
        ArgumentNullException.ThrowIfNull(luggagePath);
        // The path is made absolute first, so the FileNotFoundException message and DatabasePath
        // both show the full path.
        string fullLuggagePath = Path.GetFullPath(luggagePath);
        if (!File.Exists(fullLuggagePath))
        {
            throw new FileNotFoundException(
                "拡張情報ファイルが見つかりません: " + fullLuggagePath,
                fullLuggagePath);
        }

        _databasePath = fullLuggagePath;
        _connection = SqliteNcLuggageStorage.OpenDatabase(fullLuggagePath, SqliteOpenMode.ReadOnly);

        try
        {
            // The revision returned here is passed to NcLuggageMeta.Read.
            int archiveRevision = SqliteNcLuggageStorage.EnsureSchema(
                _connection,
                fullLuggagePath,
                null);
            _meta = NcLuggageMeta.Read(_connection, archiveRevision);
            _millingForceLuggageCommand = Prepare(
                "SELECT data FROM mil_force WHERE step_index = @stepIndex;",
                "@stepIndex");
            _layerMillingEngagementCommand = Prepare(
                "SELECT data FROM mil_engage WHERE step_index = @stepIndex;",
                "@stepIndex");
            // Range queries are half-open and sorted by step: beginIndex 10 and endIndex 13 return
            // rows for steps 10, 11 and 12 only.
            _millingForceLuggagesCommand = Prepare(
                "SELECT step_index, data FROM mil_force " +
                "WHERE step_index >= @beginIndex AND step_index < @endIndex " +
                "ORDER BY step_index;",
                "@beginIndex",
                "@endIndex");
            _layerMillingEngagementsCommand = Prepare(
                "SELECT step_index, data FROM mil_engage " +
                "WHERE step_index >= @beginIndex AND step_index < @endIndex " +
                "ORDER BY step_index;",
                "@beginIndex",
                "@endIndex");
        }
        catch
        {
            // If schema checking, metadata reading or any Prepare fails, the connection and the
            // commands created so far are released before the exception is rethrown unchanged.
            // Commands not yet assigned are still null, which DisposeResources skips through its
            // null-conditional calls.
            DisposeResources();
            throw;
        }
    }

    #endregion

    /// <summary>
    /// NCブロック拡張情報ファイルのフルパス
    /// </summary>
    public string DatabasePath
    {
        get { return _databasePath; }
    }

    /// <summary>
    /// NCブロック拡張情報ファイルのメタデータ
    /// </summary>
    public NcLuggageMeta Meta
    {
        get { return _meta; }
    }

    #region データ取得

    /// <summary>
    /// 指定ステップのNCブロック拡張データが存在するかを取得する
    /// </summary>
    /// <param name="stepIndex">ステップ番号</param>
    /// <param name="luggage">取得したNCブロック拡張データ</param>
    /// <returns>NCブロック拡張データが存在すれば真</returns>
    public bool TryGetMillingForceLuggage(int stepIndex, out MillingForceLuggage luggage)
    {
        return TryReadLuggage(
            _millingForceLuggageCommand,
            stepIndex,
            static data => BinIoUtil.GetWithReader(static reader => new MillingForceLuggage(reader), data),
            out luggage);
    }

    /// <summary>
    /// Same lookup as TryGetMillingForceLuggage, but against mil_engage, decoded by
    /// LoadLayerMillingEngagement.
    /// </summary>
    public bool TryGetLayerMillingEngagement(int stepIndex, out LayerMillingEngagement engagement)
    {
        return TryReadLuggage(
            _layerMillingEngagementCommand,
            stepIndex,
            LoadLayerMillingEngagement,
            out engagement);
    }

    /// <summary>
    /// 指定範囲のNCブロック拡張データを、ステップ番号を添字とした辞書で取得する
    /// </summary>
    /// <param name="beginIndex">開始ステップ番号</param>
    /// <param name="endIndex">終了ステップ番号（含まない）</param>
    /// <returns>ステップ番号をキーとしたNCブロック拡張データ
    /// データがないステップはnullになる</returns>
    public Dictionary<int, MillingForceLuggage?> FindMillingForceLuggages(int beginIndex, int endIndex)
    {
        return ReadLuggages(
            _millingForceLuggagesCommand,
            beginIndex,
            endIndex,
            static data => BinIoUtil.GetWithReader(static reader => new MillingForceLuggage(reader), data));
    }

    /// <summary>
    /// Same range read as FindMillingForceLuggages, but against mil_engage.
    /// </summary>
    public Dictionary<int, LayerMillingEngagement?> FindLayerMillingEngagements(int beginIndex, int endIndex)
    {
        return ReadLuggages(
            _layerMillingEngagementsCommand,
            beginIndex,
            endIndex,
            LoadLayerMillingEngagement);
    }

    bool TryReadLuggage<TLuggage>(
        SqliteCommand command,
        int stepIndex,
        Func<byte[], TLuggage?> load,
        out TLuggage? luggage)
        where TLuggage : class
    {
        lock (SyncRoot)
        {
            ThrowIfDisposed();
            // The value is written into the shared prepared command, which is why this runs inside
            // the lock.
            command.Parameters["@stepIndex"].Value = stepIndex;
            using SqliteDataReader reader = command.ExecuteReader();
            // False means no row for the step. Only the first row is read, so any further rows
            // with the same step_index are ignored.
            if (!reader.Read())
            {
                luggage = null;
                return false;
            }

            // A row whose data column is NULL still returns true, but with a null luggage. Callers
            // must check both the result and the value.
            luggage = reader.IsDBNull(0) ? null : load(reader.GetFieldValue<byte[]>(0));
            return true;
        }
    }

    Dictionary<int, TLuggage?> ReadLuggages<TLuggage>(
        SqliteCommand command,
        int beginIndex,
        int endIndex,
        Func<byte[], TLuggage?> load)
        where TLuggage : class
    {
        lock (SyncRoot)
        {
            ThrowIfDisposed();
            var luggages = new Dictionary<int, TLuggage?>();
            // An empty or inverted range, such as 5 to 5 or 7 to 3, returns an empty dictionary
            // without running the query.
            if (endIndex <= beginIndex) return luggages;

            command.Parameters["@beginIndex"].Value = beginIndex;
            command.Parameters["@endIndex"].Value = endIndex;
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Only steps that have a row become keys, and steps with no row are absent. A row
                // with NULL data maps to null. If a step_index appeared twice, the later row would
                // overwrite the earlier one.
                luggages[reader.GetInt32(0)] = reader.IsDBNull(1)
                    ? null
                    : load(reader.GetFieldValue<byte[]>(1));
            }
            return luggages;
        }
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// ファイルを閉じる
    /// </summary>
    public void Dispose()
    {
        lock (SyncRoot)
        {
            // Repeated Dispose calls do nothing after the first.
            if (IsDisposed) return;
            IsDisposed = true;
            DisposeResources();
        }
    }

    #endregion

    void ThrowIfDisposed()
    {
        if (IsDisposed) throw new ObjectDisposedException(nameof(SqliteNcLuggageReader));
    }

    /// <summary>
    /// Each named parameter is registered as an Integer and the SQL is compiled once. Callers set
    /// only the Value before each run. This needs _connection to be assigned already.
    /// </summary>
    SqliteCommand Prepare(string sql, params string[] integerParameters)
    {
        SqliteCommand command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (string parameter in integerParameters)
        {
            command.Parameters.Add(parameter, SqliteType.Integer);
        }
        command.Prepare();
        return command;
    }

    void DisposeResources()
    {
        // The commands are disposed before the connection they were created from.
        _millingForceLuggageCommand?.Dispose();
        _layerMillingEngagementCommand?.Dispose();
        _millingForceLuggagesCommand?.Dispose();
        _layerMillingEngagementsCommand?.Dispose();
        _connection.Dispose();
    }
    /// <summary>
    /// One static decoder is shared by both the single and the range engagement reads, so both
    /// decode the blob the same way.
    /// </summary>
    static readonly Func<byte[], LayerMillingEngagement?> LoadLayerMillingEngagement =
        data => BinIoUtil.GetWithReader(reader => new LayerMillingEngagement(reader), data);
}
