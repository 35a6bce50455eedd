using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.MillingForces.Fittings;
using Hi.NcOpt;
using Hi.NcParsers;
using Hi.Numerical.Acts;
using Hi.Numerical.MachiningMotionResolutionUtils;
using Hi.Numerical.StepSelectionUtils;
using Hi.SessionShellUtils;

namespace Hi.MachiningProcs;

/// <summary>
/// The facade that session commands, mission scripts and the web API call while a session is
/// open. Each member forwards to the project service, the machining session or the project.
/// </summary>
public class SessionShell
{
    public SessionShell(LocalProjectService projectService, MachiningSession machiningSession)
    {
        ProjectService = projectService;
        MachiningSession = machiningSession;
    }

    public LocalProjectService ProjectService { get; }
    public MachiningSession MachiningSession { get; }
    /// <summary>
    /// May be null; the members below report through it with ?. and drop the message then.
    /// </summary>
    public ShellProgress ShellProgress => ProjectService.ShellProgress;
    /// <summary>Cancelled when the player abandons the current play.</summary>
    public CancellationToken CancellationToken => ProjectService.PacePlayer.CancellationToken;
    /// <summary>Values that scripts keep across commands of one session.</summary>
    public Dictionary<object, object> Global { get; } = new();

    [Obsolete]
    public Microsoft.CodeAnalysis.Scripting.ScriptOptions ScriptOptions => ProjectService.ScriptOptions;

    /// <summary>
    /// The completion profile of the script editor: one entry per <see cref="JsAceAttribute"/>
    /// member of the web API controller, which names the shell's members.
    /// </summary>
    public static JsonArray JsAceCompletionProfileJsonArray
    {
        // Built afresh on each read, so a caller may change the returned array freely.
        get
        {
            var array = new JsonArray();
            // Members come from the controller type, not from this shell, in reflection order,
            // which is not fixed.
            foreach (var member in typeof(SessionShellController).GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                // Members without the attribute are left out of the profile.
                if (member.GetCustomAttribute<JsAceAttribute>() is not { } ace)
                    continue;
                // caption, snippet, meta and docHTML are the fields the Ace editor's completer
                // reads. The snippet falls back to the member name.
                array.Add(new JsonObject
                {
                    ["caption"] = member.Name,
                    ["snippet"] = ace.Snippet ?? member.Name,
                    ["meta"] = member.MemberType.ToString(),
                    ["docHTML"] = ace.DocContentHtml,
                });
            }
            return array;
        }
    }

    /// <summary>
    /// Null while no project is loaded; the workpiece and known-parameter file then get a null base
    /// directory.
    /// </summary>
    string BaseDirectory => ProjectService.MachiningProject?.BaseDirectory;

    string Resolve(string relPath, PathAccess access) => ProjectService.ResolvePath(relPath, access);

    #region Player

    public void Pace() => ProjectService.PacePlayer.RunToNextPace();

    public void Pause() => ProjectService.PacePlayer.Pause();

    /// <summary>
    /// Relative paths are resolved for reading before the session receives them.
    /// </summary>
    public IEnumerable<Action> RunNcFile(string relNcFilePath, NcKind kind = NcKind.Auto)
        => MachiningSession.RunNcFile(Resolve(relNcFilePath, PathAccess.Read), kind);

    public IEnumerable<Action> RunBrandNcFile(string relNcFilePath)
        => MachiningSession.RunBrandNcFile(Resolve(relNcFilePath, PathAccess.Read), null);

    /// <summary>
    /// Inline text has no file, so fileNameAlternative is passed as its name.
    /// </summary>
    public IEnumerable<Action> RunNc(string ncText, string fileNameAlternative = "--")
        => MachiningSession.RunNc(ncText, fileNameAlternative);

    public bool PlayAct(IAct act, ISentenceCarrier sourceCommand = null, CancellationToken? cancellationToken = null)
        => ProjectService.PlayAct(act, sourceCommand, cancellationToken, ShellProgress);

    public bool PlayToolingTeleport(int toolId) => PlayAct(new ActToolingTeleport(toolId));

