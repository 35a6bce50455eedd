/*
 * Defines the file format of an NC result database and the checks for opening and finalizing one.
 * Its constants fix chunk sizes, table names and Meta keys. The DDL list builds base tables plus
 * views and triggers, so the writer, reader and amender each use their own names over the same
 * rows in ncresults, node_attach_table and the other tables. Every connection comes from
 * CreateConnection with pooling off. ReadMeta and TryFinalize pass that connection through
 * ValidateHeader and then NcResultMeta.Of, and TryFinalize adds its own checks before it runs the
 * finalizing statement and deletes the sidecar files.
 */
namespace Hi.SqliteUtils;

using System;
using System.IO;
using Hi.Common.PathUtils;
using Microsoft.Data.Sqlite;

/// <summary>结果库文件格式：区块大小常量、表名、元数据键、打开校验与定稿。
/// 本组件自有键值表 Meta 记完成标志与各类计数。</summary>
public static class SqliteNcResultStorage
{
	/// <summary>每个步块装的步数。</summary>
	public const int StepsPerChunk = 1024;

	/// <summary>一块装的指令段数。</summary>
	public const int PiecesPerChunk = 256;

	/// <summary>指令段块的原始字节上限。</summary>
	public const int PieceChunkRawBytes = 4 * 1024 * 1024;

	/// <summary>已解码块缓存的块数。</summary>
	public const int LruChunks = 8;

	/// <summary>应用标记，打开时校验以免把别的库当成结果库。</summary>
	public const uint ApplicationId = 1214860882u;

	/// <summary>当前格式版本；打开时校验以免把更新格式的库当成本版支持。</summary>
	public const int SchemaVersion = 4;

	/// <summary>
	/// The DDL creates this as a key/value table; its extra LAST_AMEND_STATUS and LAST_AMEND_TIME
	/// columns drive the Meta_amended trigger.
	/// </summary>
	public const string MetaTableName = "Meta";

	public const string NcFileTableName = "NcFile";

	public const string MatrixPoolTableName = "MatrixPool";

	/// <summary>
	/// The DDL creates this as a base table keyed by step_index, and the machining_zero,
	/// machining_batch and ncsteps views read from it.
	/// </summary>
	public const string MachiningStepTableName = "MachiningStep";

	public const string StepChunkTableName = "StepChunk";

	/// <summary>
	/// In the DDL this name is a view over ncresults; inserting into it upserts ACCUM_BRANCH_ID,
	/// STEP_BRIEFS, ENCODING and RAW_LENGTH for the chunk_key row.
	/// </summary>
	public const string StepBriefChunkTableName = "StepBriefChunk";

	/// <summary>
	/// The DDL creates this one as a real table, which the machining_cl_strip view renames for
	/// readers.
	/// </summary>
	public const string ClStripPosChunkTableName = "ClStripPosChunk";

	public const string NodeAttachChunkTableName = "NodeAttachChunk";

	/// <summary>指令段的索引表名。</summary>
	public const string SyntaxPieceIndexTableName = "SyntaxPieceIndex";

	/// <summary>指令段的块表名。</summary>
	public const string SyntaxPieceChunkTableName = "SyntaxPieceChunk";

	/// <summary>
	/// The Meta row with this key is the one that fires Meta_amended. Setting its LAST_AMEND_TIME
	/// writes that time into a separate Meta row, keyed by ActualTimesAmendedUtcKey or
	/// BriefsAmendedUtcKey.
	/// </summary>
	internal const string SchemaVersionKey = "SchemaVersion";

	/// <summary>定稿后删除的附属文件后缀。</summary>
	internal static readonly string[] SidecarSuffixes = new[] { ala.atx.bv(), ala.atx.cE(), ala.atx.Cr() };

	/// <summary>
	/// Holds twelve fixed SQL strings; four of them are built by FormatStatement from a table name.
	/// </summary>
	internal static readonly string[] MaintenanceStatements = new[]
	{
		ala.atx.dd(),
		ala.atx.dE(),
		ala.atx.de(),
		ala.atx.dF(),
		ala.atx.df(),
		FormatStatement(ala.atx.cg()),
		FormatStatement(ala.atx.cH()),
		FormatStatement(ala.atx.DC()),
		FormatStatement(ala.atx.DJ()),
		ala.atx.dG(),
		ala.atx.dg(),
		ala.atx.dH()
	};

