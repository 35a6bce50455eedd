using Hi.Common.Messages;
using Hi.MachiningProcs;
using Hi.Milling.MillingTools;
using Hi.SessionCommands;
using Xunit;

namespace Hi.Tests.Session;

/// <summary>The session jobs through <see cref="LocalProjectService"/>, as the web API and the desktop app call them.</summary>
public sealed class SessionJobTests : IDisposable
{
    /// <summary>
    /// Four moves give four steps: G0, G1 Z0, G1 X30 and G1 Y40. The comment line and T3 M6 give
    /// none, but T3 sets tool 3 on every step.
    /// </summary>
    const string Program = """
        (three moves of tool 3)
        T3 M6
        G0 X0 Y0 Z10
        G1 Z0 F600 S8000
        G1 X30 F1200
        G1 Y40
        """;

    readonly string folder = Directory.CreateTempSubdirectory("hi-session-").FullName;
    /// <summary>
    /// Dispose disposes the service before deleting the folder that holds its project and
    /// recordings.
    /// </summary>
    readonly LocalProjectService service = new();
    readonly MessageCollector messages = new();

    string ProjectPath => Path.Combine(folder, "job.hincproj");

    public void Dispose()
    {
        service.Dispose();
        Directory.Delete(folder, true);
    }

    void NewProjectWithToolsAndMission()
    {
        service.NewProject(ProjectPath);
        var house = service.MachiningProject.MachiningEquipment.MachiningToolHouse;
        // The setup angle of 15 on tool 3 is checked again after reload.
        house[3] = new MillingTool { Note = "D10 end mill", SetupAngle_deg = 15 };
        house[7] = new MillingTool { Note = "D6 ball mill" };
        File.WriteAllText(Path.Combine(folder, "part.nc"), Program);
        ((ListCommand)service.MachiningProject.PlayerCommand).CommandEntryList.Add(new EnablingWrapper(new NcFileCommand("part.nc")));
        // The project is saved after the mission is added, so a load sees tools and mission
        // together.
        service.SaveProject();
    }

    /// <summary>
    /// Plays part.nc directly, outside the mission.
    /// </summary>
    bool PlayPart() => service.PlayNcFile(service.MachiningProject.BaseDirectory, "part.nc", NcKind.Auto, messages);

    [Fact]
    public async Task NewProjectWithToolsAndMissionIsSavedAndLoadedEqual()
    {
        NewProjectWithToolsAndMission();
        var saved = File.ReadAllText(ProjectPath);

        var loaded = new LocalProjectService();
        await loaded.LoadProject(ProjectPath);

        var house = loaded.MachiningProject.MachiningEquipment.MachiningToolHouse;
        Assert.Equal([3, 7], house.Keys.Order());
        Assert.Equal(15, ((MillingTool)house[3]).SetupAngle_deg);
        var mission = Assert.IsType<ListCommand>(loaded.MachiningProject.PlayerCommand);
        Assert.Equal("part.nc", Assert.IsType<NcFileCommand>(Assert.Single(mission.CommandEntryList).Command).NcFile);
        loaded.SaveAsProject(Path.Combine(folder, "copy.hincproj"));
        // Saving the loaded project must reproduce the file exactly, so the load-save round trip
        // loses nothing.
        Assert.Equal(saved, File.ReadAllText(Path.Combine(folder, "copy.hincproj")));
    }

    [Fact]
    public void PlayedNcFileBecomesOneStepPerLinearMove()
    {
        NewProjectWithToolsAndMission();
        // A session has to begin before any play. Without one, the play is refused.
        Assert.True(service.BeginSession(messages));

        Assert.True(PlayPart(), string.Join("; ", messages.Messages.Select(m => m.GetNotification())));

        var steps = service.ClStrip.StripPosesThreadSafeSelect(p => p.MachiningStep);
        Assert.Equal(4, steps.Count);
        Assert.All(steps, step => Assert.Equal(3, step.ToolId));
        Assert.True(steps[0].IsRapid);
        // G1 X30 F1200: 30 mm at 1200 mm/min is 1.5 s, cutting with the spindle on.
        Assert.Equal(1.5, steps[2].StepDuration.TotalSeconds, 6);
        Assert.True(steps[2].IsTouched);
        Assert.Equal(30, steps[2].MachineMotionStep.ProgramXyz.x);
        Assert.Equal("G1 Y40", steps[3].Sentence.BlockText.Trim());
    }