    public MachiningStep GetMachiningStep(int stepIndex)
    {
        var strip = ProjectService.ClStrip;
        // An index outside 0..StepCount-1, or a missing strip, gives null instead of throwing.
        if (strip == null || stepIndex < 0 || stepIndex >= strip.StripPosesCount)
            return null;
        return strip.GetStripPos(stepIndex, true)?.MachiningStep;
    }

    /// <summary>
    /// 0 while no strip exists.
    /// </summary>
    public int StepCount => ProjectService.ClStrip?.StripPosesCount ?? 0;

    #endregion

    #region Meshed geometry

    /// <summary>
    /// Handed to the player through RunOnPlayer; the lambda reports to the progress it is given.
    /// </summary>
    public Task<bool> RemoveFlyPieceAsync(IProgress<IMessage> progress)
        => ProjectService.RunOnPlayer(nameof(RemoveFlyPieceAsync), p => ProjectService.WorkpieceService.RemoveFlyPiece(p), progress);

    /// <summary>
    /// CancellationToken is read when the lambda runs, so it is the player's token at that time,
    /// not at the call.
    /// </summary>
    public Task<bool> WriteMeshedGeomAsync(string relFile, IProgress<IMessage> progress)
        => ProjectService.RunOnPlayer(nameof(WriteMeshedGeomAsync), p => ProjectService.WorkpieceService.WriteMeshedGeom(relFile, CancellationToken, p), progress);

    public Task<bool> ReadMeshedGeomAsync(string relFile, IProgress<IMessage> progress)
        => ProjectService.RunOnPlayer(nameof(ReadMeshedGeomAsync), p => ProjectService.WorkpieceService.ReadMeshedGeom(relFile, p), progress);

    public Task<bool> ExportMeshedGeomToStlAsync(string relFile, double resolution_mm, bool balanceNeighbourLevels, IProgress<IMessage> progress)
        => ProjectService.RunOnPlayer(nameof(ExportMeshedGeomToStlAsync), p => ProjectService.WorkpieceService.ExportMeshedGeomToStl(relFile, resolution_mm, balanceNeighbourLevels, p), progress);

    /// <summary>
    /// DiffVisualRadius_mm is likewise read when the work runs, not when it is queued.
    /// </summary>
    public Task<bool> DiffAsync(double detectionRadius_mm, IProgress<IMessage> progress)
        => ProjectService.RunOnPlayer(nameof(DiffAsync), p => ProjectService.WorkpieceService.Diff(detectionRadius_mm, DiffVisualRadius_mm, p), progress);

    /// <summary>
    /// The synchronous forms block the caller until the task finishes, and report to ShellProgress.
    /// </summary>
    public bool WriteMeshedGeom(string relFile) => WriteMeshedGeomAsync(relFile, ShellProgress).GetAwaiter().GetResult();

    public bool ReadMeshedGeom(string relFile) => ReadMeshedGeomAsync(relFile, ShellProgress).GetAwaiter().GetResult();

    public bool ExportMeshedGeomToStl(string relFile, double resolution_mm = 0, bool balanceNeighbourLevels = false)
        => ExportMeshedGeomToStlAsync(relFile, resolution_mm, balanceNeighbourLevels, ShellProgress).GetAwaiter().GetResult();

    public bool Diff(double detectionRadius_mm) => DiffAsync(detectionRadius_mm, ShellProgress).GetAwaiter().GetResult();

    public double DiffVisualRadius_mm { get; set; } = 1;

    public long DispCache_Mb { get; set; } = 1024;

    /// <summary>
    /// Alias of DispCache_Mb; both names share one value.
    /// </summary>
    [Obsolete]
    public long DispCacheMb { get => DispCache_Mb; set => DispCache_Mb = value; }

    /// <summary>The workpiece of the project; its base directory is the project's.</summary>
    public SessionWorkpiece NcWorkpiece => new(BaseDirectory);

    /// <summary>The cutter-location strip that the played programs fill.</summary>
    public SessionCutterLocations CutterLocationFileBag => new(ProjectService.ClStrip);

