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

	public const string MetaTableName = "Meta";

	public const string NcFileTableName = "NcFile";

	public const string MatrixPoolTableName = "MatrixPool";

	public const string MachiningStepTableName = "MachiningStep";

	public const string StepChunkTableName = "StepChunk";

	public const string StepBriefChunkTableName = "StepBriefChunk";

	public const string ClStripPosChunkTableName = "ClStripPosChunk";

	public const string NodeAttachChunkTableName = "NodeAttachChunk";

	/// <summary>指令段的索引表名。</summary>
	public const string SyntaxPieceIndexTableName = "SyntaxPieceIndex";

	/// <summary>指令段的块表名。</summary>
	public const string SyntaxPieceChunkTableName = "SyntaxPieceChunk";

	internal const string SchemaVersionKey = "SchemaVersion";

	/// <summary>定稿后删除的附属文件后缀。</summary>
	internal static readonly string[] SidecarSuffixes = new[] { ala.atx.bv(), ala.atx.cE(), ala.atx.Cr() };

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

	internal const string ActualTimesAmendedUtcKey = "ActualTimesAmendedUtc";

	internal const string BriefsAmendedUtcKey = "BriefsAmendedUtc";

	internal const string NodeAttachCountKey = "NodeAttachCount";

	/// <summary>「打开失败因版本过新」的附加数据键，值为库的格式版本。</summary>
	public const string NewerSchemaVersionDataKey = "Hi.SqliteUtils.NcResult.NewerSchemaVersion";

	/// <summary>
	/// Puts the table name between fixed text; used for the per-table maintenance statements.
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
		// A relative path is resolved against the current directory, so the message and file
		// checks use the full path.
		string fullPath = Path.GetFullPath(databasePath);
		if (!File.Exists(fullPath))
		{
			throw new FileNotFoundException(ala.atx.ce() + fullPath + ala.atx.bm(), fullPath);
		}

		using (SqliteConnection connection = CreateConnection(fullPath, SqliteOpenMode.ReadOnly))
		{
			int schemaVersion = ValidateHeader(connection, fullPath, null);
			return NcResultMeta.A(connection, schemaVersion);
		}
	}

	/// <summary>打开已有区块来原地补记。</summary>
	public static SqliteNcResultAmender OpenWrite(string databasePath) => new(databasePath);

	/// <summary>校验后定稿结果库并删除附属文件；不满足条件时返回 false。</summary>
	public static bool TryFinalize(string databasePath)
	{
		if (databasePath == null)
		{
			throw new ArgumentNullException(ala.atx.bl());
		}

		string d = Path.GetFullPath(databasePath);
		if (!File.Exists(d))
		{
			throw new FileNotFoundException(ala.atx.ce() + d + ala.atx.bm(), d);
		}

		using (SqliteConnection connection = CreateConnection(d, SqliteOpenMode.ReadWrite))
		{
			// Two-second busy timeout, so a file still held by a writer fails quickly and returns
			// false instead of blocking.
			connection.DefaultTimeout = 2;
			int schemaVersion;
			NcResultMeta meta;
			try
			{
				schemaVersion = ValidateHeader(connection, d, null);
				meta = NcResultMeta.A(connection, schemaVersion);
			}
			catch (SqliteException)
			{
				// A header or meta read that fails in SQLite returns false. A failed header check
				// throws InvalidDataException, which is not caught here.
				return false;
			}

			// Already finalized: returns true without redoing the work or deleting side files.
			if (meta.Finalized)
			{
				return true;
			}

			// A missing step count means the writer never recorded completion, so the file is not
			// finalizable.
			if (meta.StepCount == null)
			{
				return false;
			}

			try
			{
				using (SqliteCommand checkCommand = connection.CreateCommand())
				{
					checkCommand.CommandText = ala.atx.Dy();
					using SqliteDataReader sqliteDataReader = checkCommand.ExecuteReader();
					// Go on only when the check returns a row whose first column is zero; no row
					// also refuses.
					if (!sqliteDataReader.Read() || sqliteDataReader.GetInt64(0) != 0L)
					{
						return false;
					}
				}

				PathPolicy current = PathPolicy.Current;
				// A restricted policy must allow reading the path before the file is changed.
				if (current.IsRestricted && !current.TryResolve(null, d, PathAccess.Read, out var fullPath, out var _))
				{
					return false;
				}

				using (SqliteCommand modeCommand = connection.CreateCommand())
				{
					modeCommand.CommandText = ala.atx.DZ();
					modeCommand.CommandTimeout = 2;
					object obj = modeCommand.ExecuteScalar();
					// The mode name is compared case-insensitively; any other value, or a
					// non-string, refuses.
					if (!string.Equals(obj as string, ala.atx.Dz(), StringComparison.OrdinalIgnoreCase))
					{
						return false;
					}
				}

				ExecuteSql(connection, ala.atx.dA());
			}
			catch (SqliteException)
			{
				return false;
			}

			// Close the connection before deleting the side files. Pooling is off, so this
			// releases the file handle.
			connection.Close();
			string[] suffixes = SidecarSuffixes;
			// Side files are removed only after the finalizing statement succeeded; any earlier
			// exit returns without touching them.
			foreach (string suffix in suffixes)
			{
				DeleteFileQuietly(d + suffix);
			}

			return true;
		}
	}

	/// <summary>
	/// Takes any path, not just a database. IO and access errors are swallowed, so a leftover side
	/// file never turns a finished finalize into a failure.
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
				// Under a restricted policy, deletion goes only through the policy, by resolving
				// the file name under its directory, never through File.Delete.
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
		long num;
		long num2;
		bool flag;
		try
		{
			connection.Open();
			if (setupSql != null)
			{
				ExecuteSql(connection, setupSql);
			}

			num = (long)QueryScalar(connection, ala.atx.Cs());
			num2 = (long)QueryScalar(connection, ala.atx.CS());
			flag = QueryScalar(connection, ala.atx.da()) != null;
		}
		catch (SqliteException ex) when (ex.SqliteErrorCode == 11 || ex.SqliteErrorCode == 26)
		{
			throw new InvalidDataException(path + ala.atx.dB() + ex.Message, ex);
		}

		if (num != ApplicationId)
		{
			throw new InvalidDataException($"{path}{ala.atx.db()}{num}{ala.atx.Cu()}{ApplicationId}{ala.atx.aL()}");
		}

		if (num2 > SchemaVersion)
		{
			long num4 = num2;
			InvalidDataException ex2 = new InvalidDataException($"{path}{ala.atx.dC()}{num4}{ala.atx.Cv()}{SchemaVersion}{ala.atx.aL()}");
			// The Data entry is what IsNewerSchema looks for. Its value is the file's version, for
			// example 5 when this build supports 4.
			ex2.Data[ala.atx.dc()] = (int)num2;
			throw ex2;
		}

		// Versions below 1 are rejected, for example 0 in a database whose version was never set.
		if (num2 < 1)
		{
			long num5 = num2;
			throw new InvalidDataException($"{path}{ala.atx.dC()}{num5}{ala.atx.Cv()}{SchemaVersion}{ala.atx.aL()}");
		}

		// The third query must return a non-null value, or the file is not taken as a result file.
		if (!flag)
		{
			throw new InvalidDataException(path + ala.atx.dD());
		}

		// The result is always in 1..SchemaVersion.
		return (int)num2;
	}

	public static bool IsNewerSchema(Exception exception)
	{
		if (exception == null)
		{
			return false;
		}

		// Only the Data key is checked, not the exception type, so any exception carrying it
		// counts.
		return exception.Data.Contains(ala.atx.dc());
	}

	private static void ExecuteSql(SqliteConnection connection, string sql)
	{
		using SqliteCommand sqliteCommand = connection.CreateCommand();
		sqliteCommand.CommandText = sql;
		sqliteCommand.ExecuteNonQuery();
	}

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
		return IsFinalized(databasePath, out diagnosis);
	}

	/// <summary>判定结果库是否已定稿，并交回读取失败时的成因。</summary>
	internal static bool? IsFinalized(string databasePath, out string diagnosis)
	{
		diagnosis = null;
		try
		{
			using SqliteConnection sqliteConnection = CreateConnection(databasePath, SqliteOpenMode.ReadWrite);
			// One-second timeout so a probe on a held file fails quickly into the BUSY branch.
			sqliteConnection.DefaultTimeout = 1;
			sqliteConnection.Open();
			PathPolicy current = PathPolicy.Current;
			if (current.IsRestricted)
			{
				try
				{
					using SqliteCommand sqliteCommand = sqliteConnection.CreateCommand();
					sqliteCommand.CommandText = ala.atx.Dy();
					sqliteCommand.CommandTimeout = 1;
					using SqliteDataReader sqliteDataReader = sqliteCommand.ExecuteReader();
					// Under a restricted policy, a nonzero first column answers true without the
					// mode query.
					if (sqliteDataReader.Read() && sqliteDataReader.GetInt64(0) != 0L)
					{
						return true;
					}
				}
				catch (SqliteException ex) when (ex.SqliteErrorCode != 5 && ex.SqliteErrorCode != 6)
				{
				}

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
			// The result is the inverse of the mode match: a matching mode means not finalized.
			return !string.Equals(obj as string, ala.atx.Dz(), StringComparison.OrdinalIgnoreCase);
		}
		catch (SqliteException ex2) when (ex2.SqliteErrorCode == 5 || ex2.SqliteErrorCode == 6)
		{
			diagnosis = ex2.Message;
			return true;
		}
		catch (SqliteException ex3) when (ex3.SqliteErrorCode == 13)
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
