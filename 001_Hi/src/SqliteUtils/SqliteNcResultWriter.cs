/*
 * Records the results of one NC machining run into a new SQLite file. The constructor creates the
 * file and its schema, writes the initial Meta rows in one transaction, prepares positional insert
 * commands and opens a recording transaction. The Add methods serialize records under one lock
 * into a shared memory stream and hand the bytes to per-table buffers. Those buffers return chunks
 * through the Write...Chunk callbacks to InsertChunk, which compresses each chunk, inserts it and
 * commits. Complete flushes, writes counts and flags, commits, verifies the file and closes it;
 * Dispose closes without completing. After either one, every write call throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.NcParsers;
using Analysis;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils
{
	/// <summary>SQLite 写入器。</summary>
	public sealed class SqliteNcResultWriter : IDisposable
	{
        private const uint ApplicationId=1214860882u;
        private const int SchemaVersion=4;

        /// <summary>
        /// This connection belongs to the writer for its whole life. Every prepared command is
        /// bound to it, and Close disposes it last.
        /// </summary>
        private readonly SqliteConnection _connection;
        private readonly SqliteCommand _insertMachiningStep;
        private readonly SqliteCommand _insertMachiningStepChunk;
        private readonly SqliteCommand _insertStepBriefChunk;
        private readonly SqliteCommand _insertClStripPosChunk;
        private readonly SqliteCommand _insertNodeAttachmentChunk;
        private readonly SqliteCommand _insertSyntaxPiece;
        private readonly SqliteCommand _insertSyntaxChunk;
        private readonly SqliteCommand _insertFileLine;
        private readonly SqliteCommand _upsertMeta;
        private readonly SqliteCommand _selectMat4dId;
        private readonly SqliteCommand _insertMat4d;
        /// <summary>
        /// Each buffer holds records keyed by step or array index and returns raw chunks through
        /// one of the Write...Chunk callbacks, which all end in InsertChunk.
        /// </summary>
        private readonly TableStreamBuffer _machiningStepBuffer;
        private readonly TableStreamBuffer _stepBriefBuffer;
        private readonly TableStreamBuffer _clStripPosBuffer;
        private readonly TableStreamBuffer _nodeAttachmentBuffer;
        private readonly SyntaxBuffer _syntaxBuffer;
        /// <summary>
        /// _payloadWriter wraps _payloadStream, a scratch area reused by AddMachiningStep,
        /// AddStepBrief and AddSyntaxPiece. Each call resets its length to zero first, and the lock
        /// keeps two calls from using it at the same time.
        /// </summary>
        private readonly BinaryWriter _payloadWriter;
        /// <summary>
        /// The open recording transaction. It is null before the constructor's BeginTransaction and
        /// after CompleteCore commits, and during those times Execute runs its statement outside
        /// any transaction.
        /// </summary>
        private SqliteTransaction _transaction;
        /// <summary>
        /// A reference-equality cache of the last ProgramZeroLegs object and its two Mat4d row ids.
        /// GetProgramZeroLegIds uses it to skip database lookups when consecutive steps share one
        /// legs object.
        /// </summary>
        private ProgramZeroLegs _lastProgramZeroLegs;
        private long _lastProgramZeroToWorkpieceId;
        private long _lastWorkpieceToProgramZeroId;
        /// <summary>
        /// These counters are written to Meta at completion. Each Add call adds one record to its
        /// counter, except AddNodeAttachments, which counts only non-zero keys.
        /// </summary>
        private long _stepCount;
        private long _clStripPosCount;
        private long _syntaxPieceCount;
        private long _stepBriefCount;
        private long _nodeAttachmentCount;
        private bool _disposed;
        private readonly string _databasePath;
        private readonly DateTime _createdUtc;
        /// <summary>
        /// Every public write method takes this lock, so records coming from several threads are
        /// serialized and written one at a time.
        /// </summary>
        private readonly object _sync=new object();
        /// <summary>
        /// Holds the commands created by PrepareCommand. BeginTransaction walks this list to attach
        /// the current transaction, and Close disposes every entry.
        /// </summary>
        private readonly List<SqliteCommand> _preparedCommands=new List<SqliteCommand>();
        private readonly BrotliCodec _compressor=new BrotliCodec();
        private readonly MemoryStream _payloadStream=new MemoryStream();
        /// <summary>
        /// Holds the file line indices already inserted into FileLineIndex. Each index gets one
        /// row, carrying the path of the first sentence that reported it.
        /// </summary>
        private readonly HashSet<int> _writtenFileLines=new HashSet<int>();

        public string DatabasePath => _databasePath;

        /// <summary>本次加工生成的 UTC 时间戳。</summary>
        public DateTime CreatedUtc => _createdUtc;

        /// <summary>构造。</summary>
        /// <param name="path">数据库路径。</param>
        /// <param name="nc_file_name">本次加工文件名。</param>
        /// <exception cref="ArgumentNullException">参数为 null。</exception>
        /// <exception cref="IOException">目标文件已存在，或无法创建文件所在目录。</exception>
        internal SqliteNcResultWriter(string path, string nc_file_name)
        {
            if (path              ==null) throw new ArgumentNullException(nameof(path));
            if (nc_file_name      ==null) throw new ArgumentNullException(nameof(nc_file_name));
            // The path is made absolute first, so the existence check, the sidecar names and
            // DatabasePath all refer to the same file.
            string db_path=Path.GetFullPath(path);
            if (File.Exists(db_path)) throw new IOException("目标文件已存在，拒绝覆盖：" + db_path + "。");
            string directory=Path.GetDirectoryName(db_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Files with the sidecar suffixes are removed before opening, so none left from an
            // earlier run sits next to the new database.
            foreach (string suffix in SqliteNcResultStorage.SidecarSuffixes)
            {
                if (File.Exists(db_path+suffix)) File.Delete(db_path+suffix);
            }
            _databasePath=db_path;
            _payloadWriter=new BinaryWriter(_payloadStream);
            _machiningStepBuffer=new TableStreamBuffer("MachiningStep", WriteMachiningStepChunk);
            _stepBriefBuffer=new TableStreamBuffer("StepBrief", WriteStepBriefChunk);
            _clStripPosBuffer=new TableStreamBuffer("ClStripPos", WriteClStripPosChunk);
            _nodeAttachmentBuffer=new TableStreamBuffer("NodeAttachments", WriteNodeAttachmentChunk);
            _syntaxBuffer=new SyntaxBuffer(WriteSyntaxChunk, 256, 4*1024*1024);
            // 每个写入器拥有私有连接：逐行刷盘不跨线程共用一条连接。
            _connection=SqliteNcResultStorage.CreateConnection(db_path, SqliteOpenMode.ReadWriteCreate);
            try
            {
                _connection.Open();
                // With the journal and sync off, a crash mid-run can leave the file damaged. That
                // is why PlayCompleted starts as false and the integrity check runs
                // after completion.
                Execute("PRAGMA journal_mode=OFF;", null);
                Execute($"PRAGMA application_id={ApplicationId}", null);
                Execute($"PRAGMA user_version={SchemaVersion}", null);
                Execute("PRAGMA synchronous=OFF;", null);
                // 写入期用 64MB 页缓存，速度换内存
                Execute("PRAGMA cache_size=-"+(64*1024)+";", null);
                // With foreign keys on, a SyntaxPiece insert whose program_piece_id has no parent
                // row fails with a constraint error. AddSyntaxPiece turns that error into an
                // ArgumentException.
                Execute("PRAGMA foreign_keys=ON;", null);
                // In EXCLUSIVE locking mode the connection keeps its file lock instead of
                // releasing it after each transaction. CompleteCore checks that this mode is still
                // in force and switches back to NORMAL before closing.
                Execute("PRAGMA locking_mode=EXCLUSIVE;", null);
                // Schema creation and the initial Meta rows commit together. The file therefore
                // has its tables and a play-completed value of false before any record is written.
                using (SqliteTransaction transaction=_connection.BeginTransaction())
                {
                    foreach (string sql in SqliteNcResultStorage._TableDdls) Execute(sql, transaction);
                    {
                        // Meta 批量写: prepared Add 一次, 多次 set Value + Execute
                        using SqliteCommand meta_cmd=_connection.CreateCommand();
                        meta_cmd.Transaction=transaction;
                        // A plain INSERT is enough here because the Meta table has just been
                        // created empty. Later changes to Meta go through _upsertMeta.
                        meta_cmd.CommandText="INSERT INTO Meta(Key, Value) VALUES (@k, @v);";
                        SqliteParameter meta_key=meta_cmd.Parameters.Add("@k", SqliteType.Text);
                        SqliteParameter meta_val=meta_cmd.Parameters.Add("@v", SqliteType.Text);
                        void MetaAdd(string k, string v) { meta_key.Value=k; meta_val.Value=v; meta_cmd.ExecuteNonQuery(); }
                        MetaAdd(SqliteNcResultStorage.SchemaVersionKey,			SchemaVersion.ToString(CultureInfo.InvariantCulture));
                        MetaAdd(SqliteNcResultStorage.AppVersionKey,		typeof(SqliteNcResultWriter).Assembly.GetName().Version?.ToString() ?? "unknown");
                        MetaAdd(SqliteNcResultStorage.NcNameKey,				nc_file_name);
                        // The timestamp is taken inside the setup transaction, so the created_utc
                        // value and CreatedUtc are the same instant, both to the millisecond.
                        _createdUtc=new DateTime(DateTime.UtcNow.Ticks/TimeSpan.TicksPerMillisecond*TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
                        MetaAdd(SqliteNcResultStorage.CreatedUtcKey,				CreatedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
                        // The value stays false until CompleteCore replaces it, so a file
                        // abandoned before Complete reads as not play-completed.
                        MetaAdd(SqliteNcResultStorage.PlayCompletedKey,	bool.FalseString);
                    }
                    transaction.Commit();
                }
                // 显式标量: SqliteType.Integer/Text/Blob, 跳 ADO.NET 智能类型推断
                _insertMachiningStep=PrepareCommand(
                    "INSERT INTO MachiningStep(step_index, piece_index, tool_id, is_touch_cutting, milling_force_brief_tag, is_rapid, end_time_ticks, sentence_index, programzero_to_workpiececoordinate_mat4d_id, workpiececoordinate_to_programzero_mat4d_id) "
                    +"VALUES (@step_index, @piece_index, @tool_id, @is_touch_cutting, @milling_force_brief_tag, @is_rapid, @end_time_ticks, @sentence_index, @programzero_to_workpiececoordinate_mat4d_id, @workpiececoordinate_to_programzero_mat4d_id);",
                    new[]{("@step_index",SqliteType.Integer),("@piece_index",SqliteType.Integer),("@tool_id",SqliteType.Integer),
					("@is_touch_cutting",SqliteType.Integer),("@milling_force_brief_tag",SqliteType.Integer),("@is_rapid",SqliteType.Integer),
					("@end_time_ticks",SqliteType.Integer),("@sentence_index",SqliteType.Integer),
					("@programzero_to_workpiececoordinate_mat4d_id",SqliteType.Integer),("@workpiececoordinate_to_programzero_mat4d_id",SqliteType.Integer),});
                // All four per-step chunk tables share these six columns. The syntax chunk table
                // renames its first two columns but keeps the same parameter names and order, so
                // InsertChunk serves all five.
                string chunk_columns="chunk_key, first_index, record_count, codec, raw_length, payload";
                _insertMachiningStepChunk=PrepareChunkInsert("MachiningStepChunk", chunk_columns);
                _insertStepBriefChunk=PrepareChunkInsert("StepBriefChunk", chunk_columns);
                _insertClStripPosChunk=PrepareChunkInsert("ClStripPosChunk", chunk_columns);
                _insertNodeAttachmentChunk=PrepareChunkInsert("NodeAttachmentChunk", chunk_columns);
                _insertSyntaxChunk=PrepareChunkInsert("SyntaxChunk", "sparse_key, first_sparse_id, record_count, codec, raw_length, payload");
                _insertSyntaxPiece=PrepareCommand(
                    "INSERT INTO SyntaxPiece(program_piece_id, file_line_index, idx_in_file, sentence_index, sparse_key, sparse_id, snapshot_payload_length, json_utf8_length, block_text) "
                    +"VALUES (@program_piece_id, @file_line_index, @idx_in_file, @sentence_index, @sparse_key, @sparse_id, @snapshot_payload_length, @json_utf8_length, @block_text);",
                    new[]{
					("@program_piece_id",			SqliteType.Integer),		("@file_line_index",			SqliteType.Integer),
					("@idx_in_file",				SqliteType.Integer),		("@sentence_index",				SqliteType.Integer),
					("@sparse_key",					SqliteType.Integer),		("@sparse_id",					SqliteType.Integer),
					("@snapshot_payload_length",	SqliteType.Integer),		("@json_utf8_length",			SqliteType.Integer),
					("@block_text",					SqliteType.Text),});
                _insertFileLine=PrepareCommand("INSERT INTO FileLineIndex(file_line_index, nc_file_path) VALUES (@file_line_index, @nc_file_path);",
                    new[]{ ("@file_line_index", SqliteType.Integer),("@nc_file_path",SqliteType.Text)});
                _upsertMeta=PrepareCommand("INSERT OR REPLACE INTO Meta(Key, Value) VALUES (@k, @v);",
                    new[]{ ("@k", SqliteType.Text),("@v",SqliteType.Text)});
                // Mat4d rows are looked up by their exact matrix bytes. The insert uses RETURNING
                // id, so ExecuteScalar yields the new row id in the same statement.
                _selectMat4dId=PrepareCommand("SELECT id FROM Mat4d WHERE mat44d=@mat44d;", new[]{ ("@mat44d", SqliteType.Blob)});
                _insertMat4d=PrepareCommand("INSERT INTO Mat4d(mat44d) VALUES (@mat44d) RETURNING id;", new[]{ ("@mat44d", SqliteType.Blob)});
                // Opens the recording transaction that all Add calls write into. InsertChunk
                // commits it and opens a new one each time a buffer emits a chunk.
                BeginTransaction();
            }
            catch
            {
                // Any setup failure disposes the connection and the commands prepared so far, and
                // marks the writer disposed, before the exception is rethrown.
                Close();
                throw;
            }
        }
        //
        //  录制
		//
        public void AddClStripPos(in ClStripPosRecord pos)
        {
            // Records are keyed by step index, so several positions for one step go to the buffer
            // position prepared for that step.
            lock (_sync)
            {
                ThrowIfDisposed();
                _clStripPosBuffer.Prepare(pos.StepIndex);
                _clStripPosBuffer.Append(pos.StepIndex);
                BinaryWriter w=_clStripPosBuffer.GetWriter(pos.StepIndex);
                dvec3d_t programCl=pos.ProgramCl;
                // MemoryMarshal writes the struct's in-memory bytes unchanged, so the layout of
                // dvec3d_t becomes the stored layout of each ClStripPos record.
                w.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in programCl, 1)));
                _clStripPosCount++;
            }
        }
        /// <summary>写附属 key 数组，值为 0 的项跳过。</summary>
        /// <param name="keys">附属 key 数组。</param>
        public void AddNodeAttachments(ReadOnlySpan<long> keys)
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                // The array position i, not the key, is the record index, and zero keys are
                // skipped. For keys {5, 0, 7}, records are written at indices 0 and 2 and the
                // count grows by 2.
                for (int i=0;i<keys.Length;++i)
                {
                    long face_key=keys[i];
                    if (face_key==0) continue;
                    _nodeAttachmentBuffer.Prepare(i);
                    _nodeAttachmentBuffer.Append(i);
                    _nodeAttachmentBuffer.GetWriter(i).Write(face_key);
                    _nodeAttachmentCount++;
                }
            }
        }
        /// <summary>
        /// Builds one payload per step in _payloadStream, inserts one indexed MachiningStep row,
        /// then appends the payload to the step buffer.
        /// </summary>
        public void AddMachiningStep(MachiningStepRecord step, int pieceId)
        {
            if (step==null) throw new ArgumentNullException(nameof(step));
            lock (_sync)
            {
                ThrowIfDisposed();
                _machiningStepBuffer.Prepare(step.StepIndex);
                MachineMotionStep stateTick=step.Motion;
                SeqPair<mat4d_t> seqTransform=stateTick.SeqOnWorkpieceGeomCoordinate;
                StepActualTime stepActualTime=step.ActualTime;
                _payloadStream.SetLength(0);
                // A tooth feed of zero or less counts as no tooth data, so bit 2 and the tooth
                // block are both left out.
                bool hasTooth=stateTick.PreToothFeed_mm>0;
                // The flag byte says which optional blocks follow: the two sequence matrices, then
                // the tooth block, with actual time written last after the fixed blocks. For
                // example, a sequence, no actual time and a feed of 0.3 give 1|4 = 5.
                _payloadWriter.Write((byte)((seqTransform!=null?1:0)|(stepActualTime!=null?2:0)|(hasTooth?4:0))); // Bit0 = 有 seq，Bit1 = 有 actual，Bit2 = 有齿量
                if (seqTransform!=null)
                {
                    WriteMat4d(_payloadWriter, in seqTransform.pre);
                    WriteMat4d(_payloadWriter, in seqTransform.cur);
                }
                if (hasTooth)
                {
                    dvec3d_t preToothCl=stateTick.PreToothGeomCl;
                    _payloadWriter.Write(preToothCl.Point.x);
                    _payloadWriter.Write(preToothCl.Point.y);
                    _payloadWriter.Write(preToothCl.Point.z);
                    _payloadWriter.Write(preToothCl.Normal.x);
                    _payloadWriter.Write(preToothCl.Normal.y);
                    _payloadWriter.Write(preToothCl.Normal.z);
                    _payloadWriter.Write(stateTick.PreToothFeed_mm);
                }
                // Only an InvalidOperationException from these serializers is rewrapped, as an
                // ArgumentException naming the step; other exceptions pass through unchanged.
                // Because this happens before the row insert, a step that fails here writes no
                // MachiningStep row.
                try
                {
                    stateTick.WriteBin(_payloadWriter);
                    step.SubstractionBrief.WriteBin(_payloadWriter);
                    MachiningStep.CollidedKeyPair.WriteBin(_payloadWriter, step.CollidedKeyPairs);
                }
                catch (InvalidOperationException ex)
                {
                    throw new ArgumentException($"加工步骤号 {step.StepIndex} 载荷序列化失败 ({ex.Message})。",nameof(step), ex);
                }
                // Actual time is written only when present, which matches bit 1 of the flag byte.
                stepActualTime?.WriteBin(_payloadWriter);
                // Flush pushes any buffered bytes into _payloadStream, so its Length covers the
                // whole payload before that payload is copied.
                _payloadWriter.Flush();
                (long tz_id, long wz_id)=GetProgramZeroLegIds(stateTick.ProgramZeroLegs);
                _machiningStepBuffer.Append(step.StepIndex);
                SqliteParameterCollection prep=_insertMachiningStep.Parameters;
                prep[0].Value=(long)step.StepIndex;
                // A negative pieceId is stored as NULL rather than as a number.
                prep[1].Value=pieceId<0 ? DBNull.Value : (long)pieceId;
                prep[2].Value=(long)stateTick.ToolId;
                // The cached boxed 0L and 1L values avoid allocating a new box for every row.
                prep[3].Value=step.SubstractionBrief.IsTouched ? _one : _zero;
                prep[4].Value=BoxSmall(step.SubstractionBrief.MillingForceBriefTag);
                prep[5].Value=stateTick.IsRapid ? _one : _zero;
                prep[6].Value=stateTick.EndTimecode.Ticks;
                prep[7].Value=step.Sentence==null ? DBNull.Value : (long)step.Sentence.SentenceIndex;
                prep[8].Value=tz_id;
                prep[9].Value=wz_id;
                _insertMachiningStep.ExecuteNonQuery();
                // Only the first Length bytes of the stream's backing array are valid. They are
                // copied into the step buffer here, before the next Add call resets the stream.
                _machiningStepBuffer.GetWriter(step.StepIndex).Write(_payloadStream.GetBuffer().AsSpan(0, (int)_payloadStream.Length));
                _stepCount++;
            }
        }
        public void AddStepBrief(StepBrief brief)
        {
            // Both checks run before the lock is taken, so a brief without a physics state is
            // rejected without touching the buffer or the scratch stream.
            if (brief==null) throw new ArgumentNullException(nameof(brief));
            if (brief.SeqPhysicsState==null) throw new ArgumentException($"StepBrief {brief.StepIndex} 缺少 SequencedPhysicsState.",nameof(brief));
            lock (_sync)
            {
                ThrowIfDisposed();
                _stepBriefBuffer.Prepare(brief.StepIndex);
                _payloadStream.SetLength(0);
                // No flag byte precedes these blocks, so every StepBrief record holds the milling
                // force brief followed by the sequenced physics state.
                MillingForceBrief.WriteBin(_payloadWriter, brief.MillingForceBrief);
                brief.SeqPhysicsState.WriteBin(_payloadWriter);
                _payloadWriter.Flush();
                _stepBriefBuffer.Append(brief.StepIndex);
                _stepBriefBuffer.GetWriter(brief.StepIndex).Write(_payloadStream.GetBuffer().AsSpan(0, (int)_payloadStream.Length));
                _stepBriefCount++;
            }
        }
        public void AddSyntaxPiece(SyntaxPieceRecord piece, int pieceId)
        {
            if (piece==null) throw new ArgumentNullException(nameof(piece));
            lock (_sync)
            {
                ThrowIfDisposed();
                SentenceSnapshot sentence=piece.Sentence;
                _payloadStream.SetLength(0);
                sentence.WriteBin(_payloadWriter);
                _payloadWriter.Flush();
                // The snapshot length is taken before any JSON is involved. The row stores the
                // snapshot and JSON lengths in separate columns.
                int compact_snapshot_length=(int)_payloadStream.Length;
                // Without JSON the span is empty, so Reserve receives only the snapshot length,
                // and the JSON length column becomes NULL rather than 0.
                ReadOnlySpan<byte> compact_json_span = !piece.HasJson ? ReadOnlySpan<byte>.Empty : piece.CompactUtf8Json.Span;
                // The combined size is passed to Reserve before NextSlot assigns the sparse key
                // and id. Both values go into the SyntaxPiece row, which links the row to its
                // bytes in the syntax chunks.
                _syntaxBuffer.Reserve(compact_snapshot_length+compact_json_span.Length);
                _syntaxBuffer.NextSlot(out int sparse_key, out int sparse_id);
                // A sentence without a file position stores NULL in both file_line_index and
                // idx_in_file and never adds a FileLineIndex row.
                bool has_file_line=sentence.TryGetFileLineIndex(out int file_line_index, out int idx_in_file);
                // piece_id 必须存在于 NcProgramPiece 表 (FK 自动强约束)
                SqliteParameterCollection prep=_insertSyntaxPiece.Parameters;
                prep[0].Value=(long)pieceId;
                prep[1].Value=(!has_file_line ? DBNull.Value : (long)file_line_index);
                prep[2].Value=(!has_file_line ? DBNull.Value : (long)idx_in_file);
                prep[3].Value=(long)sentence.SentenceIndex;
                prep[4].Value=(long)sparse_key;
                prep[5].Value=(long)sparse_id;
                prep[6].Value=(long)compact_snapshot_length;
                prep[7].Value=!piece.HasJson ? DBNull.Value : (long)compact_json_span.Length;
                prep[8].Value=(object)sentence.BlockText ?? DBNull.Value;
                // Any SQLITE_CONSTRAINT failure of this insert is reported as an ArgumentException
                // on pieceId. Other SQLite errors propagate unchanged.
                try
                {
                    _insertSyntaxPiece.ExecuteNonQuery();
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode==SQLitePCL.raw.SQLITE_CONSTRAINT)
                {
                    throw new ArgumentException($"program_piece_id={pieceId} 不存在；写入 SyntaxPiece 会违反外键约束。", nameof(pieceId), ex);
                }
                // The HashSet Add comes last in the condition, so an index is marked as written
                // only when a path is actually inserted for it.
                if (has_file_line && sentence.FilePath!=null && _writtenFileLines.Add(file_line_index))
                {
                    _insertFileLine.Parameters[0].Value=(long)file_line_index;
                    _insertFileLine.Parameters[1].Value=sentence.FilePath;
                    _insertFileLine.ExecuteNonQuery();
                }
                // The span over the stream's backing array is consumed here, before the stream is
                // reused by another call.
                _syntaxBuffer.Add(pieceId, _payloadStream.GetBuffer().AsSpan(0, compact_snapshot_length), compact_json_span);
                _syntaxPieceCount++;
            }
        }
        /// <summary>
        /// Completes without a WCT reference, so the two WCT Meta keys are not written.
        /// </summary>
        public void Complete(bool playCompleted) => CompleteCore(playCompleted, null, null);
        public void Complete(bool playCompleted, string wctRelPath, byte[] wctSha256)
        {
            if (wctRelPath==null) throw new ArgumentNullException(nameof(wctRelPath));
            if (wctSha256==null) throw new ArgumentNullException(nameof(wctSha256));
            // A SHA-256 digest is 32 bytes. It becomes 64 lowercase hex characters; for example, a
            // first byte of 0xAB starts the string with "ab".
            if (wctSha256.Length!=32) throw new ArgumentException($"WCT sha256 长度错: {wctSha256.Length}。", nameof(wctSha256));
            CompleteCore(playCompleted, wctRelPath, Convert.ToHexString(wctSha256).ToLowerInvariant());
        }
        private void CompleteCore(bool playCompleted, string? wctRelPath, string? wctSha256Hex)
        {
            lock (_sync)
            {
                // Complete and Dispose both leave the writer disposed, so a second Complete throws
                // here and a file can be completed only once.
                ThrowIfDisposed();
                try
                {
                    // The buffers are flushed before the counts and flags are written, so their
                    // remaining records reach the database ahead of the final commit.
                    _machiningStepBuffer.Flush();
                    _stepBriefBuffer.Flush();
                    _clStripPosBuffer.Flush();
                    _nodeAttachmentBuffer.Flush();
                    _syntaxBuffer.Flush();
                    WriteMeta(SqliteNcResultStorage.StepCountKey,_stepCount.ToString(CultureInfo.InvariantCulture));
                    WriteMeta(SqliteNcResultStorage.PositionCountKey,_clStripPosCount.ToString(CultureInfo.InvariantCulture));
                    WriteMeta(SqliteNcResultStorage.PieceCountKey,_syntaxPieceCount.ToString(CultureInfo.InvariantCulture));
                    WriteMeta(SqliteNcResultStorage.BriefCountKey,_stepBriefCount.ToString(CultureInfo.InvariantCulture));
                    // Only a run with playCompleted set is marked true. Otherwise the
                    // initial false value is rewritten.
                    WriteMeta(SqliteNcResultStorage.PlayCompletedKey,playCompleted ? bool.TrueString : bool.FalseString);
                    // The completion time uses the same text format as created_utc. The .fff
                    // pattern drops the sub-millisecond part only in the stored string.
                    WriteMeta("completed_at_utc",DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
                    if (wctRelPath!=null)
                    {
                        WriteMeta(SqliteNcResultStorage.WctRelPathKey,wctRelPath);
                        WriteMeta(SqliteNcResultStorage.WctSha256Key,wctSha256Hex);
                    }
                    // The node attachment count key is written only when at least one non-zero key
                    // was recorded.
                    if (_nodeAttachmentCount>0)
                    {
                        WriteMeta(SqliteNcResultStorage.NodeAttachCountKey,_nodeAttachmentCount.ToString(CultureInfo.InvariantCulture));
                    }
                    // This commit stores the counts and the play-completed value together with the
                    // last rows. Afterwards _transaction is null and every command is detached,
                    // because a command bound to a finished transaction cannot run.
                    _transaction.Commit();
                    _transaction.Dispose();
                    _transaction=null;
                    foreach (SqliteCommand cmd in _preparedCommands) cmd.Transaction=null;
                    using (SqliteCommand cmd=_connection.CreateCommand())
                    {
                        // integrity_check(1) stops after the first problem. A sound file returns a
                        // single row "ok"; anything else throws, and the finally block still
                        // closes the writer.
                        cmd.CommandText= "PRAGMA integrity_check(1);";
                        using SqliteDataReader reader=cmd.ExecuteReader();
                        if (!reader.Read() || reader.GetString(0)!="ok") throw new InvalidOperationException("SQLite 写后 integrity_check 未通过："+DatabasePath+"。");
                    }
                    {
                        // Under a restricted path policy, the database path is resolved again for
                        // write access after writing. A refusal becomes an
                        // InvalidOperationException wrapping PathRefusedException.
                        PathPolicy policy=PathPolicy.Current;
                        if (policy.IsRestricted && !policy.TryResolve(null, DatabasePath, PathAccess.Write, out _, out PathRefusal refusal))
                            throw new InvalidOperationException("SQLite 写后路径复核失败："+DatabasePath+"。",new PathRefusedException(refusal, DatabasePath));
                    }
                    object? lock_state;
                    try
                    {
                        // The query times out after two seconds. A busy or locked error while
                        // asking for the mode is rethrown as an InvalidOperationException.
                        using var cmd=_connection.CreateCommand();
                        cmd.CommandText="PRAGMA locking_mode;";
                        cmd.CommandTimeout=2;
                        lock_state=cmd.ExecuteScalar();
                    }
                    catch (SqliteException ex) when (ex.SqliteErrorCode is SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED)
                    {
                        throw new InvalidOperationException("SQLite 写后锁定枚举失败："+DatabasePath+"。", ex);
                    }
                    // The mode is expected to still be exclusive, as the constructor set it. Any
                    // other value, null included, is treated as a failure.
                    if (!string.Equals(lock_state as string, "exclusive", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("SQLite 写后锁定枚举失败：" + DatabasePath + "，状态=" + lock_state + "。");
                    }
                    // Switching back to NORMAL locking returns the connection to per-transaction
                    // locking before Close disposes it.
                    Execute("PRAGMA locking_mode=NORMAL;", null);
                }
                finally
                {
                    // Close runs on both success and failure, so the writer ends up disposed
                    // either way, and any transaction still open is rolled back when it is
                    // disposed.
                    Close();
                }
                // Sidecar files are removed only after a successful completion, because an
                // exception above skips this loop.
                foreach (string suffix in SqliteNcResultStorage.SidecarSuffixes)
                    SqliteNcResultStorage.DeleteFileQuietly(DatabasePath + suffix);
            }
        }
        /// <summary>
        /// Disposing without Complete rolls back the uncommitted part of the current transaction.
        /// Chunks committed earlier stay in the file, and PlayCompleted remains false. A second
        /// call returns immediately.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                Close();
            }
        }
        /// <summary>
        /// The shared path for all five chunk callbacks: compress, insert one row, then commit and
        /// open a new transaction. Each emitted chunk therefore ends a transaction that also covers
        /// every row inserted since the previous commit.
        /// </summary>
        private void InsertChunk(SqliteCommand cmd, int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw)
        {
            ReadOnlySpan<byte> packed=_compressor.Compress(raw);
            SqliteParameterCollection prep=cmd.Parameters;
            prep[0].Value=(long)chunkKey;
            prep[1].Value=(long)firstIndex;
            prep[2].Value=(long)recordCount;
            // This writer always sets the codec column to 1. raw_length keeps the uncompressed
            // byte count next to the compressed payload.
            prep[3].Value=_one;
            prep[4].Value=(long)raw.Length;
            // ToArray copies the compressed bytes into a new array that the parameter can hold as
            // its value.
            prep[5].Value=packed.ToArray();
            cmd.ExecuteNonQuery();
            CommitAndRenewTransaction();
        }
        private void WriteSyntaxChunk(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw) => InsertChunk(_insertSyntaxChunk, chunkKey, firstIndex, recordCount, raw);
        private (long tz_id, long wz_id) GetProgramZeroLegIds(ProgramZeroLegs legs)
        {
            // Only reference equality is checked here. A different legs object with identical
            // matrices misses this cache but still reuses the same rows through
            // GetOrInsertMat4dId.
            if (ReferenceEquals(legs, _lastProgramZeroLegs)) return (_lastProgramZeroToWorkpieceId, _lastWorkpieceToProgramZeroId);
            long tz_id=GetOrInsertMat4dId(legs.ProgramZeroToWorkpieceGeomMat4d);
            long wz_id=GetOrInsertMat4dId(legs.WorkpieceGeomToProgramZeroMat4d);
            _lastProgramZeroLegs=legs;
            _lastProgramZeroToWorkpieceId=tz_id;
            _lastWorkpieceToProgramZeroId=wz_id;
            return (tz_id, wz_id);
        }
        /// <summary>1 个矩阵 → 1 个 id：先查询，未命中则插入并返回新 id。</summary>
        private long GetOrInsertMat4dId(in mat4d_t m)
        {
            // The matrix bytes are the lookup key, so matching is bytewise: two matrices that
            // differ in any byte get separate Mat4d rows.
            byte[] key=MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in m, 1)).ToArray();
            _selectMat4dId.Parameters[0].Value=key;
            object? id=_selectMat4dId.ExecuteScalar();
            // A hit comes back as a long. A miss returns null and falls through to the insert.
            if (id is long k1) return k1;
            _insertMat4d.Parameters[0].Value=key;
            return (long)_insertMat4d.ExecuteScalar();
        }
        private void BeginTransaction()
        {
            _transaction=_connection.BeginTransaction();
            // Every prepared command is rebound to the new transaction; otherwise its next
            // execution would not match the connection's active transaction and would fail.
            foreach (SqliteCommand cmd in _preparedCommands) cmd.Transaction=_transaction;
        }
        private void CommitAndRenewTransaction()
        {
            // The old transaction is committed and disposed before the new one starts, because the
            // connection runs one transaction at a time.
            _transaction.Commit();
            _transaction.Dispose();
            BeginTransaction();
        }
        /// <summary>CreateCommand + Prepare，并登记到已准备命令列表 (参数复用前提).
		/// 显式指定 SqliteType 跳过 ADO.NET 智能类型推断.</summary>
		private SqliteCommand PrepareCommand(string commandText, params (string Name, SqliteType Type)[] parameters)
        {
            SqliteCommand cmd=_connection.CreateCommand();
            cmd.CommandText=commandText;
            foreach ((string name, SqliteType type) in parameters) cmd.Parameters.Add(name, type);
            // Prepare compiles the statement once, and callers afterwards only set parameter
            // values by position, so the order of this list must match the indexes they use.
            cmd.Prepare();
            _preparedCommands.Add(cmd);
            return cmd;
        }
        /// <summary>分块载荷表的插入命令。</summary>
        private SqliteCommand PrepareChunkInsert(string tableName, string columns)
        {
            // The table and column names are joined into the SQL text directly. Only constant
            // strings from the constructor reach this method.
            string sql="INSERT INTO "+tableName+"("+columns+") VALUES ("
                +"@chunk_key, @first_index, @record_count, @codec, @raw_length, @payload);";
            return PrepareCommand(sql,
				("@chunk_key",SqliteType.Integer),("@first_index",SqliteType.Integer),("@record_count",SqliteType.Integer),
				("@codec",SqliteType.Integer),("@raw_length",SqliteType.Integer),("@payload",SqliteType.Blob));
        }
        private void WriteMeta(string key, string value)
        {
            // INSERT OR REPLACE overwrites an existing key. This is how PlayCompleted changes from
            // its initial false and how later runs of a key replace earlier ones.
            _upsertMeta.Parameters[0].Value=key;
            _upsertMeta.Parameters[1].Value=value;
            _upsertMeta.ExecuteNonQuery();
        }
        /// <summary>外部 commandText；transaction 为 null 时使用当前事务。</summary>
        private void Execute(string commandText, SqliteTransaction? transaction=null)
        {
            using SqliteCommand cmd=_connection.CreateCommand();
            cmd.CommandText=commandText;
            cmd.Transaction=transaction ?? _transaction;
            cmd.ExecuteNonQuery();
        }
        /// <summary>外部 commandText，在当前事务中取标量。</summary>
        private object? QueryScalar(string commandText)
        {
            using SqliteCommand cmd=_connection.CreateCommand();
            cmd.CommandText=commandText;
            cmd.Transaction=_transaction;
            return cmd.ExecuteScalar();
        }
        private void Close()
        {
            // The writer is marked disposed first, so ThrowIfDisposed blocks further writes even
            // if a disposal step below throws.
            _disposed=true;
            // Disposing an uncommitted transaction rolls it back. A SqliteException here is
            // ignored so that the commands and the connection are still disposed.
            try { _transaction?.Dispose(); } catch (SqliteException) { }
            _transaction=null;
            foreach (SqliteCommand cmd in _preparedCommands) cmd.Dispose();
            _preparedCommands.Clear();
            _connection.Dispose();
        }
		//
		// 写入路径下关闭也将阻止写数据
		//
        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SqliteNcResultWriter)+" 已 Dispose。");
        }
        private static void WriteMat4d(BinaryWriter bw, in mat4d_t m)
        {
            // Writes the matrix's raw bytes, the same byte layout that GetOrInsertMat4dId uses as
            // the Mat4d key.
            bw.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(in m, 1)));
        }
        /// <summary>SqliteParameter.Value 常用小值的装箱缓存复用</summary>
        private static object BoxSmall(byte v) => v switch
        {
            0           => _zero,
            1           => _one,
            2           => _two,
            _           => (long)v,
        };
        /// <summary>
        /// Boxed once and shared by every row. BoxSmall maps tags 0, 1 and 2 onto these, and any
        /// other tag, such as 5, is boxed anew as a long. _one also serves as the codec value in
        /// InsertChunk.
        /// </summary>
        private static readonly object _zero=0L;
        private static readonly object _one=1L;
        private static readonly object _two=2L;
        /// <summary>
        /// Each callback ties one buffer to the prepared insert of its chunk table.
        /// </summary>
        private void WriteMachiningStepChunk(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw) => InsertChunk(_insertMachiningStepChunk, chunkKey, firstIndex, recordCount, raw);
        private void WriteStepBriefChunk(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw) => InsertChunk(_insertStepBriefChunk, chunkKey, firstIndex, recordCount, raw);
        private void WriteClStripPosChunk(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw) => InsertChunk(_insertClStripPosChunk, chunkKey, firstIndex, recordCount, raw);
        private void WriteNodeAttachmentChunk(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw) => InsertChunk(_insertNodeAttachmentChunk, chunkKey, firstIndex, recordCount, raw);
	}
}