	/// <summary>
	/// The tables the writer fills, and the names the reader and the amender use for the same data.
	/// Step and brief chunks live in ncresults (one row per chunk index, updated in place by the amender;
	/// ROUTE_SECTION_ID and ACCUM_BRANCH_ID hold the raw lengths of ACTUAL_TIMES and STEP_BRIEFS); node
	/// attachments live in node_attach_table. The writer's chunk names are views that insert there; the
	/// reader's names are views over the writer's tables. A bundle without one of its blobs holds an
	/// empty blob there, which the amender reads as a bundle without records.
	/// </summary>
	internal static readonly string[] _TableDdls = new[]
	{
		"CREATE TABLE Meta(Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL, LAST_AMEND_STATUS TEXT, LAST_AMEND_TIME TEXT);",
		"CREATE TABLE Mat4d(id INTEGER PRIMARY KEY, mat44d BLOB NOT NULL UNIQUE);",
		"CREATE TABLE MachiningStep(step_index INTEGER PRIMARY KEY, piece_index INTEGER, tool_id INTEGER NOT NULL, is_touch_cutting INTEGER NOT NULL, "
			+ "milling_force_brief_tag INTEGER NOT NULL, is_rapid INTEGER NOT NULL, end_time_ticks INTEGER NOT NULL, sentence_index INTEGER, "
			+ "programzero_to_workpiececoordinate_mat4d_id INTEGER NOT NULL REFERENCES Mat4d(id), workpiececoordinate_to_programzero_mat4d_id INTEGER NOT NULL REFERENCES Mat4d(id));",
		"CREATE TABLE ncresults(BUNDLE_INDEX INTEGER PRIMARY KEY, ROUTE_SECTION_ID INTEGER NOT NULL DEFAULT 0, ACCUM_BRANCH_ID INTEGER NOT NULL DEFAULT 0, "
			+ "ACTUAL_TIMES BLOB NOT NULL DEFAULT x'', STEP_BRIEFS BLOB NOT NULL DEFAULT x'', ENCODING INTEGER NOT NULL DEFAULT 1, RAW_LENGTH INTEGER NOT NULL DEFAULT 0);",
		"CREATE TABLE ClStripPosChunk(chunk_key INTEGER PRIMARY KEY, first_index INTEGER NOT NULL, record_count INTEGER NOT NULL, codec INTEGER NOT NULL, raw_length INTEGER NOT NULL, payload BLOB NOT NULL);",
		"CREATE TABLE node_attach_table(chunk_index INTEGER PRIMARY KEY, first_index INTEGER NOT NULL, record_count INTEGER NOT NULL, final_index INTEGER NOT NULL, source_length INTEGER NOT NULL, payload BLOB NOT NULL);",
		"CREATE TABLE SyntaxChunk(sparse_key INTEGER PRIMARY KEY, first_sparse_id INTEGER NOT NULL, record_count INTEGER NOT NULL, codec INTEGER NOT NULL, raw_length INTEGER NOT NULL, payload BLOB NOT NULL);",
		"CREATE TABLE SyntaxPiece(program_piece_id INTEGER NOT NULL, file_line_index INTEGER, idx_in_file INTEGER, sentence_index INTEGER NOT NULL, sparse_key INTEGER NOT NULL, "
			+ "sparse_id INTEGER NOT NULL, snapshot_payload_length INTEGER NOT NULL, json_utf8_length INTEGER, block_text TEXT);",
		"CREATE INDEX SyntaxPiece_piece ON SyntaxPiece(program_piece_id);",
		"CREATE INDEX SyntaxPiece_line ON SyntaxPiece(file_line_index, idx_in_file);",
		"CREATE TABLE FileLineIndex(file_line_index INTEGER PRIMARY KEY, nc_file_path TEXT NOT NULL);",
		"CREATE TABLE StepLuggage(StepIndex INTEGER PRIMARY KEY NOT NULL CHECK (StepIndex >= 0), MillingForceLuggageData BLOB, LayerMillingEngagementData BLOB) WITHOUT ROWID;",
		// The writer's chunk tables.
		"CREATE VIEW MachiningStepChunk AS SELECT BUNDLE_INDEX AS chunk_key, 0 AS first_index, 0 AS record_count, ENCODING AS codec, ROUTE_SECTION_ID AS raw_length, ACTUAL_TIMES AS payload FROM ncresults;",
		"CREATE TRIGGER MachiningStepChunk_insert INSTEAD OF INSERT ON MachiningStepChunk BEGIN "
			+ "INSERT INTO ncresults(BUNDLE_INDEX, ROUTE_SECTION_ID, ACTUAL_TIMES, ENCODING, RAW_LENGTH) VALUES (NEW.chunk_key, NEW.raw_length, NEW.payload, NEW.codec, NEW.raw_length) "
			+ "ON CONFLICT(BUNDLE_INDEX) DO UPDATE SET ROUTE_SECTION_ID = excluded.ROUTE_SECTION_ID, ACTUAL_TIMES = excluded.ACTUAL_TIMES, ENCODING = excluded.ENCODING, RAW_LENGTH = excluded.RAW_LENGTH; END;",
		"CREATE VIEW StepBriefChunk AS SELECT BUNDLE_INDEX AS chunk_key, 0 AS first_index, 0 AS record_count, ENCODING AS codec, ACCUM_BRANCH_ID AS raw_length, STEP_BRIEFS AS payload FROM ncresults;",
		"CREATE TRIGGER StepBriefChunk_insert INSTEAD OF INSERT ON StepBriefChunk BEGIN "
			+ "INSERT INTO ncresults(BUNDLE_INDEX, ACCUM_BRANCH_ID, STEP_BRIEFS, ENCODING, RAW_LENGTH) VALUES (NEW.chunk_key, NEW.raw_length, NEW.payload, NEW.codec, NEW.raw_length) "
			+ "ON CONFLICT(BUNDLE_INDEX) DO UPDATE SET ACCUM_BRANCH_ID = excluded.ACCUM_BRANCH_ID, STEP_BRIEFS = excluded.STEP_BRIEFS, ENCODING = excluded.ENCODING, RAW_LENGTH = excluded.RAW_LENGTH; END;",
		"CREATE VIEW NodeAttachmentChunk AS SELECT chunk_index AS chunk_key, first_index, record_count, final_index AS codec, source_length AS raw_length, payload FROM node_attach_table;",
		"CREATE TRIGGER NodeAttachmentChunk_insert INSTEAD OF INSERT ON NodeAttachmentChunk BEGIN "
			+ "INSERT INTO node_attach_table(chunk_index, first_index, record_count, final_index, source_length, payload) VALUES (NEW.chunk_key, NEW.first_index, NEW.record_count, NEW.codec, NEW.raw_length, NEW.payload); END;",
		// The amender's names: the updated blob's raw length, the brief tag of a step, and the amend time per kind.
		"CREATE TRIGGER ncresults_actual_times AFTER UPDATE OF ACTUAL_TIMES ON ncresults BEGIN UPDATE ncresults SET ROUTE_SECTION_ID = NEW.RAW_LENGTH WHERE BUNDLE_INDEX = NEW.BUNDLE_INDEX; END;",
		"CREATE TRIGGER ncresults_step_briefs AFTER UPDATE OF STEP_BRIEFS ON ncresults BEGIN UPDATE ncresults SET ACCUM_BRANCH_ID = NEW.RAW_LENGTH WHERE BUNDLE_INDEX = NEW.BUNDLE_INDEX; END;",
		"CREATE VIEW ncsteps AS SELECT step_index AS STEP_INDEX, milling_force_brief_tag AS SEQ_ROUTE_INDEX FROM MachiningStep;",
		"CREATE TRIGGER ncsteps_update INSTEAD OF UPDATE OF SEQ_ROUTE_INDEX ON ncsteps BEGIN UPDATE MachiningStep SET milling_force_brief_tag = NEW.SEQ_ROUTE_INDEX WHERE step_index = OLD.STEP_INDEX; END;",
		$"CREATE TRIGGER Meta_amended AFTER UPDATE OF LAST_AMEND_TIME ON Meta WHEN NEW.Key = '{SchemaVersionKey}' BEGIN INSERT OR REPLACE INTO Meta(Key, Value) VALUES ("
			+ $"CASE NEW.LAST_AMEND_STATUS WHEN '{SqliteNcResultAmender.ActualTimesAmendStatus}' THEN '{ActualTimesAmendedUtcKey}' ELSE '{BriefsAmendedUtcKey}' END, NEW.LAST_AMEND_TIME); END;",
		// The reader's names.
		"CREATE VIEW machining_zero AS SELECT step_index, piece_index AS piece_id, tool_id AS file_id, is_touch_cutting AS is_finished, milling_force_brief_tag AS machine_path, "
			+ "is_rapid AS collision_checked, end_time_ticks AS machine_mov, sentence_index AS machine_error, programzero_to_workpiececoordinate_mat4d_id AS path_matrix_id, "
			+ "workpiececoordinate_to_programzero_mat4d_id AS legs_matrix_id FROM MachiningStep;",
		"CREATE VIEW machining_batch AS SELECT m.step_index AS machining_batch_id, (SELECT s.block_text FROM SyntaxPiece s WHERE s.program_piece_id = m.piece_index LIMIT 1) AS ncblock FROM MachiningStep m;",
		"CREATE VIEW machining_step AS SELECT BUNDLE_INDEX AS chunk_index, ROUTE_SECTION_ID AS source_length, ENCODING AS final_index, ACTUAL_TIMES AS payload FROM ncresults WHERE length(ACTUAL_TIMES) > 0;",
		"CREATE VIEW machining_brief AS SELECT BUNDLE_INDEX AS chunk_index, ACCUM_BRANCH_ID AS source_length, ENCODING AS final_index, STEP_BRIEFS AS payload FROM ncresults WHERE length(STEP_BRIEFS) > 0;",
		"CREATE VIEW machining_cl_strip AS SELECT chunk_key AS chunk_index, raw_length AS source_length, codec AS final_index, payload FROM ClStripPosChunk;",
		"CREATE VIEW machining_edge AS SELECT 0 AS id, max(chunk_index) AS node_real_timediff FROM node_attach_table;",
		"CREATE VIEW program_zero_legs AS SELECT id AS matrix_id, mat44d AS matrix FROM Mat4d;",
		"CREATE VIEW file_data AS SELECT sparse_key AS file_id, raw_length AS source_length, codec AS final_index, payload FROM SyntaxChunk;",
		"CREATE VIEW nc_file AS SELECT file_line_index AS file_id, nc_file_path AS file_path FROM FileLineIndex;",
		"CREATE VIEW file_forms AS SELECT p.program_piece_id AS id, p.sparse_key AS batch_ref, coalesce(p.idx_in_file, -1) AS line_index, p.snapshot_payload_length AS begin_col, "
			+ "p.sentence_index AS end_col, p.json_utf8_length AS sentence_piece, coalesce(p.file_line_index, -1) AS file_index, f.nc_file_path AS file_path "
			+ "FROM SyntaxPiece p LEFT JOIN FileLineIndex f ON f.file_line_index = p.file_line_index;",
	};

