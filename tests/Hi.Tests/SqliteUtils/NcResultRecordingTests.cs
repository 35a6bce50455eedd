using Hi.Geom;
using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.MillingForces;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.Physics;
using Hi.SqliteUtils;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Hi.Tests.SqliteUtils;

// The jobs that read a result back through SqliteNcResultStorage (OpenRead, OpenWrite, ReadMeta,
// TryFinalize, IsFinalized and the folder listing built on them) run hidden statements first and are
// not reachable here; the stored rows are read through the schema the reader and the amender use.
public class NcResultRecordingTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "hi-ncresult-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    static readonly mat4d_t Shift = new(new vec3d_t(1, 2, 3));

    /// <summary>
    /// Step 0 is the rapid and untouched step, and has no actual time. Step 1 has the collision
    /// pair 11-12. Step 2 has a tooth feed of 0.05.
    /// </summary>
    static MachiningStepRecord Step(int index, SentenceSnapshot sentence, bool withTime)
    {
        var motion = new MachineMotionStep {
            ToolId = 7, IsRapid = index == 0, BeginTimecode = TimeSpan.FromSeconds(index), EndTimecode = TimeSpan.FromSeconds(index + 1),
            Feedrate_mmdmin = 600, SpindleSpeed_rpm = 8000, ProgramXyz = new vec3d_t(index, 0, -1), Distance_mm = 10,
            ProgramZeroLegs = new ProgramZeroLegs(Shift, mat4d_t.Idt),
            SeqOnWorkpieceGeomCoordinate = new SeqPair<mat4d_t>(mat4d_t.Idt, Shift),
            PreToothGeomCl = new dvec3d_t(1, 2, 3, 0, 0, 1), PreToothFeed_mm = index == 2 ? 0.05 : 0,
        };
        var brief = new SubstractionBrief { IsTouched = index > 0, MillingForceBriefTag = MillingForceBrief.CutTag, RemovalVolume_mm3 = 4.5 };
        return new MachiningStepRecord(index, sentence, motion, ref brief,
            index == 1 ? [new MachiningStep.CollidedKeyPair(11, 12)] : null,
            withTime ? new StepActualTime(TimeSpan.FromSeconds(index), TimeSpan.FromSeconds(index + 1.5), 1, 3) : null);
    }

    /// <summary>
    /// Energy is 90 × index, so step 2 reads back 180.
    /// </summary>
    static StepBrief Brief(int index) => new(index, new MillingForceBrief(MillingForceBrief.CutTag, 120.5, 900), new SeqPhysicsState(900, 90 * index, 40));

    /// <summary>Records three steps from two sentences, positions and briefs; returns the completion.</summary>
    NcResultCompletion RecordRun(string? luggageSource = null)
    {
        // "[NcName]" becomes the NC name, giving results/part.nc-run.
        using var recorder = new NcResultRecorder(_root, "results/[NcName]-run", "part.nc", null);
        var pieces = new[] {
            SyntaxPieceRecord.Of(new SyntaxPiece { SentenceIndex = 0, FilePath = "/nc/part.nc", FileIndex = 0, LineIndex = 4, BlockText = "G0 X0", IsFrozen = true }),
            SyntaxPieceRecord.Of(new SyntaxPiece { SentenceIndex = 1, FilePath = "/nc/part.nc", FileIndex = 0, LineIndex = 5, BlockText = "G1 X1 F600", Json = "{\"g\":1}", IsFrozen = true }),
        };
        foreach (var piece in pieces) recorder.AddSyntaxPiece(piece);
        for (int i = 0; i < 3; i++)
        {
            // Step 0 uses sentence 0. Steps 1 and 2 share sentence 1.
            recorder.AddMachiningStep(Step(i, pieces[Math.Min(i, 1)].Sentence, withTime: i != 0));
            recorder.AddClStripPos(new ClStripPosRecord(i, new dvec3d_t(i, 0, -1, 0, 0, 1)));
            // Briefs exist only for steps 1 and 2, so the brief count is 2 and brief slot 0 reads
            // -1.
            if (i > 0) recorder.AddStepBrief(Brief(i));
        }
        // The WCT writer makes a file, so the outcome is Success and its SHA-256 is stored as 64
        // hex characters.
        return recorder.Complete(true, path => File.WriteAllText(path, "wct"), null, luggageSource);
    }

    static SqliteConnection Open(string path)
    {
        var connection = SqliteNcResultStorage.CreateConnection(path, SqliteOpenMode.ReadWrite);
        connection.Open();
        return connection;
    }

    static ValueChunk ReadChunk(SqliteConnection c, string view, int chunk)
    {
        using var command = c.CreateCommand();
        command.CommandText = $"select source_length, final_index, payload from {view} where chunk_index = {chunk}";
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        return ValueChunk.Create(view, chunk, reader.GetInt32(0), reader.GetInt32(1), (byte[])reader[2], null);
    }

    /// <summary>
    /// The reader spans from the offset of value index to the end of the chunk.
    /// </summary>
    static BinaryReader At(ValueChunk chunk, int index) => new(new MemoryStream(chunk.Value, chunk.GetValue(index), chunk.ValueLength - chunk.GetValue(index)));

    [Fact]
    public void RecordedRunIsCompleteAndItsMetaCountsWhatWasWritten()
    {
        var completion = RecordRun();

        Assert.Equal(NcResultCompletionOutcome.Success, completion.Outcome);
        Assert.True(completion.IsFinalized);
        Assert.Equal((0, 2), (completion.FirstStepIndex, completion.LastStepIndex));
        Assert.Equal(Path.Combine(_root, "results", "part.nc-run", NcResultRecorder.DatabaseFileName), completion.DatabasePath);
        using var c = Open(completion.DatabasePath);
        var meta = NcResultMeta.Of(c, 0);
        Assert.Equal((SqliteNcResultStorage.SchemaVersion, "part.nc", true), (meta.SchemaVersion, meta.NcName, meta.PlayCompleted));
        Assert.Equal((3, 3, 2, 2), (meta.StepCount, meta.PositionCount, meta.PieceCount, meta.BriefCount));
        Assert.Equal(NcResultRecorder.WctFileName, meta.WctRelPath);
        Assert.Equal(64, meta.WctSha256.Length);
        Assert.Equal(DateTimeKind.Utc, meta.CreatedUtc.Kind);
        Assert.False(meta.Finalized);
    }

    [Fact]
    public void StoredStepsPositionsPiecesAndBriefsReadBackThroughTheReaderSchema()
    {
        using var c = Open(RecordRun().DatabasePath);
        using (var rows = new SqliteCommand("select step_index, piece_id, file_id, collision_checked, machine_error from machining_zero order by step_index", c).ExecuteReader())
        {
            var read = new List<(long, long, long, long, long)>();
            while (rows.Read()) read.Add((rows.GetInt64(0), rows.GetInt64(1), rows.GetInt64(2), rows.GetInt64(3), rows.GetInt64(4)));
            // Steps 1 and 2 point to piece 1, as both were recorded with the second sentence.
            Assert.Equal([(0, 0, 7, 1, 0), (1, 1, 7, 0, 1), (2, 1, 7, 0, 1)], read);
        }
        // Batch ids count from 1, so id 2 holds the second sentence's block.
        Assert.Equal("G1 X1 F600", new SqliteCommand("select ncblock from machining_batch where machining_batch_id = 2", c).ExecuteScalar());

        var steps = ReadChunk(c, "machining_step", 0);
        using (var r = At(steps, 2))
        {
            Assert.Equal(7, r.ReadByte()); // matrices, actual time, tooth block
            r.ReadBytes(256);
            // Inside the 56-byte tooth block, the double at byte 48 is the tooth feed.
            Assert.Equal(0.05, new BinaryReader(new MemoryStream(r.ReadBytes(56), 48, 8)).ReadDouble());
            var mov = mat4d_t.Idt;
            var motion = new MachineMotionStep(r, null, ref mov, ref mov);
            Assert.Equal((7, false, 2.0, 8000.0), (motion.ToolId, motion.IsRapid, motion.ProgramXyz.x, motion.SpindleSpeed_rpm));
            var substraction = new SubstractionBrief(r);
            Assert.Equal((true, MillingForceBrief.CutTag, 4.5), (substraction.IsTouched, substraction.MillingForceBriefTag, substraction.RemovalVolume_mm3));
            Assert.Null(MachiningStep.CollidedKeyPair.ReadBin(r));
            // The actual end of step 2 is 2 + 1.5 = 3.5 s.
            Assert.Equal(TimeSpan.FromSeconds(3.5), new StepActualTime(r).End);
        }
        using (var r = At(steps, 1))
        {
            // Flags 3 mean no tooth block. So the collision list follows the matrices, the motion
            // and 11 more bytes.
            Assert.Equal(3, r.ReadByte());
            r.ReadBytes(256 + MachineMotionStep.BinSize + 11);
            Assert.Equal([new MachiningStep.CollidedKeyPair(11, 12)], MachiningStep.CollidedKeyPair.ReadBin(r));
        }
        Assert.Equal(-1, ReadChunk(c, "machining_brief", 0).GetValue(0));
        using (var r = At(ReadChunk(c, "machining_brief", 0), 2))
        {
            Assert.Equal(120.5, MillingForceBrief.ReadBin(r).MaxForce_N);
            // 90 × 2 = 180.
            Assert.Equal(180, new SeqPhysicsState(r).Energy_J);
        }
        using (var r = At(ReadChunk(c, "machining_cl_strip", 0), 1))
            Assert.Equal(1.0, r.ReadDouble());

        using (var forms = new SqliteCommand("select batch_ref, sentence_piece, file_index, line_index, file_path from file_forms where id = 1", c).ExecuteReader())
        {
            Assert.True(forms.Read());
            Assert.Equal((0L, 7L, 0L, 5L, "/nc/part.nc"), (forms.GetInt64(0), forms.GetInt64(1), forms.GetInt64(2), forms.GetInt64(3), forms.GetString(4)));
        }
        using (var file = new SqliteCommand("select source_length, final_index, payload from file_data where file_id = 0", c).ExecuteReader())
        {
            Assert.True(file.Read());
            var chunk = SourceFileChunk.Create(0, file.GetInt32(0), file.GetInt32(1), (byte[])file[2], null);
            var sentence = chunk.ReadSentence(1, 5, 1, s => s);
            Assert.Equal((1, 0, 5, "G1 X1 F600"), (sentence.SentenceIndex, sentence.FileIndex, sentence.LineIndex, sentence.BlockText));
            Assert.Equal("{\"g\":1}"u8.ToArray(), chunk.ReadTail(1, 5, 1, 7));
            // An unknown sentence index gives null, not an exception.
            Assert.Null(chunk.ReadSentence(9, 0, 0, s => s));
        }
        Assert.Equal("/nc/part.nc", new SqliteCommand("select file_path from nc_file where file_id = 0", c).ExecuteScalar());
    }

    [Fact]
    public void StepRecordsKeepTheLayoutTheAmenderEdits()
    {
        using var c = Open(RecordRun().DatabasePath);
        var bundle = BundleReader.Attach(Bundle.Import("actual-times", 0, 0, 0,
            (byte[])new SqliteCommand("select ACTUAL_TIMES from ncresults where BUNDLE_INDEX = 0", c).ExecuteScalar(), null));
        byte[] record = bundle.TryGet(1);
        // Record offsets start after the flag byte and the 256-byte matrix block. The amender
        // relies on these offsets.
        Assert.Equal(2, record[1 + 256 + MachineMotionStep.BinSize]);
        Assert.Equal(MillingForceBrief.CutTag, record[1 + 256 + MachineMotionStep.BinSize + 2]);
        // The actual-time block ends the record and starts with its marker.
        Assert.Equal(StepActualTime.BinMarker, record[^StepActualTime.BinSize]);
        Assert.Null(bundle.TryGet(3));
        // Nothing has been replaced yet, so no bundle is marked updated.
        Assert.False(bundle.AnyUpdated());

        byte[] brief = Hi.Common.BinIoUtil.GetBytes(w => { MillingForceBrief.WriteBin(w, new MillingForceBrief(MillingForceBrief.NoCutTag, 0, 0)); });
        // The written brief keeps its tag at byte 1, where the amender sets it.
        Assert.Equal(MillingForceBrief.NoCutTag, brief[1]);
        record[^1] = 9;
        bundle.Replace(1, record);
        // The bundle survives export, Brotli compression and import. Record 1 keeps its edit, and
        // record 2 is unchanged.
        var again = BundleReader.Attach(Bundle.Import("actual-times", 0, 0, 0, new Analysis.BrotliCodec().Compress(bundle.ExportArray()), null));
        Assert.Equal(9, again.TryGet(1)[^1]);
        Assert.Equal(bundle.TryGet(2), again.TryGet(2));
    }

    [Fact]
    public void AnExistingResultFileIsNeverOverwritten()
    {
        string path = Path.Combine(_root, "taken", NcResultRecorder.DatabaseFileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "x");

        // Create refuses an existing file and leaves its content as it was.
        Assert.Throws<IOException>(() => SqliteNcResultStorage.Create(path, "a.nc"));
        Assert.Equal("x", File.ReadAllText(path));
    }

    [Fact]
    public void ATakenResultFolderMakesTheRecorderUseTheNextNumberedOne()
    {
        Directory.CreateDirectory(Path.Combine(_root, "results", "part.nc-run"));

        var completion = RecordRun();

        // A taken folder name gets the suffix -2.
        Assert.Equal(Path.Combine(_root, "results", "part.nc-run-2"), completion.ResultDirectory);
    }

    [Fact]
    public void ARowThatCannotBeBoundIsCountedAndTheRunGoesOn()
    {
        var recorder = new NcResultRecorder(_root, "r", "a.nc", null);
        recorder.AddMachiningStep(Step(0, null, false));
        // A brief with null parts cannot be bound. It is counted as refused, and the step is still
        // stored.
        recorder.AddStepBrief(new StepBrief(0, null, null));

        var completion = recorder.Complete(true, null);

        Assert.Equal((NcResultCompletionOutcome.WctAbsent, 1L, 1L), (completion.Outcome, completion.Counts.Steps, completion.Counts.Refused));
        using var c = Open(completion.DatabasePath);
        Assert.Equal((1, 0), (NcResultMeta.Of(c, 0).StepCount, NcResultMeta.Of(c, 0).BriefCount));
    }

    [Fact]
    public void RecorderWithoutRecordsIsEmptyAndKeepsItsFirstDecision()
    {
        var recorder = new NcResultRecorder(_root, null, null, null);
        // Abort before any record is the recorder's first decision, so a later Complete returns
        // Empty.
        recorder.Abort();

        Assert.Equal(NcResultCompletionOutcome.Empty, recorder.Complete(true, null).Outcome);
        Assert.Equal(NcResultRecorderState.Aborted, recorder.State);
        // An empty recorder creates no result folder.
        Assert.False(Directory.Exists(Path.Combine(_root, "Output")));
    }
}