    /// <summary>
    /// Asks whether <paramref name="relFile"/> may be overwritten; with nobody to ask, it may not.
    /// </summary>
    public bool ConfirmOverwrite(string relFile) => ProjectService.ConfirmOverwrite?.Invoke(relFile) ?? false;

    /// <summary>
    /// Records compare by value. The fresh instance that NcWorkpiece or CutterLocationFileBag
    /// builds on each read therefore equals an earlier one while it wraps the same directory or
    /// strip.
    /// </summary>
    public sealed record SessionWorkpiece(string BaseDirectory);
    public sealed record SessionCutterLocations(ClStrip ClStrip);

    #endregion

    #region Resolution and physics

    public double MachiningResolution_mm
    {
        get => MachiningSession.MachiningResolution_mm;
        set => MachiningSession.MachiningResolution_mm = value;
    }

    /// <summary>Sets the machining resolution; <paramref name="byTool"/> lets each tool refine it.</summary>
    public void SetMachiningResolution(double resolution_mm, bool byTool)
    {
        MachiningResolution_mm = resolution_mm;
        MachiningSession.IsMachiningResolutionByTool = byTool;
    }

    /// <summary>
    /// Same as SetMachiningResolution under another name.
    /// </summary>
    public void UpdateMachiningResolutionByTool(double resolution_mm, bool byTool) => SetMachiningResolution(resolution_mm, byTool);

    /// <summary>Per-command flags that the session holds; none are held.</summary>
    public ISessionCommandFlags GetCommand() => null;

    public interface ISessionCommandFlags
    {
        bool? GetCommand(object command);
    }

    public IMachiningMotionResolution MachiningMotionResolution
    {
        get => MachiningSession.MachiningMotionResolution;
        set => MachiningSession.MachiningMotionResolution = value;
    }

    /// <summary>
    /// A new instance on each read, as with FeedPerTooth below.
    /// </summary>
    public FeedPerCycleMachiningMotionResolution FeedPerCycle => new();

    public FeedPerToothMachiningMotionResolution FeedPerTooth => new();

    public FixedMachiningMotionResolution FixedPace(double linearResolution_mm, double rotaryResolution_deg)
        => new(linearResolution_mm, rotaryResolution_deg);

    public void SetNcResolutionFeedPerCycle() => MachiningMotionResolution = FeedPerCycle;

    public void SetNcResolutionFeedPerTooth() => MachiningMotionResolution = FeedPerTooth;

    public void SetNcResolutionFixed(double linearResolution_mm, double rotaryResolution_deg)
        => MachiningMotionResolution = FixedPace(linearResolution_mm, rotaryResolution_deg);

    /// <summary>
    /// Alias of MillingCycleDivisionNum; both names share one value.
    /// </summary>
    [Obsolete]
    public int MillingForceCycleDivisionNum { get => MillingCycleDivisionNum; set => MillingCycleDivisionNum = value; }

    public int MillingCycleDivisionNum
    {
        get => MachiningSession.MillingCycleDivisionNum;
        set => MachiningSession.MillingCycleDivisionNum = value;
    }

    /// <summary>
    /// These switches live on MachiningSession and the shell keeps no copy, so a change takes
    /// effect on the session at once.
    /// </summary>
    public bool EnableWearEffect { get => MachiningSession.EnableWearEffect; set => MachiningSession.EnableWearEffect = value; }
    public bool EnableCollisionDetection { get => MachiningSession.EnableCollisionDetection; set => MachiningSession.EnableCollisionDetection = value; }
    public bool EnablePauseOnFailure { get => MachiningSession.EnablePauseOnFailure; set => MachiningSession.EnablePauseOnFailure = value; }
    public bool EnablePhysics { get => MachiningSession.EnablePhysics; set => MachiningSession.EnablePhysics = value; }
    public bool EnableChipStockTruncation { get => MachiningSession.EnableChipStockTruncation; set => MachiningSession.EnableChipStockTruncation = value; }
    public bool EnableDeflectionTransformation { get => MachiningSession.EnableDeflectionTransformation; set => MachiningSession.EnableDeflectionTransformation = value; }
    public bool EnableSpindleSlowdownFeedback { get => MachiningSession.EnableSpindleSlowdownFeedback; set => MachiningSession.EnableSpindleSlowdownFeedback = value; }
    public bool EnableCwePhasePairing { get => MachiningSession.EnableCwePhasePairing; set => MachiningSession.EnableCwePhasePairing = value; }
    public double InitSpindleTemperature_C { get => MachiningSession.InitSpindleTemperature_C; set => MachiningSession.InitSpindleTemperature_C = value; }