	/// <summary>写出本库的应用版本键。</summary>
	internal const string AppVersionKey = "AppVersion";

	/// <summary>来源文件名键。</summary>
	internal const string NcNameKey = "NcName";

	/// <summary>创建时刻（世界时）键。</summary>
	internal const string CreatedUtcKey = "CreatedUtc";

	internal const string FinalizedKey = "Finalized";

	internal const string FinalizedUtcKey = "FinalizedUtc";

	internal const string PlayCompletedKey = "PlayCompleted";

	internal const string StepCountKey = "StepCount";

	internal const string PositionCountKey = "PositionCount";

	internal const string PieceCountKey = "PieceCount";

	internal const string BriefCountKey = "BriefCount";

	internal const string WctRelPathKey = "WctRelPath";

	internal const string WctSha256Key = "WctSha256";

	/// <summary>
	/// Meta_amended writes the amend time under this key only when LAST_AMEND_STATUS equals
	/// SqliteNcResultAmender.ActualTimesAmendStatus.
	/// </summary>
	internal const string ActualTimesAmendedUtcKey = "ActualTimesAmendedUtc";

	/// <summary>
	/// Meta_amended falls to this key for any other status. A null LAST_AMEND_STATUS matches no
	/// WHEN branch, so it also lands here.
	/// </summary>
	internal const string BriefsAmendedUtcKey = "BriefsAmendedUtc";

