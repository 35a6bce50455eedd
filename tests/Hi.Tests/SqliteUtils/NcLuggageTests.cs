using Hi.Geom;
using Hi.MachiningProcs;
using Hi.Milling.Engagements;
using Hi.MillingForces;
using Hi.SqliteUtils;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Hi.Tests.SqliteUtils;

public class NcLuggageTests : IDisposable
{
    /// <summary>
    /// The name is unique per run. Dispose swallows IOException, so a file still held does not fail
    /// the test.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "hi-luggage-" + Guid.NewGuid().ToString("N"));

    public NcLuggageTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each of the three vectors carries the force along x, and the test reads the first one's x
    /// back. The third has its sign flipped.
    /// </summary>
    static byte[] Luggage(int step, double force) => Hi.Common.BinIoUtil.GetBytes(w =>
        new MillingForceLuggage(step, [new vec3d_t(force, 0, 0)], [new vec3d_t(0, 0, 1)], [new vec3d_t(-force, 0, 0)]).WriteBin(w));

    /// <summary>
    /// Steps 0 and 2 share one engagement: a side layer at 0.1 spanning 0..π. Step 1 stores NULL.
    /// </summary>
    static readonly byte[] Engagement = Hi.Common.BinIoUtil.GetBytes(new LayerMillingEngagement
    {
        RInterval = 0.1,
        BottomEngagements = new(),
        SideEngagements = new() { [0.1] = new EngagementLayer { Dv = 0.1, Ranges = [new(0, Math.PI)] } },
    }.WriteBin);

    /// <summary>A result database holding the luggage of steps 0..2 (step 1 without engagement).</summary>
    string Source(string name, double force)
    {
        string path = Path.Combine(_root, name);
        // With pooling off, the file is released once written, so it can be archived or rewritten
        // at once.
        using var c = new SqliteConnection($"Data Source={path};Pooling=False");
        c.Open();
        using var command = c.CreateCommand();
        command.CommandText = $"""
            CREATE TABLE IF NOT EXISTS {SqliteNcLuggageStorage.StepLuggageTableName}(StepIndex INTEGER PRIMARY KEY, {SqliteNcLuggageStorage.MillingForceLuggageColumn} BLOB, {SqliteNcLuggageStorage.LayerMillingEngagementColumn} BLOB);
            INSERT OR REPLACE INTO {SqliteNcLuggageStorage.StepLuggageTableName} VALUES (0, $a, $e), (1, $b, NULL), (2, $c, $e);
            """;
        command.Parameters.AddWithValue("$a", Luggage(0, force));
        command.Parameters.AddWithValue("$b", Luggage(1, force));
        command.Parameters.AddWithValue("$c", Luggage(2, force));
        command.Parameters.AddWithValue("$e", Engagement);
        command.ExecuteNonQuery();
        return path;
    }