    #endregion

    #region Step properties

    public void RegisterStepVariable(string key, string name, string unit, string formatString, Func<MachiningStep, object> variableFunc = null)
        => ProjectService.RegisterStepVariable(key, name, unit, formatString, variableFunc);

    public void RegisterStepColorTree(StepColorTree tree) => ProjectService.RegisterStepColorTree(tree);

    #endregion

    #region Time mapping

    /// <summary>
    /// When set, each EndSelection starts a background Map of its key.
    /// </summary>
    public bool EnableMapOnSelectionEnd { get; set; }

    /// <summary>
    /// Replaced by each EndSelection that maps; an earlier task is neither awaited nor cancelled
    /// here.
    /// </summary>
    public Task MapTask { get; set; }

    public void MapSingleByCsvFile(string relCsvFile, MapSingleCsvConfig csvConfig = null)
        => ProjectService.TimeMapping.MapSingleByCsvFile(Resolve(relCsvFile, PathAccess.Read), csvConfig, ProjectService.ClStrip, ShellProgress);

    public void MapSeriesByCsvFile(string relCsvFile, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode, MapSeriesCsvConfig csvConfig)
        => ProjectService.TimeMapping.MapSeriesByCsvFile(Resolve(relCsvFile, PathAccess.Read), cycleSamplingMode, csvConfig, ProjectService.ClStrip, ShellProgress, CancellationToken);

    public void ClearTimeMappingData() => ProjectService.TimeMapping.Clear();

    public bool AddTimeDataByFile(string key, string relFile, string beginTimeText, string endTimeText)
    {
        // Times are parsed with the invariant culture, so "1.5" reads the same on every machine
        // and "1,5" fails. On failure both texts are reported and nothing is added.
        if (!double.TryParse(beginTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var begin)
            || !double.TryParse(endTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out var end))
        {
            ShellProgress?.SystemError(nameof(AddTimeDataByFile), $"{beginTimeText}, {endTimeText}");
            return false;
        }
        return AddTimeDataByFile(key, relFile, begin, end);
    }

    public bool AddTimeDataByFile(string key, string relFile, double beginTime, double endTime)
        => ProjectService.TimeMapping.AddTimeData(key, Resolve(relFile, PathAccess.Read), beginTime, endTime);

    public void Preserve() => ProjectService.TimeMapping.Preserve();
    public void BeginPreserve() => ProjectService.TimeMapping.BeginPreserve();
    public void EndPreserve() => ProjectService.TimeMapping.EndPreserve();

    /// <summary>
    /// The begin anchor defaults to Closest while EndSelection defaults to Ceil; LineSelection
    /// keeps the same pair.
    /// </summary>
    public void BeginSelection(string key, AnchorMode anchorMode = AnchorMode.Closest, IStepShift shift = null)
        => ProjectService.TimeMapping.BeginSelection(key, anchorMode, shift, ProjectService.ClStrip);

    public void EndSelection(string key, AnchorMode anchorMode = AnchorMode.Ceil, IStepShift shift = null)
    {
        ProjectService.TimeMapping.EndSelection(key, anchorMode, shift, ProjectService.ClStrip);
        // Maps the whole key with no file-time section, in UnevenDensists sampling.
        if (EnableMapOnSelectionEnd)
            MapTask = Map(key, null, StepTimeShotUtil.CycleSamplingMode.UnevenDensists);
    }