	internal const string NodeAttachCountKey = "NodeAttachCount";

	/// <summary>「打开失败因版本过新」的附加数据键，值为库的格式版本。</summary>
	public const string NewerSchemaVersionDataKey = "Hi.SqliteUtils.NcResult.NewerSchemaVersion";

	/// <summary>
	/// The table name is joined in as-is with no quoting, so it must already be a valid SQL
	/// identifier.
	/// </summary>
	private static string FormatStatement(string tableName)
	{
		return ala.atx.Dx() + tableName + ala.atx.DY();
	}

	/// <summary>创建新的区块写入器。</summary>
	public static SqliteNcResultWriter Create(string databasePath, string ncName) => new(databasePath, ncName);

	/// <summary>只读打开结果库。</summary>
	public static SqliteNcResultReader OpenRead(string databasePath) => new(databasePath);

	/// <summary>只读打开结果库并读取其元数据。</summary>
	internal static NcResultMeta ReadMeta(string databasePath)
	{
		// Resolving to a full path first means both the FileNotFoundException and the header
		// errors name the absolute path.
		string fullPath = Path.GetFullPath(databasePath);
		if (!File.Exists(fullPath))
		{
			throw new FileNotFoundException(ala.atx.ce() + fullPath + ala.atx.bm(), fullPath);
		}

		// Opens read-only with no setup SQL. The connection is disposed on return, so the returned
		// metadata can't depend on it staying open.
		using (SqliteConnection connection = CreateConnection(fullPath, SqliteOpenMode.ReadOnly))
		{
			int schemaVersion = ValidateHeader(connection, fullPath, null);
			return NcResultMeta.Of(connection, schemaVersion);
		}
	}