    // Reading a stored result back (the folder listing and the review) runs hidden statements of the
    // result store first, so the recording is checked through the store's schema.
    [Fact]
    public void RecordedPlayIsFinalizedWithItsSteps()
    {
        NewProjectWithToolsAndMission();
        service.BeginSession(messages);
        // "[NcName]" is replaced by the NC file name when the result folder is made.
        service.BeginNcResultRecording("Output/results/[NcName]");
        Assert.True(PlayPart());
        service.EndNcResultRecording();

        var completion = service.LastNcResultCompletion;
        Assert.True(completion.IsFinalized, completion.Outcome.ToString());
        Assert.Equal(4, completion.Counts.Steps);
        // With pooling off, the connection releases the file on dispose, before Dispose deletes
        // the folder.
        using var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={completion.DatabasePath};Mode=ReadOnly;Pooling=False");
        db.Open();
        // machining_zero holds one row per played step.
        Assert.Equal(4L, new Microsoft.Data.Sqlite.SqliteCommand("select count(*) from machining_zero", db).ExecuteScalar());
        Assert.False(service.IsNcResultRecording);
    }

    [Fact]
    public void RegisteredStepColorTreeReadsThePlayedSteps()
    {
        NewProjectWithToolsAndMission();
        service.BeginSession(messages);
        PlayPart();
        // The first leaf takes rapid steps. The leaf with no condition takes the rest.
        var tree = new StepColorTree
        {
            Key = "Motion",
            Nodes =
            [
                new StepColorLeaf { Name = "Rapid", When = StepColorCondition.All(new StepColorTerm("IsRapid", StepColorOp.Eq, 1)) },
                new StepColorLeaf { Name = "Cutting" },
            ],
        };

        service.RegisterStepColorTree(tree);

        Assert.True(service.TryGetStepColorTree("Motion", out var compiled));
        // The scan tallies touched steps only: the three feed moves, all cutting.
        var scan = service.ScanStepColorTree(compiled, 0, 100, CancellationToken.None);
        Assert.True(scan.Completed);
        // The range 0..100 is cut to the 4 played steps, so End is 4. Only 3 of them are touched.
        Assert.Equal((4, 3), (scan.End, scan.ScannedSteps));
        Assert.Equal([0, 3], scan.Leaves.Select(leaf => leaf.Steps));
        // Registering the tree also exposes it as a step property under its Key, giving each step
        // its leaf id.
        var motion = service.StepPropertyAccessDictionary["Motion"];
        var leafIds = service.ClStrip.StripPosesThreadSafeSelect(p => motion.GetQuantityFunc(p.MachiningStep));
        var rapidId = compiled.Leaves[0].Id;
        Assert.Equal(rapidId, leafIds[0]);
        // Unlike the scan, the property covers every step, including the untouched rapid.
        Assert.All(leafIds.Skip(1), id => Assert.NotEqual(rapidId, id));
    }

    [Fact]
    public async Task RecomputeOfAToolTakesThatToolsStepsOnly()
    {
        NewProjectWithToolsAndMission();
        service.BeginSession(messages);
        PlayPart();
        // Adds one tool-7 step after the four of part.nc, so it has index 4.
        service.PlayNc("T7 M6\nG1 X5 F600 S1000", "t7", messages);

        var result = await service.RecomputeStepPhysicsOnPlayerAsync(7, messages);

        // Both ends are index 4, the only step of tool 7. The four tool-3 steps are not
        // recomputed.
        Assert.Equal((4, 4), (result.BeginStepIndex, result.EndStepIndex));
    }

    [Fact]
    public void PlayingWithoutSessionIsRefused()
    {
        NewProjectWithToolsAndMission();

        // Without BeginSession the play returns false, reports an error and adds no step.
        Assert.False(PlayPart());

        Assert.Contains(messages.Messages, m => m.GetSeverity() == MessageSeverity.Error);
        Assert.Equal(0, service.ClStrip.StripPosesCount);
    }

    [Fact]
    public void ReviewOfTheFolderBeingRecordedIsRefusedAndItIsNotDeleted()
    {
        NewProjectWithToolsAndMission();
        service.BeginSession(messages);
        service.BeginNcResultRecording("Output/results/[NcName]");
        PlayPart();
        // The result directory may not be set yet when the play returns, so it is polled for up to
        // 5 s.
        Assert.True(SpinWait.SpinUntil(() => service.NcResultRecorder.ResultDirectory != null, 5000));
        // Review and delete take the folder relative to the project folder.
        var recording = Path.GetRelativePath(folder, service.NcResultRecorder.ResultDirectory);

        // The recording is never ended here. While it is open, review is refused and delete
        // throws.
        Assert.False(service.OpenNcResultReview(recording, messages));
        Assert.Throws<InvalidOperationException>(() => service.DeleteNcResult(recording));
        Assert.True(Directory.Exists(Path.Combine(folder, recording)));
    }

    [Fact]
    public void StartedPlayerRunsTheMissionThroughTheShell()
    {
        NewProjectWithToolsAndMission();
        service.BeginSession(messages);

        // The player runs the project's mission on its own, so the test polls IsFinished instead
        // of waiting on a call.
        Assert.True(service.PacePlayer.Start());

        Assert.True(SpinWait.SpinUntil(() => service.PacePlayer.IsFinished, 10000));
        Assert.Equal(4, service.ClStrip.StripPosesCount);
    }