    public void LineSelection(string key,
        AnchorMode beginAnchorMode = AnchorMode.Closest, IStepShift beginShift = null,
        AnchorMode endAnchorMode = AnchorMode.Ceil, IStepShift endShift = null)
    {
        // The begin must be set before the end, since ending the selection may start mapping it.
        BeginSelection(key, beginAnchorMode, beginShift);
        EndSelection(key, endAnchorMode, endShift);
    }

    public TimeShift ShiftTime_s(double seconds) => new(seconds);

    public DistanceShift ShiftDistance_mm(double distanceShift_mm) => new(distanceShift_mm);

    /// <summary>
    /// Runs on a pool thread; ClStrip and CancellationToken are read when the task starts, not at
    /// the call.
    /// </summary>
    public Task Map(string key, IFileTimeSection fileTimeSection, StepTimeShotUtil.CycleSamplingMode cycleSamplingMode)
        => Task.Run(() => ProjectService.TimeMapping.Map(key, fileTimeSection, cycleSamplingMode, ProjectService.ClStrip, ShellProgress, CancellationToken));

    #endregion

    #region Output files

    /// <summary>
    /// Output templates are resolved for writing; the session's NC names are passed with the
    /// template.
    /// </summary>
    public void WriteShotFiles(string relFileTemplate = "Output/[NcName].shot.csv", double resolutionPeroid_ms = 1)
        => ProjectService.TimeMapping.WriteShotFiles(Resolve(relFileTemplate, PathAccess.Write), resolutionPeroid_ms, MachiningSession.NcNames, ShellProgress);

    /// <summary>
    /// The same call with the two arguments in the other order.
    /// </summary>
    public void WriteShotFiles(double resolutionPeroid_ms, string relFileTemplate) => WriteShotFiles(relFileTemplate, resolutionPeroid_ms);

    public void WriteStepFiles(string relFileTemplate = "Output/[NcName].step.csv")
        => MachiningSession.WriteStepFiles(Resolve(relFileTemplate, PathAccess.Write), ProjectService.ClStrip, ShellProgress);

    /// <summary>
    /// Progress falls back to ShellProgress when none is given.
    /// </summary>
    public IReadOnlyList<string> ConvertClToNcFiles(string relNcFileTemplate = "Output/[NcName].nc", IProgress<IMessage> progress = null)
        => MachiningSession.ConvertClToNcFiles(Resolve(relNcFileTemplate, PathAccess.Write), ProjectService.ClStrip, progress ?? ShellProgress);

    /// <summary>
    /// The Opt properties below read and write this object, so after a replacement they act on the
    /// new one.
    /// </summary>
    public NcOptOption NcOptOption { get; set; } = new();

    /// <summary>
    /// Stops on the player's current cancellation token.
    /// </summary>
    public void OptimizeToFiles(string relFileTemplate = "Output/Opt-[NcName]")
        => NcOptimizer.OptimizeToFiles(NcOptOption, Resolve(relFileTemplate, PathAccess.Write), MachiningSession, ProjectService.ClStrip, ShellProgress, CancellationToken);