	/// <summary>打开已有区块来原地补记。</summary>
	public static SqliteNcResultAmender OpenWrite(string databasePath) => new(databasePath);

	/// <summary>校验后定稿结果库并删除附属文件；不满足条件时返回 false。</summary>
	public static bool TryFinalize(string databasePath)
	{
		// A null path throws here. The method returns false only for an existing file that fails a
		// check.
		if (databasePath == null)
		{
			throw new ArgumentNullException(ala.atx.bl());
		}

		string d = Path.GetFullPath(databasePath);
		if (!File.Exists(d))
		{
			throw new FileNotFoundException(ala.atx.ce() + d + ala.atx.bm(), d);
		}

		// Opens read-write so that the finalizing statement can run later on this same connection.
		using (SqliteConnection connection = CreateConnection(d, SqliteOpenMode.ReadWrite))
		{
			// Each command waits at most two seconds. A database held by another connection then
			// surfaces as a SqliteException, which the catches below turn into false.
			connection.DefaultTimeout = 2;
			int schemaVersion;
			NcResultMeta meta;
			try
			{
				// Only a SqliteException yields false here. An InvalidDataException from
				// ValidateHeader (wrong id, newer or invalid version, missing marker, corrupt
				// file) propagates to the caller.
				schemaVersion = ValidateHeader(connection, d, null);
				meta = NcResultMeta.Of(connection, schemaVersion);
			}
			catch (SqliteException)
			{
				return false;
			}

			// An already finalized database returns true at once, and its sidecar files are left
			// alone.
			if (meta.Finalized)
			{
				return true;
			}

			// A database whose metadata has no step count is not finalized.
			if (meta.StepCount == null)
			{
				return false;
			}

			try
			{
				using (SqliteCommand checkCommand = connection.CreateCommand())
				{
					// The query must return a row whose first column is 0. No row, or a value such
					// as 3, returns false before anything is changed.
					checkCommand.CommandText = ala.atx.Dy();
					using SqliteDataReader sqliteDataReader = checkCommand.ExecuteReader();
					if (!sqliteDataReader.Read() || sqliteDataReader.GetInt64(0) != 0L)
					{
						return false;
					}
				}

				PathPolicy current = PathPolicy.Current;
				// Under a restricted policy the path must resolve for read access. The resolved
				// path itself is not used afterwards.
				if (current.IsRestricted && !current.TryResolve(null, d, PathAccess.Read, out var fullPath, out var _))
				{
					return false;
				}

				using (SqliteCommand modeCommand = connection.CreateCommand())
				{
					modeCommand.CommandText = ala.atx.DZ();
					modeCommand.CommandTimeout = 2;
					object obj = modeCommand.ExecuteScalar();
					// The scalar must equal the expected string, ignoring case. A null or
					// non-string result fails, because the as cast gives null.
					if (!string.Equals(obj as string, ala.atx.Dz(), StringComparison.OrdinalIgnoreCase))
					{
						return false;
					}
				}

				// Runs only after every check above has passed. A SqliteException here returns
				// false, and the sidecar files are kept.
				ExecuteSql(connection, ala.atx.dA());
			}
			catch (SqliteException)
			{
				return false;
			}

			// The connection is closed before the deletions. Because pooling is off, closing
			// releases this connection's hold on the database files.
			connection.Close();
			string[] suffixes = SidecarSuffixes;
			foreach (string suffix in suffixes)
			{
				// Each suffix is appended to the full database path. Deletion failures are
				// swallowed, so true is returned even if a sidecar file remains.
				DeleteFileQuietly(d + suffix);
			}

			return true;
		}
	}

