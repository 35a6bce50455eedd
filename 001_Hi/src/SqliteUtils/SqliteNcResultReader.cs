/*
 * Opens a finished NC result SQLite database read-only and serves step rows, decoded machining
 * steps, step briefs, cutter-location strip positions, node attachment values and source sentence
 * pieces. The constructor checks the header, reads the metadata, source file list and step range
 * once, then prepares every query, and all later calls only change parameter values. Per-step
 * binary data sit in chunk rows of BinSize steps each. ReadChunk looks a chunk up by index in a
 * small LRU cache and, on a miss, loads it through the shared mSentenceBuffer and recycles evicted
 * arrays. Every public read holds mReaderSyncRoot and calls EnsureOpen, so after Dispose or Close
 * each one throws ObjectDisposedException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.NcParsers;
using Hi.Physics;
using Analysis;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

/// <summary>
/// 删除机床 NC 结果库连接，只读取一次数据库头和需要的大块数据。
/// 该类不做不会被调用的兼容读取；缺少当前格式的表会在构造时立即报告。
/// </summary>
public sealed class SqliteNcResultReader : IDisposable {
	#region 字段

	/// <summary>
	/// Steps per chunk row: step s lives in chunk s / 1024 at a per-step offset, e.g. step 2500 is
	/// in chunk 2, which covers steps 2048 to 3071.
	/// </summary>
	private const int BinSize = 1024;
	/// <summary>
	/// Byte length of one serialized mat4d_t; ReadMat and ReadMat4 reject any other length.
	/// </summary>
	private const int MatrixSize = 128;
	/// <summary>
	/// Byte length of one cl-strip dvec3d_t entry; ReadClStripPos checks that an entry fits in its
	/// chunk before reinterpreting the bytes.
	/// </summary>
	private const int Dvec3Size = 48;
	/// <summary>
	/// One lock guards the connection, the prepared commands (whose parameter values are set and
	/// then executed), the caches and the shared buffers, so no two reads can interleave parameter
	/// assignment and execution.
	/// </summary>
	private readonly object mReaderSyncRoot = new();
	private readonly SqliteConnection mConnection;
	/// <summary>
	/// Holds every command made by Prepare, so Close can dispose exactly those that were created,
	/// even after a constructor that failed partway.
	/// </summary>
	private readonly List<SqliteCommand> mCommands = [];
	private readonly SqliteCommand mReadStepCommand;
	private readonly SqliteCommand mReadStepRangeCommand;
	private readonly SqliteCommand mReadStepBlockCommand;
	private readonly SqliteCommand mReadBlockCommand;
	private readonly SqliteCommand mReadBriefCommand;
	private readonly SqliteCommand mReadClStripCommand;
	private readonly SqliteCommand mReadFileCommand;
	private readonly SqliteCommand mReadPieceCommand;
	private readonly SqliteCommand mReadPieceRangeCommand;
	private readonly SqliteCommand mReadMatrix4Command;
	private readonly SqliteCommand mReadPieceIdsCommand;
	private readonly SqliteCommand mReadFileLinePieceCommand;
	private readonly SqliteCommand mReadPieceAddressesCommand;
	private readonly SqliteCommand mReadBriefMaxCommand;
	private readonly SqliteCommand mReadStepMaxCommand;
	/// <summary>
	/// Stay null unless the schema version is at least 2 and node_attach_table exists;
	/// ReadNodeAttachments returns null in that case.
	/// </summary>
	private readonly SqliteCommand? mReadAttachChunkCommand;
	private readonly SqliteCommand? mReadNodeOpCommand;
	/// <summary>
	/// Decoded chunks keyed by chunk index, eight per table; an evicted chunk's array becomes the
	/// matching buffer field and is handed to the next Create call.
	/// </summary>
	private readonly LruCache<ValueChunk> mMachiningBlockCache = new(8);
	private readonly LruCache<ValueChunk> mBriefChunkCache = new(8);
	private readonly LruCache<ValueChunk> mClStripChunkCache = new(8);
	/// <summary>
	/// Source file chunks keyed by file id, filled and recycled the same way through
	/// mFileChunkBuffer.
	/// </summary>
	private readonly LruCache<SourceFileChunk> mFileCache = new(8);
	/// <summary>
	/// One ProgramZeroLegs per (path matrix id, legs matrix id) pair, built lazily by
	/// ReadProgramZeroLegs and kept until Close.
	/// </summary>
	private readonly Dictionary<(long PathId, long LegsId), ProgramZeroLegs> mPreLegsCache = [];
	/// <summary>
	/// Maps path text to the first string instance seen with that text, so sentences from one file
	/// share a string; seeded with the NcFiles paths.
	/// </summary>
	private readonly Dictionary<string, string> mFilePathCache = new(StringComparer.Ordinal);
	/// <summary>
	/// Each holds the array of the chunk last evicted from its cache, or null when the last insert
	/// evicted nothing.
	/// </summary>
	private byte[]? mMachiningBlockBuffer;
	private byte[]? mBriefChunkBuffer;
	private byte[]? mClStripChunkBuffer;
	private byte[]? mFileChunkBuffer;
	/// <summary>
	/// Scratch buffer for every payload read; ReadPayload grows it and overwrites it, so a span
	/// over it is only good until the next payload read.
	/// </summary>
	private byte[] mSentenceBuffer = [];
	/// <summary>
	/// Set by Close; the lazy cl-strip enumerator reads it with Volatile.Read while not holding the
	/// lock.
	/// </summary>
	private bool mDisposed;
	#endregion

	#region 属性

	/// <summary>读取到的结果库路径。</summary>
	public string DatabasePath { get; }

	/// <summary>写库时刻的机床和程序元数据。</summary>
	public NcResultMeta Meta { get; }

	/// <summary>写库命令消费过的程序和库文件。</summary>
	public IReadOnlyList<NcResultSourceFile> NcFiles { get; }

	/// <summary>连续加工步序范围；空库时为 null。</summary>
	public (int Begin, int End)? StepIndexRange { get; }
	#endregion

	#region 构造和资源管理

	internal SqliteNcResultReader(string dbFile) {
		ArgumentNullException.ThrowIfNull(dbFile);
		// The full path is kept in DatabasePath and used in the not-found message, so both show an
		// absolute path.
		string fullPath = Path.GetFullPath(dbFile);
		if (!File.Exists(fullPath))
			throw new FileNotFoundException("删除机床 NC 结果库不存在：" + fullPath + "。", fullPath);
		DatabasePath = fullPath;
		// Opened read-only; this class issues only select statements.
		mConnection = SqliteNcResultStorage.CreateConnection(fullPath, SqliteOpenMode.ReadOnly);
		try {
			// The returned schema version feeds Meta and decides whether the node attachment
			// commands are prepared.
			int schemaVersion = SqliteNcResultStorage.ValidateHeader(mConnection, fullPath, null);
			Meta = NcResultMeta.Of(mConnection, schemaVersion);
			NcFiles = ReadSourceFiles();
			// TryAdd keeps the first entry when two source files share a path.
			foreach (var file in NcFiles)
				mFilePathCache.TryAdd(file.FilePath, file.FilePath);
			StepIndexRange = ReadStepIndexRange();
			// Each statement is prepared once here; public methods only assign Parameters by
			// position and execute, which is why parameter order in Prepare matters.
			mReadStepCommand = Prepare("select step_index, piece_id, file_id, is_finished, machine_path, collision_checked, machine_mov, machine_error, path_matrix_id, legs_matrix_id from machining_zero where step_index = @stepIndex", ("@stepIndex", SqliteType.Integer));
			mReadStepRangeCommand = Prepare("select step_index, piece_id, file_id, is_finished, machine_path, collision_checked, machine_mov, machine_error, path_matrix_id, legs_matrix_id from machining_zero where step_index >= @beginIndex and step_index < @endIndex order by step_index", ("@beginIndex", SqliteType.Integer), ("@endIndex", SqliteType.Integer));
			mReadStepBlockCommand = Prepare("select ncblock from machining_batch where machining_batch_id = @machiningBatchId", ("@machiningBatchId", SqliteType.Integer));
			// The table form of Prepare selects key, source_length, final_index and payload, and
			// ReadChunkCore and ReadFile read columns 1 to 3 in that order.
			mReadBlockCommand = Prepare("machining_step", "chunk_index");
			mReadBriefCommand = Prepare("machining_brief", "chunk_index");
			mReadClStripCommand = Prepare("machining_cl_strip", "chunk_index");
			mReadFileCommand = Prepare("file_data", "file_id");
			mReadPieceCommand = Prepare("select batch_ref, line_index, end_col, sentence_piece from file_forms where id = @pieceId", ("@pieceId", SqliteType.Integer));
			mReadPieceRangeCommand = Prepare("select id, batch_ref, line_index, end_col from file_forms where id >= @beginIndex and id <= @endIndex", ("@beginIndex", SqliteType.Integer), ("@endIndex", SqliteType.Integer));
			mReadMatrix4Command = Prepare("select matrix from program_zero_legs where matrix_id = @matrixId", ("@matrixId", SqliteType.Integer));
			mReadPieceIdsCommand = Prepare("select id from file_forms where (line_index = @lineIndex) and (file_path = @filePath)", ("@lineIndex", SqliteType.Integer), ("@filePath", SqliteType.Text));
			mReadFileLinePieceCommand = Prepare("select id from file_forms where (file_index = @fileIndex) and (line_index = @lineIndex)", ("@fileIndex", SqliteType.Integer), ("@lineIndex", SqliteType.Integer));
			// Only pieces with positive begin and end columns and a non-null sentence_piece are
			// returned, ordered by line.
			mReadPieceAddressesCommand = Prepare("select id, line_index, end_col from file_forms where (file_index = @fileIndex) and (line_index >= @lineBegin) and (line_index < @lineEnd) and (begin_col > 0 and end_col > 0) and sentence_piece is not null order by line_index", ("@fileIndex", SqliteType.Integer), ("@lineBegin", SqliteType.Integer), ("@lineEnd", SqliteType.Integer));
			mReadBriefMaxCommand = Prepare("select max(chunk_index) from machining_brief", []);
			mReadStepMaxCommand = Prepare("select max(chunk_index) from machining_step", []);
			// Both optional commands are set together, so one null check on mReadNodeOpCommand
			// covers both.
			if (schemaVersion >= 2 && HasTable("node_attach_table")) {
				mReadAttachChunkCommand = Prepare("node_attach_table", "chunk_index");
				// node_real_timediff of edge row 0 is read by ReadNodeAttachments as the highest
				// attachment chunk index to load.
				mReadNodeOpCommand = Prepare("select node_real_timediff from machining_edge where id = 0", []);
			}
		} catch {
			// Disposes the connection and any commands already prepared before rethrowing, because
			// the caller never receives an instance to dispose.
			Close();
			throw;
		}
	}

	/// <summary>尝试读取一条加工步序的捕获状态表示。</summary>
	/// <param name="stepIndex">机床步序号。</param>
	/// <param name="row">数据库只读结果。</param>
	/// <returns>行存在时返回 true。</returns>
	public bool TryGetStepRow(int stepIndex, out NcResultStepRow row) {
		// ReadStepRow uses the shared prepared command, so the whole read stays inside the lock.
		lock (mReaderSyncRoot) {
			EnsureOpen();
			if (!ReadStepRow(stepIndex, out var item)) {
				row = default;
				return false;
			}
			// Copies only the public columns; the matrix ids remain internal to StepRow.
			row = new(item.StepIndex, item.PieceId, item.FileId, item.IsFinished, item.MachinePath, item.MachineCollisionChecked, item.MachineMov, item.MachineError);
			return true;
		}
	}

	/// <summary>按半开区间 [beginIndex, endIndex) 读取加工步序的捕获状态表示。</summary>
	/// <param name="beginIndex">起始机床步序号。</param>
	/// <param name="endIndex">结束机床步序号，不含本值。</param>
	/// <returns>出现的行按 step_index 顺序排序。</returns>
	public List<NcResultStepRow> FindStepRows(int beginIndex, int endIndex) {
		List<NcResultStepRow> rows = [];
		// A negative begin is clamped to 0, e.g. (-5, 3) returns steps 0, 1 and 2 when they exist.
		beginIndex = Math.Max(0, beginIndex);
		lock (mReaderSyncRoot) {
			EnsureOpen();
			// The empty-range check comes after EnsureOpen, so a disposed reader throws even for
			// an empty range.
			if (endIndex <= beginIndex)
				return rows;
			mReadStepRangeCommand.Parameters[0].Value = beginIndex;
			mReadStepRangeCommand.Parameters[1].Value = endIndex;
			using SqliteDataReader reader = mReadStepRangeCommand.ExecuteReader();
			while (reader.Read()) {
				var item = ReadStepRow(reader);
				rows.Add(new(item.StepIndex, item.PieceId, item.FileId, item.IsFinished, item.MachinePath, item.MachineCollisionChecked, item.MachineMov, item.MachineError));
			}
		}
		return rows;
	}

	/// <summary>读取一条加工步序的富对象。</summary>
	/// <param name="stepIndex">机床步序号。</param>
	/// <param name="step">成功时返回富对象。</param>
	/// <returns>步序行存在时返回 true。</returns>
	public bool TryGetMachiningStep(int stepIndex, out MachiningStepRecord? step) {
		lock (mReaderSyncRoot) {
			EnsureOpen();
			step = null;
			if (!ReadStepRow(stepIndex, out var row))
				return false;
			// A missing chunk row makes the call return false even though the step row exists.
			var batch = ReadChunk(mReadBlockCommand, mMachiningBlockCache, ref mMachiningBlockBuffer, "batch", stepIndex / BinSize);
			if (batch == null)
				return false;
			// GetValue gives the byte offset of this step's record inside the chunk, negative when
			// the chunk holds no record for it.
			int offset = batch.GetValue(stepIndex);
			if (offset < 0)
				return false;
			// The sentence is looked up only when the step row has a piece id; a null piece_id was
			// mapped to -1.
			step = ReadMachiningStep(batch, offset, row, row.PieceId >= 0 ? ReadSentence : null);
			return true;
		}
	}

	/// <summary>按半开区间 [beginIndex, endIndex) 读取富对象序列。</summary>
	/// <param name="beginIndex">起始机床步序号。</param>
	/// <param name="endIndex">结束机床步序号，不含本值。</param>
	/// <param name="withSentences">true 时附带得到的语句原子。</param>
	/// <returns>存在的步序按 step_index 顺序排序。</returns>
	public List<MachiningStepRecord> FindMachiningSteps(int beginIndex, int endIndex, bool withSentences = true)
		=> FindMachiningSteps(beginIndex, endIndex, withSentences, null);

	public List<MachiningStepRecord> FindMachiningSteps(int beginIndex, int endIndex, bool withSentences, out List<NcResultStepRow> rows) {
		rows = [];
		return FindMachiningSteps(beginIndex, endIndex, withSentences, rows);
	}

	/// <summary>
	/// Shared body of both public overloads; rows is null for the overload that does not return
	/// them.
	/// </summary>
	private List<MachiningStepRecord> FindMachiningSteps(int beginIndex, int endIndex, bool withSentences, List<NcResultStepRow>? rows) {
		List<MachiningStepRecord> result = [];
		beginIndex = Math.Max(0, beginIndex);
		lock (mReaderSyncRoot) {
			EnsureOpen();
			if (endIndex <= beginIndex)
				return result;
			List<StepRow> stepRows = [];
			mReadStepRangeCommand.Parameters[0].Value = beginIndex;
			mReadStepRangeCommand.Parameters[1].Value = endIndex;
			// All step rows are read and the reader disposed before CreateSentenceLookup and the
			// chunk reads run their own commands.
			using (SqliteDataReader reader = mReadStepRangeCommand.ExecuteReader())
				while (reader.Read())
					stepRows.Add(ReadStepRow(reader));
			if (rows != null)
				foreach (var row in stepRows)
					rows.Add(new(row.StepIndex, row.PieceId, row.FileId, row.IsFinished, row.MachinePath, row.MachineCollisionChecked, row.MachineMov, row.MachineError));
			// Builds a single range query over all piece ids of these rows instead of one piece
			// query per step.
			Func<int, SentenceSnapshot?>? sentenceLookup = withSentences ? CreateSentenceLookup(stepRows) : null;
			foreach (var row in stepRows) {
				// Consecutive steps mostly fall into the same chunk, so after the first step the
				// LRU cache serves the rest.
				var batch = ReadChunk(mReadBlockCommand, mMachiningBlockCache, ref mMachiningBlockBuffer, "batch", row.StepIndex / BinSize);
				if (batch == null)
					continue;
				int offset = batch.GetValue(row.StepIndex);
				// Steps whose chunk is missing or has no record for them are skipped, so the
				// result can be shorter than rows.
				if (offset >= 0)
					result.Add(ReadMachiningStep(batch, offset, row, row.PieceId >= 0 ? sentenceLookup : null));
			}
		}
		return result;
	}

	/// <summary>尝试读取一条加工步序的简表值。</summary>
	/// <param name="stepIndex">机床步序号。</param>
	/// <param name="brief">成功时返回简表值。</param>
	/// <returns>简表行存在时返回 true。</returns>
	public bool TryGetStepBrief(int stepIndex, out StepBrief? brief) {
		lock (mReaderSyncRoot) {
			EnsureOpen();
			brief = null;
			// Negative steps are rejected here because integer division rounds toward zero: -5 /
			// 1024 is 0 and would read chunk 0.
			if (stepIndex < 0)
				return false;
			var chunk = ReadChunk(mReadBriefCommand, mBriefChunkCache, ref mBriefChunkBuffer, "brief", stepIndex / BinSize);
			if (chunk == null)
				return false;
			int offset = chunk.GetValue(stepIndex);
			if (offset < 0)
				return false;
			brief = ReadStepBrief(chunk, offset, stepIndex);
			return true;
		}
	}

	/// <summary>按半开区间 [beginIndex, endIndex) 读取简表值序列。缺失的步序不返回。</summary>
	/// <param name="beginIndex">起始机床步序号。</param>
	/// <param name="endIndex">结束机床步序号，不含本值。</param>
	/// <returns>存在的简表值按步序顺序排序。</returns>
	public List<StepBrief> FindStepBriefs(int beginIndex, int endIndex) {
		List<StepBrief> result = [];
		beginIndex = Math.Max(0, beginIndex);
		lock (mReaderSyncRoot) {
			EnsureOpen();
			if (endIndex <= beginIndex)
				return result;
			// Caps the last chunk at the highest stored brief chunk; e.g. [0, 5000) gives (4999) /
			// 1024 = 4, but if chunk 2 is the maximum only chunks 0 to 2 are read, and an empty
			// table gives -1 and no loop.
			int endChunk = Math.Min((endIndex - 1) / BinSize, ReadMaximumBatchIndex(mReadBriefMaxCommand));
			for (int chunkIndex = beginIndex / BinSize; chunkIndex <= endChunk; ++chunkIndex) {
				var chunk = ReadChunk(mReadBriefCommand, mBriefChunkCache, ref mBriefChunkBuffer, "brief", chunkIndex);
				if (chunk == null)
					continue;
				// Clips the step range to this chunk: for [2100, 5000) and chunk 2, lower is 2100
				// and upper is 3072.
				int lower = Math.Max(beginIndex, chunkIndex * BinSize);
				int upper = Math.Min(endIndex, (chunkIndex + 1) * BinSize);
				for (int stepIndex = lower; stepIndex < upper; ++stepIndex) {
					int offset = chunk.GetValue(stepIndex);
					if (offset >= 0)
						result.Add(ReadStepBrief(chunk, offset, stepIndex));
				}
			}
		}
		return result;
	}

	/// <summary>按半开区间 [beginIndex, endIndex) 逐块读取刀位条带位置。</summary>
	public IEnumerable<ClStripPosRecord> EnumerateClStripPositions(int beginIndex, int endIndex)
	{
		// This is an iterator, so clamping, the disposal check and the chunk bounds run only on
		// the first MoveNext, not at the call.
		beginIndex = Math.Max(0, beginIndex);
		int beginChunk;
		int endChunk;
		lock (mReaderSyncRoot)
		{
			EnsureOpen();
			beginChunk = beginIndex / BinSize;
			// The upper chunk is bounded by the maximum machining_step chunk index; an empty range
			// yields -1 so the loop never runs.
			endChunk = endIndex > beginIndex ? Math.Min((endIndex - 1) / BinSize, ReadMaximumBatchIndex(mReadStepMaxCommand)) : -1;
		}
		for (int chunkIndex = beginChunk; chunkIndex <= endChunk; ++chunkIndex)
		{
			// Each chunk's values are collected under the lock and yielded after it is released,
			// so consumer code never runs while the lock is held.
			List<ClStripPosRecord> chunkValues = new(BinSize);
			lock (mReaderSyncRoot)
			{
				EnsureOpen();
				var chunk = ReadChunk(mReadClStripCommand, mClStripChunkCache, ref mClStripChunkBuffer, "cl_strip", chunkIndex);
				if (chunk != null)
				{
					int lower = Math.Max(beginIndex, chunkIndex * BinSize);
					int upper = Math.Min(endIndex, (chunkIndex + 1) * BinSize);
					for (int stepIndex = lower; stepIndex < upper; ++stepIndex)
					{
						int offset = chunk.GetValue(stepIndex);
						if (offset >= 0)
							chunkValues.Add(new(stepIndex, SqliteNcResultReader.ReadClStripPos(chunk, offset, stepIndex)));
					}
				}
			}
			foreach (var value in chunkValues)
			{
				// Disposal is checked before every yielded item, so values already collected for a
				// chunk are not returned after Close.
				if (Volatile.Read(in mDisposed))
					throw new ObjectDisposedException(nameof(SqliteNcResultReader));
				yield return value;
			}
		}
	}

	/// <summary>读取节点附加值序列；没有非零值时返回 null。</summary>
	public long[]? ReadNodeAttachments()
	{
		lock (mReaderSyncRoot)
		{
			EnsureOpen();
			if (mReadNodeOpCommand == null)
				return null;
			// A null or non-integer scalar becomes -1 and the method returns null.
			long count = mReadNodeOpCommand.ExecuteScalar() is long value ? value : -1;
			if (count < 0)
				return null;
			// Bounds the count so (count + 1) * BinSize fits an int: 2097150 + 1 chunks times 1024
			// is 2147482624.
			int maximumCount = int.MaxValue / BinSize - 1;
			if (count > maximumCount)
				throw new InvalidDataException($"current node count {count} is too large.");
			int nodeCount = (int)count;
			// Chunk index of the last stored step; End is the maximum step index, inclusive.
			int stepChunkIndex = StepIndexRange is { } range ? range.End / BinSize : -1;
			// -1 only when there are no machining_step chunks and no step rows, which returns null
			// below.
			int maximumChunkIndex = Math.Max(ReadMaximumBatchIndex(mReadStepMaxCommand), stepChunkIndex);
			if (maximumChunkIndex < 0)
				return null;
			// Tightens the limit to the number of chunks present, e.g. maximum chunk 3 allows a
			// count of at most 4.
			if (maximumChunkIndex + 1 < maximumCount)
				maximumCount = maximumChunkIndex + 1;
			if (nodeCount > maximumCount)
				throw new InvalidDataException($"current node count {nodeCount} exceeds limit {maximumCount}; maximum chunk index is {maximumChunkIndex}.");
			// One slot per element of chunks 0 to nodeCount inclusive, e.g. a count of 2 allocates
			// 3072 entries; elements with no record stay 0.
			long[] result = new long[(nodeCount + 1) * BinSize];
			int lastNonzeroIndex = -1;
			byte[]? buffer = null;
			for (int chunkIndex = 0; chunkIndex <= nodeCount; ++chunkIndex) {
				// Reads bypass the caches; each chunk gets the previous chunk's value array as its
				// buffer.
				var chunk = ReadChunkCore(mReadAttachChunkCommand!, buffer, "node_attach", chunkIndex);
				if (chunk == null)
					continue;
				int valueLength = chunk.ValueLength;
				for (int elementIndex = chunkIndex * BinSize; elementIndex < (chunkIndex + 1) * BinSize; ++elementIndex) {
					int offset = chunk.GetValue(elementIndex);
					if (offset < 0)
						continue;
					// Every value is an 8-byte little-endian integer that must fit before the
					// chunk's value length.
					if (offset + sizeof(long) > valueLength)
						throw new InvalidDataException($"node_attach chunk {chunkIndex}: only {valueLength - offset} byte(s) left for value {elementIndex}.");
					long item = BinaryPrimitives.ReadInt64LittleEndian(chunk.Value.AsSpan(offset, sizeof(long)));
					result[elementIndex] = item;
					if (item != 0)
						lastNonzeroIndex = elementIndex;
				}
				// Hands this chunk's array to the next read; the chunk itself is no longer used.
				buffer = chunk.Value;
			}
			if (lastNonzeroIndex < 0) {
				return null;
			}
			// Trims trailing zeros, e.g. a last nonzero element 1500 gives length 1501; all zeros
			// returned null above.
			Array.Resize(ref result, lastNonzeroIndex + 1);
			return result;
		}
	}

	/// <summary>尝试读取一个当前 NC 语句切片。</summary>
	/// <param name="pieceId">切片 id。</param>
	/// <param name="piece">成功时返回语句。</param>
	/// <returns>语句行存在时返回 true。</returns>
	public bool TryGetSyntaxPiece(int pieceId, out SyntaxPieceRecord? piece) {
		lock (mReaderSyncRoot) {
			EnsureOpen();
			piece = null;
			mReadPieceCommand.Parameters[0].Value = pieceId;
			int fileId;
			int lineIndex;
			int columnBase;
			int sentencePiece;
			using (SqliteDataReader reader = mReadPieceCommand.ExecuteReader()) {
				if (!reader.Read())
					return false;
				// batch_ref is used as the file id for ReadFile and end_col as the column base for
				// the sentence.
				fileId = reader.GetInt32(0);
				lineIndex = reader.GetInt32(1);
				columnBase = reader.GetInt32(2);
				// A null sentence_piece becomes -1, which means the piece has no tail.
				sentencePiece = reader.IsDBNull(3) ? -1 : reader.GetInt32(3);
			}
			var file = ReadFile(fileId);
			if (file == null)
				return false;
			// Path strings in the sentence pass through ReadDisplayPath, so equal paths share one
			// instance.
			var sentence = file.ReadSentence(pieceId, lineIndex, columnBase, ReadDisplayPath);
			bool hasTail = sentencePiece >= 0;
			var tail = hasTail
				? (ReadOnlyMemory<byte>)file.ReadTail(pieceId, lineIndex, columnBase, sentencePiece)
				: ReadOnlyMemory<byte>.Empty;
			piece = new(sentence, tail, hasTail);
			return true;
		}
	}

	/// <summary>
	/// 按换行记录编号和程序内部路径字符串内容读取语句切片。
	/// </summary>
	public List<int> FindPieceIds(string filePath, int lineIndex) {
		// Matches the stored path text exactly; no normalization happens here.
		ArgumentNullException.ThrowIfNull(filePath);
		List<int> result = [];
		lock (mReaderSyncRoot) {
			EnsureOpen();
			mReadPieceIdsCommand.Parameters[0].Value = lineIndex;
			mReadPieceIdsCommand.Parameters[1].Value = filePath;
			using SqliteDataReader reader = mReadPieceIdsCommand.ExecuteReader();
			while (reader.Read())
				result.Add(reader.GetInt32(0));
		}
		return result;
	}

	/// <summary>按程序文件编号和换行记录编号读取所有语句切片。</summary>
	public List<int> FindPieceIds(int fileIndex, int lineIndex) {
		List<int> result = [];
		lock (mReaderSyncRoot) {
			EnsureOpen();
			mReadFileLinePieceCommand.Parameters[0].Value = fileIndex;
			mReadFileLinePieceCommand.Parameters[1].Value = lineIndex;
			using SqliteDataReader reader = mReadFileLinePieceCommand.ExecuteReader();
			while (reader.Read())
				result.Add(reader.GetInt32(0));
		}
		return result;
	}

	/// <summary>
	/// 按程序文件编号读取受编辑影响的语句地址范围。
	/// </summary>
	/// <param name="fileIndex">程序文件编号。</param>
	/// <param name="lineBegin">起始换行记录编号。</param>
	/// <param name="lineEnd">结束换行记录编号，不含本值。</param>
	/// <returns>地址按换行记录编号排序。</returns>
	public List<NcResultPieceAddress> FindPieceAddresses(int fileIndex, int lineBegin, int lineEnd) {
		List<NcResultPieceAddress> result = [];
		lineBegin = Math.Max(0, lineBegin);
		lock (mReaderSyncRoot) {
			EnsureOpen();
			if (lineEnd <= lineBegin)
				return result;
			mReadPieceAddressesCommand.Parameters[0].Value = fileIndex;
			mReadPieceAddressesCommand.Parameters[1].Value = lineBegin;
			mReadPieceAddressesCommand.Parameters[2].Value = lineEnd;
			using SqliteDataReader reader = mReadPieceAddressesCommand.ExecuteReader();
			while (reader.Read())
				result.Add(new(reader.GetInt32(0), reader.GetInt32(1), reader.IsDBNull(2) ? -1 : reader.GetInt32(2)));
		}
		return result;
	}

	/// <summary>尝试读取一条机床 NC 块文本。</summary>
	/// <param name="stepIndex">机床步序号。</param>
	/// <param name="blockText">成功时返回块文本。</param>
	/// <returns>步序行存在时返回 true；文本可为 null。</returns>
	public bool TryGetStepBlockText(int stepIndex, out string? blockText) {
		lock (mReaderSyncRoot) {
			EnsureOpen();
			// The step index is used as machining_batch_id; a missing row returns false, a null
			// ncblock returns true with null text.
			mReadStepBlockCommand.Parameters[0].Value = stepIndex;
			using SqliteDataReader reader = mReadStepBlockCommand.ExecuteReader();
			if (!reader.Read()) {
				blockText = null;
				return false;
			}
			blockText = reader.IsDBNull(0) ? null : reader.GetString(0);
			return true;
		}
	}

	/// <summary>关闭数据库连接和 SQL 命令。</summary>
	public void Dispose() {
		// Repeated calls return at once because Close has already set mDisposed.
		lock (mReaderSyncRoot) {
			if (mDisposed)
				return;
			Close();
		}
	}
	#endregion

	#region 审计引用：读取当前表达

	private bool ReadStepRow(int stepIndex, out StepRow row) {
		mReadStepCommand.Parameters[0].Value = stepIndex;
		using SqliteDataReader reader = mReadStepCommand.ExecuteReader();
		if (!reader.Read()) {
			row = default;
			return false;
		}
		row = ReadStepRow(reader);
		return true;
	}

	/// <summary>
	/// Column mapping: null piece_id and machine_error become -1, flags are nonzero tests, and
	/// machine_path is narrowed to a byte.
	/// </summary>
	private static StepRow ReadStepRow(SqliteDataReader reader) => new(reader.GetInt32(0), reader.IsDBNull(1) ? -1 : reader.GetInt32(1), reader.GetInt32(2), reader.GetInt64(3) != 0, (byte)reader.GetInt64(4), reader.GetInt64(5) != 0, reader.GetInt64(6), reader.IsDBNull(7) ? -1 : reader.GetInt32(7), reader.GetInt64(8), reader.GetInt64(9));

	private MachiningStepRecord ReadMachiningStep(ValueChunk block, int offset, in StepRow row, Func<int, SentenceSnapshot?>? sentenceLookup) {
		try {
			using MemoryStream stream = new(block.Value, offset, block.ValueLength - offset, false);
			using BinaryReader reader = new(stream);
			// Bit 1 means two transform matrices follow, bit 2 that actual time follows at the
			// end, bit 4 that pre-tooth position, direction and feed follow; e.g. 0x05 reads two
			// matrices and seven doubles before the motion state.
			byte prefix = reader.ReadByte();
			if ((prefix & 0xF8) != 0)
				throw new InvalidDataException($"machining step prefix has undefined bits: 0x{prefix:X2}.");
			bool cartesian = (prefix & 1) != 0;
			bool actual = (prefix & 2) != 0;
			bool preTooth = (prefix & 4) != 0;
			// Without the cartesian bit both transforms stay identity and the workpiece coordinate
			// sequence is cleared below.
			var mov = mat4d_t.Idt;
			var task = mat4d_t.Idt;
			if (cartesian) {
				mov = ReadMat(reader);
				task = ReadMat(reader);
			}
			dvec3d_t preToothGeomCl = default;
			double preToothFeed = 0;
			if (preTooth) {
				vec3d_t position = new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
				vec3d_t direction = new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
				preToothGeomCl = new(position, direction);
				preToothFeed = reader.ReadDouble();
			}
			var zeroLegs = ReadProgramZeroLegs(row.PathMatrixId, row.LegsMatrixId);
			// Reads the rest of the motion state from the same reader and receives mov and task by
			// reference; the read order here must match the stored byte order.
			var machineState = new MachineMotionStep(reader, zeroLegs, ref mov, ref task);
			if (!cartesian)
				machineState.SeqOnWorkpieceGeomCoordinate = null;
			if (preTooth) {
				machineState.PreToothGeomCl = preToothGeomCl;
				machineState.PreToothFeed_mm = preToothFeed;
			}
			var substraction = new SubstractionBrief(reader);
			var collidedPairs = MachiningStep.CollidedKeyPair.ReadBin(reader);
			StepActualTime? actualTime = actual ? new(reader) : null;
			var sentence = sentenceLookup == null ? null : sentenceLookup(row.PieceId);
			return new(row.StepIndex, sentence, machineState, ref substraction, collidedPairs, actualTime);
		} catch (Exception e) when (e is IOException or FormatException or InvalidDataException) {
			throw new InvalidDataException($"failed to decode machining_step {row.StepIndex}, chunk {block.ChunkIndex}: {e.Message}", e);
		}
	}

	/// <summary>
	/// A brief record is a milling force brief followed by the physics state, read in that order.
	/// </summary>
	private StepBrief ReadStepBrief(ValueChunk block, int offset, int stepIndex) {
		try {
			using MemoryStream stream = new(block.Value, offset, block.ValueLength - offset, false);
			using BinaryReader reader = new(stream);
			var millingForce = MillingForceBrief.ReadBin(reader);
			var physics = new SeqPhysicsState(reader);
			return new(stepIndex, millingForce, physics);
		} catch (Exception e) when (e is IOException or FormatException or InvalidDataException) {
			throw new InvalidDataException($"failed to decode machining_brief {stepIndex}, chunk {block.ChunkIndex}: {e.Message}", e);
		}
	}

	private static dvec3d_t ReadClStripPos(ValueChunk block, int offset, int stepIndex) {
		if (offset + Dvec3Size > block.ValueLength)
			throw new InvalidDataException($"machining_batch {stepIndex}: cl-strip entry exceeds chunk bounds by {block.ChunkIndex} byte(s).");
		// Reinterprets the raw bytes as a dvec3d_t without any byte-order conversion.
		return MemoryMarshal.Read<dvec3d_t>(block.Value.AsSpan(offset, Dvec3Size));
	}

	/// <summary>
	/// Reads into a stack buffer; fewer than 128 bytes read raises EndOfStreamException, which
	/// ReadMachiningStep wraps.
	/// </summary>
	private static mat4d_t ReadMat(System.IO.BinaryReader reader) {
		Span<byte> source = stackalloc byte[MatrixSize];
		if (reader.Read(source) != MatrixSize)
			throw new EndOfStreamException();
		return MemoryMarshal.Read<mat4d_t>(source);
	}

	/// <summary>
	/// Each distinct matrix id pair runs two queries once; later steps with the same pair get the
	/// cached object.
	/// </summary>
	private ProgramZeroLegs ReadProgramZeroLegs(long pathId, long legsId) {
		if (mPreLegsCache.TryGetValue((pathId, legsId), out var result))
			return result;
		result = new(ReadMat4(pathId), ReadMat4(legsId));
		mPreLegsCache[(pathId, legsId)] = result;
		return result;
	}

	/// <summary>
	/// A missing row or a non-blob value raises InvalidDataException, as does a blob whose length
	/// is not 128.
	/// </summary>
	private mat4d_t ReadMat4(long matrixId) {
		mReadMatrix4Command.Parameters[0].Value = matrixId;
		if (mReadMatrix4Command.ExecuteScalar() is not byte[] data)
			throw new InvalidDataException($"program_zero_legs 缺少 matrix_id={matrixId}。");
		if (data.Length != MatrixSize)
			throw new InvalidDataException($"program_zero_legs matrix_id={matrixId} 的长度为 {data.Length}，应为 {MatrixSize}。");
		return MemoryMarshal.Read<mat4d_t>(data);
	}

	#endregion

	#region 审计引用：语句地址表达

	/// <summary>
	/// Single-piece fallback used by TryGetMachiningStep and by the batch lookup for ids missing
	/// from its map; returns null when the piece or its file row is missing.
	/// </summary>
	private SentenceSnapshot? ReadSentence(int pieceId) {
		mReadPieceCommand.Parameters[0].Value = pieceId;
		int fileId;
		int lineIndex;
		int columnBase;
		using (SqliteDataReader reader = mReadPieceCommand.ExecuteReader()) {
			if (!reader.Read())
				return null;
			fileId = reader.GetInt32(0);
			lineIndex = reader.GetInt32(1);
			columnBase = reader.GetInt32(2);
		}
		var file = ReadFile(fileId);
		return file?.ReadSentence(pieceId, lineIndex, columnBase, ReadDisplayPath);
	}

	/// <summary>
	/// Returns the first instance stored for equal text and stores new text as its own instance.
	/// </summary>
	private string ReadDisplayPath(string content) {
		if (mFilePathCache.TryGetValue(content, out string? result))
			return result;
		mFilePathCache[content] = content;
		return content;
	}

	/// <summary>
	/// Queries all piece rows between the smallest and largest piece id of the rows, e.g. ids 40,
	/// 42 and 57 load rows 40 to 57, including unused ids in between.
	/// </summary>
	private Func<int, SentenceSnapshot?> CreateSentenceLookup(List<StepRow> rows) {
		var filePieceIds = new Dictionary<int, (int FileId, int LineIndex, int ColumnBase)>();
		int beginIndex = int.MaxValue;
		int endIndex = -1;
		foreach (var row in rows) {
			if (row.PieceId < 0)
				continue;
			beginIndex = Math.Min(beginIndex, row.PieceId);
			endIndex = Math.Max(endIndex, row.PieceId);
		}
		if (endIndex >= 0) {
			mReadPieceRangeCommand.Parameters[0].Value = beginIndex;
			mReadPieceRangeCommand.Parameters[1].Value = endIndex;
			using SqliteDataReader reader = mReadPieceRangeCommand.ExecuteReader();
			while (reader.Read())
				filePieceIds[reader.GetInt32(0)] = (reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3));
		}
		// The lookup runs inside the caller's lock, and ids not found in the preloaded map fall
		// back to ReadSentence.
		return pieceId => filePieceIds.TryGetValue(pieceId, out var value) ? ReadFile(value.FileId)?.ReadSentence(pieceId, value.LineIndex, value.ColumnBase, ReadDisplayPath) : ReadSentence(pieceId);
	}
	#endregion

	#region 审计引用：稀疏块读取

	private ValueChunk? ReadChunk(SqliteCommand command, LruCache<ValueChunk> cache, ref byte[]? buffer, string elementName, int chunkIndex) {
		if (cache.TryGet(chunkIndex, out var cached))
			return cached;
		var block = ReadChunkCore(command, buffer, elementName, chunkIndex);
		if (block == null)
			return null;
		cache.Put(chunkIndex, block, out var evicted);
		// The buffer becomes the evicted chunk's array, or null when nothing was evicted.
		buffer = evicted?.Value;
		return block;
	}

	/// <summary>
	/// Uncached chunk read shared by ReadChunk and ReadNodeAttachments; returns null when no row
	/// has this key.
	/// </summary>
	private ValueChunk? ReadChunkCore(SqliteCommand command, byte[]? buffer, string elementName, int chunkIndex) {
		command.Parameters[0].Value = chunkIndex;
		using SqliteDataReader reader = command.ExecuteReader();
		if (!reader.Read())
			return null;
		int sourceLength = reader.GetInt32(1);
		int final = reader.GetInt32(2);
		// Only the first valueLength bytes of the shared buffer belong to this payload.
		int valueLength = ReadPayload(reader, 3);
		return ValueChunk.Create(elementName, chunkIndex, sourceLength, final, mSentenceBuffer.AsSpan(0, valueLength), buffer);
	}

	/// <summary>
	/// Looks the name up in sqlite_master; any row found counts as the table existing.
	/// </summary>
	private bool HasTable(string table) {
		using SqliteCommand command = mConnection.CreateCommand();
		command.CommandText = "select name from sqlite_master where type = 'table' and name = @name";
		command.Parameters.AddWithValue("@name", table);
		return command.ExecuteScalar() != null;
	}

	/// <summary>
	/// Same load-and-recycle pattern as ReadChunk, keyed by file id and using mFileChunkBuffer.
	/// </summary>
	private SourceFileChunk? ReadFile(int fileId) {
		if (mFileCache.TryGet(fileId, out var cached))
			return cached;
		mReadFileCommand.Parameters[0].Value = fileId;
		int sourceLength;
		int final;
		int valueLength;
		using (SqliteDataReader reader = mReadFileCommand.ExecuteReader()) {
			if (!reader.Read())
				return null;
			sourceLength = reader.GetInt32(1);
			final = reader.GetInt32(2);
			valueLength = ReadPayload(reader, 3);
		}
		var file = SourceFileChunk.Create(fileId, sourceLength, final, mSentenceBuffer.AsSpan(0, valueLength), mFileChunkBuffer);
		mFileCache.Put(fileId, file, out var evicted);
		mFileChunkBuffer = evicted?.Value;
		return file;
	}

	/// <summary>
	/// Copies one blob column into mSentenceBuffer and returns its length; the buffer is only
	/// enlarged, never shrunk.
	/// </summary>
	private int ReadPayload(SqliteDataReader reader, int ordinal) {
		using Stream stream = reader.GetStream(ordinal);
		long length = stream.Length;
		if (length < 0 || length > int.MaxValue)
			throw new InvalidDataException($"value length {length} is invalid.");
		if (mSentenceBuffer.Length < length)
			mSentenceBuffer = new byte[Math.Max((int)length, mSentenceBuffer.Length * 2)];
			// Reads until the whole length has arrived; a read that returns 0 bytes before that
			// raises InvalidDataException.
			for (int offset = 0; offset < length;) {
			int count = stream.Read(mSentenceBuffer, offset, (int)length - offset);
			if (count <= 0)
				throw new InvalidDataException($"value length {length} ended at {offset}.");
			offset += count;
		}
		return (int)length;
	}

	/// <summary>
	/// max() over an empty table yields null, which becomes -1 and makes chunk loops run zero
	/// times.
	/// </summary>
	private int ReadMaximumBatchIndex(SqliteCommand command) => command.ExecuteScalar() is long value ? (int)value : -1;

	/// <summary>
	/// Ordered by file id, so NcFiles keeps file id order.
	/// </summary>
	private IReadOnlyList<NcResultSourceFile> ReadSourceFiles() {
		List<NcResultSourceFile> result = [];
		using SqliteCommand command = mConnection.CreateCommand();
		command.CommandText = "select file_id, file_path from nc_file order by file_id";
		using SqliteDataReader reader = command.ExecuteReader();
		while (reader.Read())
			result.Add(new(reader.GetInt32(0), reader.GetString(1)));
		return result;
	}

	/// <summary>
	/// Returns null when machining_zero is empty; both bounds are inclusive.
	/// </summary>
	private (int Begin, int End)? ReadStepIndexRange() {
		using SqliteCommand command = mConnection.CreateCommand();
		command.CommandText = "select min(step_index), max(step_index) from machining_zero";
		using SqliteDataReader reader = command.ExecuteReader();
		if (!reader.Read() || reader.IsDBNull(0) || reader.IsDBNull(1))
			return null;
		return (reader.GetInt32(0), reader.GetInt32(1));
	}

	/// <summary>
	/// Parameters are added in array order, which is the order callers index them by; each command
	/// is registered in mCommands for Close.
	/// </summary>
	private SqliteCommand Prepare(string sql, params (string Name, SqliteType Type)[] parameters) {
		SqliteCommand result = mConnection.CreateCommand();
		result.CommandText = sql;
		foreach ((string name, SqliteType type) in parameters)
			result.Parameters.Add(name, type);
		result.Prepare();
		mCommands.Add(result);
		return result;
	}

	/// <summary>
	/// Builds the chunk query for a table with an integer key named by key.
	/// </summary>
	private SqliteCommand Prepare(string table, string key) => Prepare($"select {key}, source_length, final_index, payload from {table} where {key} = @key", ("@key", SqliteType.Integer));

	private void Execute(string sql) {
		using SqliteCommand command = mConnection.CreateCommand();
		command.CommandText = sql;
		command.ExecuteNonQuery();
	}

	private object? Scalar(string sql) {
		using SqliteCommand command = mConnection.CreateCommand();
		command.CommandText = sql;
		return command.ExecuteScalar();
	}
	#endregion

	#region 审计引用：资源释放

	/// <summary>
	/// Sets mDisposed first, then disposes commands and the connection and drops all caches and
	/// buffers; it also runs from the failing constructor.
	/// </summary>
	private void Close() {
		mDisposed = true;
		foreach (var command in mCommands)
			command.Dispose();
		mCommands.Clear();
		mConnection.Dispose();
		mMachiningBlockCache.Clear();
		mBriefChunkCache.Clear();
		mClStripChunkCache.Clear();
		mFileCache.Clear();
		mPreLegsCache.Clear();
		mFilePathCache.Clear();
		mFileChunkBuffer = null;
		mMachiningBlockBuffer = mBriefChunkBuffer = mClStripChunkBuffer = null;
		mSentenceBuffer = [];
	}

	/// <summary>
	/// Called first in every public read, inside the lock, so no command runs on a closed
	/// connection.
	/// </summary>
	private void EnsureOpen() {
		if (mDisposed)
			throw new ObjectDisposedException(nameof(SqliteNcResultReader));
	}
	#endregion

	#region 实现细节：错误处理和读取转换

	// 仅为这个类服务
	private readonly record struct StepRow(int StepIndex, int PieceId, int FileId, bool IsFinished, byte MachinePath, bool MachineCollisionChecked, long MachineMov, int MachineError, long PathMatrixId, long LegsMatrixId);
	#endregion
}