    public bool OptEnableFeedrate { get => NcOptOption.EnableFeedrate; set => NcOptOption.EnableFeedrate = value; }
    public double OptExtendedPreDistance_mm { get => NcOptOption.ExtendedPreDistance_mm; set => NcOptOption.ExtendedPreDistance_mm = value; }
    public double OptExtendedPostDistance_mm { get => NcOptOption.ExtendedPostDistance_mm; set => NcOptOption.ExtendedPostDistance_mm = value; }
    public double OptPreferedForce_N { get => NcOptOption.PreferedForce_N; set => NcOptOption.PreferedForce_N = value; }
    public double OptYieldingSafetyFactor { get => NcOptOption.YieldingSafetyFactor; set => NcOptOption.YieldingSafetyFactor = value; }
    public double OptYieldingUtilizationFactor { get => NcOptOption.YieldingUtilizationFactor; set => NcOptOption.YieldingUtilizationFactor = value; }
    public double OptThermalYieldSafetyFactor { get => NcOptOption.ThermalYieldSafetyFactor; set => NcOptOption.ThermalYieldSafetyFactor = value; }
    public double OptThermalYieldUtilizationFactor { get => NcOptOption.ThermalYieldUtilizationFactor; set => NcOptOption.ThermalYieldUtilizationFactor = value; }
    public double OptSpindleTorqueSafetyFactor { get => NcOptOption.SpindleTorqueSafetyFactor; set => NcOptOption.SpindleTorqueSafetyFactor = value; }
    public double OptSpindleTorqueUtilizationFactor { get => NcOptOption.SpindleTorqueUtilizationFactor; set => NcOptOption.SpindleTorqueUtilizationFactor = value; }
    public double OptSpindlePowerSafetyFactor { get => NcOptOption.SpindlePowerSafetyFactor; set => NcOptOption.SpindlePowerSafetyFactor = value; }
    public double OptSpindlePowerUtilizationFactor { get => NcOptOption.SpindlePowerUtilizationFactor; set => NcOptOption.SpindlePowerUtilizationFactor = value; }
    public double OptRapidFeed_mmdmin { get => NcOptOption.RapidFeed_mmdmin; set => NcOptOption.RapidFeed_mmdmin = value; }
    public double OptMinFeedrate_mmdmin { get => NcOptOption.MinFeedrate_mmdmin; set => NcOptOption.MinFeedrate_mmdmin = value; }
    public double OptMaxFeedrate_mmdmin { get => NcOptOption.MaxFeedrate_mmdmin; set => NcOptOption.MaxFeedrate_mmdmin = value; }
    public double OptMaxAcceleration_mmds2 { get => NcOptOption.MaxAcceleration_mmds2; set => NcOptOption.MaxAcceleration_mmds2 = value; }
    public double OptMaxJerk_mmds3 { get => NcOptOption.MaxJerk_mmds3; set => NcOptOption.MaxJerk_mmds3 = value; }
    public bool OptEnableInterpolation { get => NcOptOption.EnableInterpolation; set => NcOptOption.EnableInterpolation = value; }
    public double OptFeedrateAssignmentRatio { get => NcOptOption.FeedrateAssignmentRatio; set => NcOptOption.FeedrateAssignmentRatio = value; }
    public double OptMinFeedPerTooth_mm { get => NcOptOption.MinFeedPerTooth_mm; set => NcOptOption.MinFeedPerTooth_mm = value; }
    public double OptMaxFeedPerTooth_mm { get => NcOptOption.MaxFeedPerTooth_mm; set => NcOptOption.MaxFeedPerTooth_mm = value; }
    public bool OptEnableForwardCompensation { get => NcOptOption.EnableForwardCompensation; set => NcOptOption.EnableForwardCompensation = value; }
    public bool OptEnableSideCompensation { get => NcOptOption.EnableSideCompensation; set => NcOptOption.EnableSideCompensation = value; }
    public bool OptEnableDepthCompensation { get => NcOptOption.EnableDepthCompensation; set => NcOptOption.EnableDepthCompensation = value; }

    #endregion

    #region Training and setup angle

    /// <summary>
    /// Only TrainMillingPara uses this; ReTrainMillingPara passes no dimension.
    /// </summary>
    public int DefaultParaTemplateDimension { get; set; } = 1;

    public void TrainMillingPara(SampleFlag sampleFlag, string dstRelFile, double outlierRatio = 0.1, ICuttingPara initPara = null)
        => ProjectService.TrainMillingPara(sampleFlag, dstRelFile, outlierRatio, initPara, DefaultParaTemplateDimension, ShellProgress);

    public void ReTrainMillingPara(SampleFlag sampleFlag, string dstRelFile, double outlierRatio = 0.1)
        => ProjectService.ReTrainMillingPara(sampleFlag, dstRelFile, outlierRatio, ShellProgress);