	/// <summary>
	/// Takes any file path, despite the parameter name. Only IOException and
	/// UnauthorizedAccessException are swallowed; other exceptions reach the caller.
	/// </summary>
	internal static void DeleteFileQuietly(string databasePath)
	{
		PathPolicy current;
		string path;
		PathRefusal pathRefusal;
		try
		{
			current = PathPolicy.Current;
			if (current.IsRestricted)
			{
				path = Path.GetDirectoryName(databasePath);
				// Under a restricted policy, the entry name is resolved under its directory first.
				// The resolved name, written back into databasePath, is what gets removed, and any
				// refusal is ignored.
				if (current.TryResolveEntryUnder(path, Path.GetFileName(databasePath), out databasePath, out pathRefusal))
				{
					current.TryRemoveEntryUnder(path, databasePath, out pathRefusal);
				}
			}
			else if (File.Exists(databasePath))
			{
				File.Delete(databasePath);
			}
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	/// <summary>打开连接并校验库头，返回格式版本。</summary>
	internal static int ValidateHeader(SqliteConnection connection, string path, string setupSql)
	{
		// Opens the connection itself, so callers must pass one that is not yet open.
		long applicationId;
		long schemaVersion;
		bool flag;
		try
		{
			connection.Open();
			// Setup SQL, when given, runs before any header value is read, so it can change how
			// the following queries behave.
			if (setupSql != null)
			{
				ExecuteSql(connection, setupSql);
			}

			// The first two scalars are unboxed as long integers; the third check only asks
			// whether its query returned a non-null value.
			applicationId = (long)QueryScalar(connection, ala.atx.Cs());
			schemaVersion = (long)QueryScalar(connection, ala.atx.CS());
			flag = QueryScalar(connection, ala.atx.da()) != null;
		}
		catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT || ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)
		{
			throw new InvalidDataException(path + ala.atx.dB() + ex.Message, ex);
		}

		// The application id is checked first, so a database with another id is rejected whatever
		// its version.
		if (applicationId != ApplicationId)
		{
			throw new InvalidDataException($"{path}{ala.atx.db()}{applicationId}{ala.atx.Cu()}{ApplicationId}{ala.atx.aL()}");
		}

		// A version above SchemaVersion, for example 5 against 4, throws with the version stored
		// in Data. IsNewerSchema uses that entry to tell this case apart.
		if (schemaVersion > SchemaVersion)
		{
			InvalidDataException ex2 = new InvalidDataException($"{path}{ala.atx.dC()}{schemaVersion}{ala.atx.Cv()}{SchemaVersion}{ala.atx.aL()}");
			ex2.Data[ala.atx.dc()] = (int)schemaVersion;
			throw ex2;
		}

		// Zero or a negative version is rejected with the same message, so the accepted range is 1
		// through SchemaVersion.
		if (schemaVersion < 1)
		{
			throw new InvalidDataException($"{path}{ala.atx.dC()}{schemaVersion}{ala.atx.Cv()}{SchemaVersion}{ala.atx.aL()}");
		}

		// The marker is checked last, only after the id and the version have passed.
		if (!flag)
		{
			throw new InvalidDataException(path + ala.atx.dD());
		}

		// The cast is safe because the value was just bounded to 1..SchemaVersion.
		return (int)schemaVersion;
	}

	/// <summary>
	/// Checks only the Data entry on the exception passed in, not any inner exception; a null
	/// exception returns false.
	/// </summary>
	public static bool IsNewerSchema(Exception exception)
	{
		if (exception == null)
		{
			return false;
		}

		return exception.Data.Contains(ala.atx.dc());
	}

	private static void ExecuteSql(SqliteConnection connection, string sql)
	{
		using SqliteCommand sqliteCommand = connection.CreateCommand();
		sqliteCommand.CommandText = sql;
		sqliteCommand.ExecuteNonQuery();
	}

	/// <summary>
	/// ExecuteScalar returns the first column of the first row, or null when the query yields no
	/// rows.
	/// </summary>
	private static object QueryScalar(SqliteConnection connection, string sql)
	{
		using SqliteCommand sqliteCommand = connection.CreateCommand();
		sqliteCommand.CommandText = sql;
		return sqliteCommand.ExecuteScalar();
	}

	/// <summary>判定结果库是否已定稿；读取失败时为空。</summary>
	internal static bool? IsFinalized(string databasePath)
	{
		string diagnosis;
		// Drops the diagnosis and keeps only the three-way answer.
		return IsFinalized(databasePath, out diagnosis);
	}

	/// <summary>判定结果库是否已定稿，并交回读取失败时的成因。</summary>
	internal static bool? IsFinalized(string databasePath, out string diagnosis)
	{
		// Returns true, false or null. Null means the state could not be read, and diagnosis then
		// explains why; diagnosis can also be set alongside true or false.
		diagnosis = null;
		try
		{
			using SqliteConnection sqliteConnection = CreateConnection(databasePath, SqliteOpenMode.ReadWrite);
			// Commands wait at most one second, so a busy database quickly reaches the busy catch
			// below.
			sqliteConnection.DefaultTimeout = 1;
			sqliteConnection.Open();
			PathPolicy current = PathPolicy.Current;
			if (current.IsRestricted)
			{
				try
				{
					using SqliteCommand sqliteCommand = sqliteConnection.CreateCommand();
					// Runs the same query TryFinalize uses. Here a nonzero first column returns
					// true at once.
					sqliteCommand.CommandText = ala.atx.Dy();
					sqliteCommand.CommandTimeout = 1;
					using SqliteDataReader sqliteDataReader = sqliteCommand.ExecuteReader();
					if (sqliteDataReader.Read() && sqliteDataReader.GetInt64(0) != 0L)
					{
						return true;
					}
				}
				catch (SqliteException ex) when (ex.SqliteErrorCode != SQLitePCL.raw.SQLITE_BUSY && ex.SqliteErrorCode != SQLitePCL.raw.SQLITE_LOCKED)
				{
				}

				// A refusal by the path policy yields null, with the policy's description as the
				// diagnosis.
				if (!current.TryResolve(null, databasePath, PathAccess.Read, out var fullPath, out var failure))
				{
					diagnosis = PathRefusalUtil.Describe(failure, databasePath);
					return null;
				}
			}

			using SqliteCommand sqliteCommand2 = sqliteConnection.CreateCommand();
			sqliteCommand2.CommandText = ala.atx.DZ();
			sqliteCommand2.CommandTimeout = 1;
			object obj = sqliteCommand2.ExecuteScalar();
			// True whenever the scalar differs from the string TryFinalize requires. A database
			// still in that required state counts as not finalized.
			return !string.Equals(obj as string, ala.atx.Dz(), StringComparison.OrdinalIgnoreCase);
		}
		catch (SqliteException ex2) when (ex2.SqliteErrorCode == SQLitePCL.raw.SQLITE_BUSY || ex2.SqliteErrorCode == SQLitePCL.raw.SQLITE_LOCKED)
		{
			diagnosis = ex2.Message;
			return true;
		}
		catch (SqliteException ex3) when (ex3.SqliteErrorCode == SQLitePCL.raw.SQLITE_FULL)
		{
			diagnosis = ex3.Message;
			return false;
		}
		catch (SqliteException ex4)
		{
			diagnosis = ex4.Message;
			return null;
		}
	}

	/// <summary>本库各连接的统一构造入口。</summary>
	internal static SqliteConnection CreateConnection(string databasePath, SqliteOpenMode openMode) => new(new SqliteConnectionStringBuilder
	{
		DataSource = databasePath,
		Mode = openMode,
		Pooling = false
	}.ToString());
}