    [Fact]
    public void RecorderArchivesLuggageThatReadsBackAndAmendsForTheSameResult()
    {
        string source = Source("src.db", 50);
        var recorder = new NcResultRecorder(_root, "r", "a.nc", null);
        var legs = new Hi.MachiningSteps.ProgramZeroLegs(mat4d_t.Idt, mat4d_t.Idt);
        var brief = new Hi.MachiningSteps.SubstractionBrief();
        for (int i = 0; i < 3; i++)
            recorder.AddMachiningStep(new Hi.MachiningSteps.MachiningStepRecord(i, null, new Hi.MachiningSteps.MachineMotionStep { ProgramZeroLegs = legs }, ref brief, null, null));
        // With no WCT writer the outcome is WctAbsent. The source still gets its 3 luggage rows
        // archived.
        var completion = recorder.Complete(false, null, null, source);

        Assert.Equal((NcResultCompletionOutcome.WctAbsent, NcLuggageArchiveOutcome.Archived, 3L), (completion.Outcome, completion.Luggage, completion.LuggageRows));
        string luggagePath = Path.Combine(completion.ResultDirectory, NcResultRecorder.LuggageFileName);
        DateTime created;
        using (var c = SqliteNcResultStorage.CreateConnection(completion.DatabasePath, SqliteOpenMode.ReadOnly))
        {
            c.Open();
            // This is the result's creation time. The sidecar stores it, and Amend must match it
            // exactly.
            created = NcResultMeta.Of(c, 0).CreatedUtc;
        }
        using (var reader = SqliteNcLuggageStorage.OpenRead(luggagePath))
        {
            Assert.True(reader.Meta.Finalized);
            // Steps 0..2 make 3 rows, but only 2 engagements, as step 1 has NULL.
            Assert.Equal((0, 2, 3L, 2L), (reader.Meta.FirstStepIndex, reader.Meta.LastStepIndex, reader.Meta.RowCount, reader.Meta.EngagementRows));
            Assert.Equal(created, reader.Meta.ResultCreatedUtc);
            Assert.True(reader.TryGetMillingForceLuggage(1, out var luggage));
            Assert.Equal(50, luggage.CuttingForcesToToolOnToolRunningCoordinate_N[0].x);
            // A stored row with NULL engagement gives true with null. A missing step gives false,
            // as step 3 does for force.
            Assert.True(reader.TryGetLayerMillingEngagement(1, out var none));
            Assert.Null(none);
            Assert.True(reader.TryGetLayerMillingEngagement(2, out var engagement));
            Assert.Equal(Math.PI, engagement.SideEngagements[0.1].Ranges[0].Max);
            Assert.False(reader.TryGetMillingForceLuggage(3, out _));
            // A range past the last step returns only the steps present: 1 and 2.
            Assert.Equal([1, 2], reader.FindMillingForceLuggages(1, 9).Keys.Order());
        }

        // INSERT OR REPLACE rewrites the same rows, now with force 80.
        Source("src.db", 80);
        // The range (1, 2) copies one row, step 1. Step 2 keeps its force of 50 below.
        var amended = SqliteNcLuggageStorage.Amend(luggagePath, source, created, [(1, 2)], default);
        Assert.Equal((true, 1L, 1, false), (amended.Found, amended.Rows, amended.Ranges, amended.Cancelled));
        // A creation time one tick off is not the same result, so nothing is found.
        Assert.False(SqliteNcLuggageStorage.Amend(luggagePath, source, created.AddTicks(1), [(1, 2)], default).Found);
        using (var reader = SqliteNcLuggageStorage.OpenRead(luggagePath))
        {
            Assert.NotNull(reader.Meta.LuggageAmendedUtc);
            // Amending replaces rows, so the count stays 3.
            Assert.Equal(3L, reader.Meta.RowCount);
            Assert.True(reader.TryGetMillingForceLuggage(1, out var luggage));
            Assert.Equal(80, luggage.CuttingForcesToToolOnToolRunningCoordinate_N[0].x);
            Assert.True(reader.TryGetMillingForceLuggage(2, out luggage));
            Assert.Equal(50, luggage.CuttingForcesToToolOnToolRunningCoordinate_N[0].x);
        }
    }

    [Fact]
    public void ArchiveIsSkippedWithoutRoomAndRefusesAnExistingSidecar()
    {
        string source = Source("src.db", 50);
        string destination = Path.Combine(_root, "l.db");
        // The free space is reported as 10 bytes, less than the archive needs.
        var tight = NcLuggageArchiveOptions.Default with { FreeSpaceOf = _ => 10 };

        var skipped = SqliteNcLuggageStorage.Archive(source, destination, 0, 2, DateTime.UtcNow, null, tight);

        Assert.Equal(NcLuggageArchiveOutcome.Skipped, skipped.Outcome);
        Assert.True(skipped.NeededBytes > 10);
        Assert.False(File.Exists(destination));
        // Amending a sidecar that does not exist reports not found rather than creating it.
        Assert.False(SqliteNcLuggageStorage.Amend(destination, source, DateTime.UtcNow, [(0, 3)], default).Found);
        File.WriteAllText(destination, "x");
        // An existing destination is never overwritten. The archive throws instead.
        Assert.Throws<IOException>(() => SqliteNcLuggageStorage.Archive(source, destination, 0, 2, DateTime.UtcNow, null));
    }

    [Fact]
    public void ASidecarOfANewerSchemaIsRefused()
    {
        string destination = Path.Combine(_root, "l.db");
        SqliteNcLuggageStorage.Archive(Source("src.db", 50), destination, 0, 2, DateTime.UtcNow, null);
        using (var c = new SqliteConnection($"Data Source={destination};Pooling=False"))
        {
            c.Open();
            // A user_version above SchemaVersion makes OpenRead throw rather than read a newer
            // layout.
            new SqliteCommand($"PRAGMA user_version = {SqliteNcLuggageStorage.SchemaVersion + 1}", c).ExecuteNonQuery();
        }

        Assert.Throws<InvalidDataException>(() => SqliteNcLuggageStorage.OpenRead(destination));
    }
}