    /// <summary>
    /// KnownPara is read from its file now, relative to the project base, and stays null without a
    /// file name. ShotRelFile and DstRelFile are handed on unresolved.
    /// </summary>
    SetupAngleOnlineRequest NewSetupAngleRequest(int toolId, double contactSeconds, string shotRelFile, bool applyToTool,
        string dstRelFile, double outlierRatio, string knownParaRelFile, SampleFlag sampleFlags)
        => new()
        {
            ToolId = toolId,
            ContactSeconds = contactSeconds,
            ShotRelFile = shotRelFile,
            ApplyToTool = applyToTool,
            DstRelFile = dstRelFile,
            OutlierRatio = outlierRatio,
            SampleFlags = sampleFlags,
            KnownPara = knownParaRelFile == null ? null
                : XFactory.GenByFile<ICuttingPara>(BaseDirectory, knownParaRelFile),
        };

    /// <summary>
    /// Only arms the estimate, which runs later at the pace point after the tool's first contact,
    /// so this returns before any result exists.
    /// </summary>
    public void ArmSetupAngleEstimation(int toolId, double contactSeconds, string shotRelFile, bool applyToTool,
        string dstRelFile, double outlierRatio, string knownParaRelFile, SampleFlag sampleFlags)
        => ProjectService.ArmSetupAngleEstimation(
            NewSetupAngleRequest(toolId, contactSeconds, shotRelFile, applyToTool, dstRelFile, outlierRatio, knownParaRelFile, sampleFlags),
            ShellProgress);

    /// <summary>
    /// Runs the estimate in this call for the given slot and stops on the player's cancellation
    /// token.
    /// </summary>
    public SetupAngleOnlineResult EstimateSetupAngleByFirstContact(int toolId, double contactSeconds, string shotRelFile, bool applyToTool,
        string dstRelFile, double outlierRatio, string knownParaRelFile, int slot, SampleFlag sampleFlags)
        => ProjectService.EstimateSetupAngleByFirstContact(
            NewSetupAngleRequest(toolId, contactSeconds, shotRelFile, applyToTool, dstRelFile, outlierRatio, knownParaRelFile, sampleFlags),
            slot, ShellProgress, CancellationToken);

    public double GetToolSetupAngle_deg(int toolId) => ProjectService.GetToolSetupAngle_deg(toolId);
    public void SetToolSetupAngle_deg(int toolId, double angle_deg) => ProjectService.SetToolSetupAngle_deg(toolId, angle_deg);
    public double GetUniformFlutingOffsetAngle_deg(int toolId) => ProjectService.GetUniformFlutingOffsetAngle_deg(toolId);
    public void SetUniformFlutingOffsetAngle_deg(int toolId, double angle_deg) => ProjectService.SetUniformFlutingOffsetAngle_deg(toolId, angle_deg);
    public double GetStickMachiningToolObservationHeight_mm(int toolId) => ProjectService.GetStickMachiningToolObservationHeight_mm(toolId);
    public void SetStickMachiningToolObservationHeight_mm(int toolId, double height_mm) => ProjectService.SetStickMachiningToolObservationHeight_mm(toolId, height_mm);

    #endregion

    #region NC results

    public void BeginNcResultRecording(string relDirectoryTemplate) => ProjectService.BeginNcResultRecording(relDirectoryTemplate);
    public void EndNcResultRecording() => ProjectService.EndNcResultRecording();
    public bool OpenNcResultReview(string relResultDirectory) => ProjectService.OpenNcResultReview(relResultDirectory, ShellProgress);
    public bool CloseNcResultReview() => ProjectService.CloseNcResultReview(ShellProgress);

    #endregion

    #region Messages

    /// <summary>
    /// With no ShellProgress these messages are dropped.
    /// </summary>
    public void Message(string message) => ShellProgress?.SystemMessage(nameof(SessionShell), message);
    public void ProgressMessage(string message) => ShellProgress?.SystemProgress(nameof(SessionShell), message);
    public void WarningMessage(string message) => ShellProgress?.SystemWarning(nameof(SessionShell), message);
    public void ErrorMessage(string message) => ShellProgress?.SystemError(nameof(SessionShell), message);

    /// <summary>Appends the messages collected so far whose severity is one of <paramref name="flags"/> (all when none).</summary>
    public void AppendMessagesToFile(string dstRelFile, params string[] flags)
        => ShellProgress?.AppendToFile(Resolve(dstRelFile, PathAccess.Write), flags);

    #endregion
}