    /// <summary>Plays the mission with <paramref name="estimate"/> before or after the NC file until <paramref name="expected"/> is told.</summary>
    List<string> PlayMissionWithEstimate(SetupAngleEstimationCommand estimate, string expected)
    {
        NewProjectWithToolsAndMission();
        var mission = (ListCommand)service.MachiningProject.PlayerCommand;
        // FirstContact timing puts the estimate before the NC file (entry 0). Any other timing
        // puts it after the file (entry 1).
        mission.CommandEntryList.Insert(estimate.Timing == SetupAngleEstimationTiming.FirstContact ? 0 : 1, new EnablingWrapper(estimate));
        service.BeginSession(messages);
        service.PacePlayer.Start();
        List<string> Notes() => service.ShellProgress.Messages.Select(m => m.GetNotification()).ToList();
        // Notes are read again on each poll. On timeout, the message lists every note seen.
        Assert.True(SpinWait.SpinUntil(() => Notes().Any(n => n.Contains(expected)), 10000), string.Join("; ", Notes()));
        return Notes();
    }

    [Fact]
    public void EstimateWithTheDefaultChannelsRunsToTheShotMapping()
    {
        var notes = PlayMissionWithEstimate(new SetupAngleEstimationCommand { Timing = SetupAngleEstimationTiming.Immediate, ToolId = 3, ContactSeconds = 2, ShotRelFile = "shots.csv" },
            "shots.csv: measured shots are not mapped");

        // The default channels must not set off the Force or Torque complaint.
        Assert.DoesNotContain(notes, n => n.Contains("must include Force or Torque"));
        // No measured shot is mapped to a step.
        Assert.Equal(0, service.LastSetupAngleOnlineResult.MappedStepNum);
    }

    // With 2 s of contact the estimate runs after steps 1-2 (1 s and 1.5 s of cutting); 100 s are never reached.
    [Theory]
    [InlineData(2, "shots.csv: measured shots are not mapped")]
    [InlineData(100, "expired with its run")]
    public void ArmedEstimateSeesThePlayedStepsAndExpiresWithTheRun(double contactSeconds, string expected)
    {
        PlayMissionWithEstimate(new SetupAngleEstimationCommand { ContactSeconds = contactSeconds, ShotRelFile = "shots.csv" }, expected);

        // In both cases the estimate is no longer armed once the run has ended.
        Assert.False(service.IsSetupAngleEstimationArmed);
    }

    [Fact]
    public void MissionScriptRunsWithTheShellAndOneReachingFilesIsRejected()
    {
        NewProjectWithToolsAndMission();
        var mission = (ListCommand)service.MachiningProject.PlayerCommand;
        mission.CommandEntryList.Clear();
        // A script that reaches System.IO is rejected, with an error naming its title "io".
        mission.CommandEntryList.Add(new EnablingWrapper(new ScriptCommand { Title = "io", Script = "System.IO.File.ReadAllText(\"part.nc\")" }));
        // RunNcFile plays part.nc, so the rejected first script does not stop the second.
        mission.CommandEntryList.Add(new EnablingWrapper(new ScriptCommand { Title = "nc", Script = "RunNcFile(\"part.nc\")" }));
        service.BeginSession(messages);

        service.PacePlayer.Start();

        Assert.True(SpinWait.SpinUntil(() => service.PacePlayer.IsFinished, 60000));
        Assert.Contains(service.ShellProgress.Messages, m => m.GetSeverity() == MessageSeverity.Error && m.GetNotification().Contains("io"));
        Assert.Equal(4, service.ClStrip.StripPosesCount);
    }

    [Fact]
    public void MissionWhoseFirstFileIsMissingEndsWithTheErrorAndThePlayingGoesOn()
    {
        NewProjectWithToolsAndMission();
        ((ListCommand)service.MachiningProject.PlayerCommand).CommandEntryList.Insert(0, new EnablingWrapper(new NcFileCommand("missing.nc")));
        // missing.nc is put ahead of part.nc in the mission.
        service.BeginSession(messages);

        service.PacePlayer.Start();

        Assert.True(SpinWait.SpinUntil(() => service.PacePlayer.IsFinished, 10000));
        Assert.Contains(service.ShellProgress.Messages, m => m.GetSeverity() == MessageSeverity.Error && m.GetNotification().Contains("missing.nc"));
        // The play ended at the missing file: part.nc, the entry after it, did not run.
        Assert.Equal(0, service.ClStrip.StripPosesCount);
        // After the mission error, the session still accepts a direct play.
        Assert.True(PlayPart(), string.Join("; ", messages.Messages.Select(m => m.GetNotification())));
        Assert.Equal(4, service.ClStrip.StripPosesCount);
    }
}
