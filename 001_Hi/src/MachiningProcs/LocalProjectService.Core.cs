using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Hi.Cbtr;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.CutterLocations.ClStrips;
using Hi.Machining;
using Hi.MachiningSteps;
using Hi.Mapping;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.Numerical.Acts;
using Microsoft.Extensions.Logging;

namespace Hi.MachiningProcs;

/// <summary>
/// The project service: holds the loaded project, the player and the engine parts, opens and ends
/// sessions and plays programs on the player thread.
/// </summary>
public partial class LocalProjectService
{
    #region State

    // NC-result recording
    private readonly object ncResultRecordingLock = new();
    private NcResultRecorder ncResultRecorder;
    private NcResultRecorder finishingNcResultRecorder;
    private Action<ClStripPos> recorderPosAdded;
    private Action recorderPlayEnded;
    private string recordingTemplate;
    private NcResultCompletion lastNcResultCompletion;
    private bool recordingProducedResult;
    private bool backgroundAmendsCancelled;
    private readonly CancellationTokenSource backgroundAmendsCancellation = new();
    private bool actualTimesChanged;
    private readonly List<PendingNcResultAmend> pendingAmends = new();
    private readonly List<(int, int)> changedStepRanges = new();
    private Action<string> meshedGeomWriting;
    private Action<bool> waitingForActs;
    // recompute
    private string recomputeFailure;
    private int aEm;
    private int _shellCloseStarted;
    private string _shellCloseRunId;
    // NC-result review
    private readonly object ncResultReviewLock = new();
    private NcResultReview ncResultReview;
    private string loadingReviewDirectory;
    private Action beforeNcResultReviewHoldLock;
    private Action afterNcResultReviewHoldIncrement;
    private int ncResultReviewHookCounter;
    private int ncResultReviewHoldCount;
    private readonly ConcurrentDictionary<string, int> reviewWarnedStepVariableKeys = new();
    private string closedReviewDirectory;
    private int ncResultReviewCloseCount;
    private Action ncResultReviewChanged;
    private long reviewReadCount;
    private readonly object ncResultReviewHoldLock = new();
    private int hostTeardownInFlight;
    // project edits
    private readonly object projectEditLock = new();
    private int projectEditUseCount;
    private TimeSpan projectEditDrainTimeout = TimeSpan.FromSeconds(30);
    private TaskCompletionSource<bool> projectEditGate;
    private readonly object stepDefinitionEditLock = new();

    private MachiningProject machiningProject;
    private string machiningProjectPath;
    private MachiningSession machiningSession;
    private SessionShell sessionShell;
    private Action<MachiningProject, string> machiningProjectChanged;

    #endregion

    /// <summary>Creates the service with its player and engine parts; no project is loaded.</summary>
    public LocalProjectService(ILogger<LocalProjectService> logger = null)
    {
        Logger = logger;
        WorkpieceService = new(() => MachiningProject?.BaseDirectory);
        ShellProgress.Reported += message => MachiningProject?.SessionMessageHost.Add(message);
        PacePlayer.IsFinishedChangedEvent += finished =>
        {
            if (finished)
                RefreshNcResultTracking();
        };
    }

    public ILogger Logger { get; }

    public LocalProjectService GetLocalProjectService() => this;

    /// <summary>Every message of the service and its sessions goes here.</summary>
    public ShellProgress ShellProgress { get; } = new();

    /// <summary>The sink of per-step diagnostics.</summary>
    private IProgress<IMessage> StepDiagnosticProgress => ShellProgress;

    public PacePlayer PacePlayer { get; } = new();

    public MachiningActRunner MachiningActRunner { get; } = new();

    public WorkpieceService WorkpieceService { get; }

    public TimeMapping TimeMapping { get; } = new();

    public MachiningSession MachiningSession => Volatile.Read(ref machiningSession);

    /// <summary>The shell of the open session; null while no session is open.</summary>
    public SessionShell SessionShell => Volatile.Read(ref sessionShell);

    public ClStrip ClStrip => MachiningProject?.ClStrip;

    public MachiningEquipment MachiningEquipment => MachiningProject?.MachiningEquipment;

    public MachiningEquipment SetupEquipment => MachiningProject?.SetupEquipment;

    public MachiningToolHouse MachiningToolHouse => MachiningProject?.MachiningToolHouse;

    /// <summary>Asks the user whether a file may be overwritten; null when nobody can be asked.</summary>
    public Func<string, bool> ConfirmOverwrite { get; set; }

    public Microsoft.CodeAnalysis.Scripting.ScriptOptions ScriptOptions { get; set; } =
        Microsoft.CodeAnalysis.Scripting.ScriptOptions.Default
            .AddReferences(typeof(LocalProjectService).Assembly)
            .AddImports("System", "System.Linq", "Hi.MachiningProcs", "Hi.MachiningSteps");

    /// <summary>How long a recompute or player run waits for a pace point.</summary>
    public TimeSpan RecomputePacePointTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>True while the hosting program shuts the service down.</summary>
    public bool IsHostTeardownInFlight => Volatile.Read(ref hostTeardownInFlight) != 0;

    #region Project

    public MachiningProject MachiningProject
    {
        get => Volatile.Read(ref machiningProject);
        set => SetProject(value, machiningProjectPath);
    }

    public string MachiningProjectPath
    {
        get => machiningProjectPath;
        set => machiningProjectPath = value;
    }

    /// <summary>Raised with the new project and its path after the project changed.</summary>
    public event Action<MachiningProject, string> MachiningProjectChanged
    {
        add => machiningProjectChanged += value;
        remove => machiningProjectChanged -= value;
    }

    /// <summary>
    /// Replaces the project: the open session ends, the edits in flight drain, and the project's
    /// step trees, variables and colours are defined again.
    /// </summary>
    private void SetProject(MachiningProject project, string path)
    {
        EndSession(ShellProgress);
        CloseProjectEditGateAndDrain();
        try
        {
            CloseNcResultReviewCore(null);
            if (project != null)
                project.PacePlayer = PacePlayer;
            Volatile.Write(ref machiningProject, project);
            machiningProjectPath = path;
            RefreshStepKeyAbsence();
            DefineStepColorTree();
            RefreshStepVariables(ShellProgress);
            SendStepColorTreeDefinitionMessages(ShellProgress);
        }
        finally
        {
            OpenProjectEditGate();
        }
        machiningProjectChanged?.Invoke(project, path);
    }

    /// <summary>Makes a new project whose file is <paramref name="path"/> and saves it there.</summary>
    public void NewProject(string path)
    {
        var fullPath = Path.GetFullPath(path);
        SetProject(new MachiningProject { BaseDirectory = Path.GetDirectoryName(fullPath) }, fullPath);
        SaveProject();
    }

    /// <summary>Loads the project file <paramref name="path"/>, its mission registered first.</summary>
    public Task LoadProject(string path)
    {
        var fullPath = Path.GetFullPath(path);
        MachiningProject.Reg();
        var baseDirectory = Path.GetDirectoryName(fullPath);
        var project = Hi.Common.XmlUtils.XFactory.Default.Generate<MachiningProject>(
            XDocument.Load(fullPath).Root, baseDirectory, Path.GetFileName(fullPath), ShellProgress, true, null)
            ?? throw new InvalidDataException($"{fullPath} holds no {MachiningProject.XName}.");
        SetProject(project, fullPath);
        return Task.CompletedTask;
    }

    public void SaveProject()
    {
        var project = MachiningProject ?? throw new InvalidOperationException(Localize.Project_NotSet);
        var path = MachiningProjectPath ?? throw new InvalidOperationException(Localize.Project_NotSet);
        project.MakeXmlSource(project.BaseDirectory, Path.GetFileName(path), false).Save(path);
    }

    public void SaveAsProject(string path)
    {
        var project = MachiningProject ?? throw new InvalidOperationException(Localize.Project_NotSet);
        machiningProjectPath = Path.GetFullPath(path);
        project.BaseDirectory = Path.GetDirectoryName(machiningProjectPath);
        SaveProject();
        machiningProjectChanged?.Invoke(project, machiningProjectPath);
    }

    #endregion

    #region Session

    /// <summary>
    /// Opens a session on the loaded project; the player then plays the project's mission. An open
    /// session is kept.
    /// </summary>
    public bool BeginSession(IProgress<IMessage> progress = null)
    {
        progress ??= ShellProgress;
        var project = MachiningProject;
        if (project == null)
        {
            progress?.SystemError(nameof(BeginSession), Localize.Project_NotSet);
            return false;
        }
        if (MachiningSession != null)
            return true;
        var session = new MachiningSession(this, project, ShellProgress);
        var shell = new SessionShell(this, session);
        Volatile.Write(ref machiningSession, session);
        Volatile.Write(ref sessionShell, shell);
        PacePlayer.PlayeeSource = () => EndOnFailure(project.PlayerCommand?.Run(shell) ?? []);
        project.ClStrip.PosAdded += ObserveSetupAnglePos;
        PacePlayer.IsFinishedChangedEvent += ExpireSetupAngleAtRunEnd;
        return true;
    }

    /// <summary>
    /// The mission's actions as the player plays them: the first that fails, in its command or in
    /// its action, reports its error to the session messages and ends the play.
    /// </summary>
    private IEnumerable<Action> EndOnFailure(IEnumerable<Action> actions)
    {
        using var mission = actions.GetEnumerator();
        bool going = true;
        while (going && ReportFailure(mission.MoveNext))
            yield return () => going = ReportFailure(() => { mission.Current?.Invoke(); return true; });
    }

    /// <summary>Runs <paramref name="run"/>; a failure other than cancelling goes to the session messages as false.</summary>
    private bool ReportFailure(Func<bool> run)
    {
        try
        {
            return run();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ShellProgress.SystemError(nameof(MachiningProject.PlayerCommand), ex.Message, ex);
            return false;
        }
    }

    /// <summary>Ends the open session: the player stops and the recording ends; none open is no fault.</summary>
    public bool EndSession(IProgress<IMessage> progress = null)
    {
        var session = MachiningSession;
        if (session == null)
            return true;
        session.IsSessionTeardownInFlight = true;
        try
        {
            PacePlayer.Terminate();
            StopNcResultRecording(true, false, CancellationToken.None);
            DisarmSetupAngleEstimation(progress);
        }
        finally
        {
            PacePlayer.PlayeeSource = null;
            ClStrip.PosAdded -= ObserveSetupAnglePos;
            PacePlayer.IsFinishedChangedEvent -= ExpireSetupAngleAtRunEnd;
            Volatile.Write(ref sessionShell, null);
            Volatile.Write(ref machiningSession, null);
            session.Dispose();
        }
        return true;
    }

    /// <summary>The live machining: a session is open.</summary>
    private bool IsSessionOpen() => MachiningSession != null;

    private MachiningSession.PacedPlayRefusal GetPacedPlayRefusal(MachiningSession session)
    {
        if (PacePlayer.IsLocked && !PacePlayer.IsOnPlayerThread)
            return MachiningSession.PacedPlayRefusal.PlayerLocked;
        if (session?.IsRunningNcLinesOnOtherThreads == true)
            return MachiningSession.PacedPlayRefusal.OtherThreadRunning;
        return MachiningSession.PacedPlayRefusal.None;
    }

    #endregion

    #region Play

    /// <summary>Raised for each syntax piece of NC text that ran.</summary>
    public event Action<SyntaxPiece> OnSyntaxPieceRan;

    /// <summary>Raised when an NC file has run to its end.</summary>
    public event Action OnNcFileRan;

    internal void RaiseSyntaxPieceRan(SyntaxPiece piece) => OnSyntaxPieceRan?.Invoke(piece);

    internal void RaiseNcFileRan() => OnNcFileRan?.Invoke();

    public bool PlayNcFile(string baseDirectory, string relNcFilePath, NcKind kind = NcKind.Auto, IProgress<IMessage> progress = null)
        => PlaySteps(nameof(PlayNcFile), progress, session => session.RunNcFile(ResolveIn(baseDirectory, relNcFilePath), kind));

    public bool PlayBrandNcFile(string baseDirectory, string relNcFilePath, IProgress<IMessage> progress = null)
        => PlaySteps(nameof(PlayBrandNcFile), progress, session => EnumerateBrandNcFileSteps(ResolveIn(baseDirectory, relNcFilePath), null));

    public bool PlayCsvFile(string baseDirectory, string relFilePath, IProgress<IMessage> progress = null)
        => PlaySteps(nameof(PlayCsvFile), progress, session => EnumerateCsvFileSteps(ResolveIn(baseDirectory, relFilePath), null));

    public bool PlayClFile(string baseDirectory, string relFilePath, IProgress<IMessage> progress = null)
        => PlaySteps(nameof(PlayClFile), progress, session => EnumerateClFileSteps(ResolveIn(baseDirectory, relFilePath), null));

    public bool PlayNc(string ncText, string fileNameAlternative = "--", IProgress<IMessage> progress = null)
        => PlaySteps(nameof(PlayNc), progress, session => session.RunNc(ncText, fileNameAlternative));

    /// <summary>Plays one act; refused while no session is open.</summary>
    public bool PlayAct(IAct act, ISentenceCarrier sourceCommand = null, CancellationToken? cancellationToken = null, IProgress<IMessage> progress = null)
        => PlaySteps(nameof(PlayAct), progress, session => session.RunAct(act, sourceCommand));

    /// <summary>Clears what playing produced (strip, geometry, act state) and rewinds the player.</summary>
    public bool ResetRuntime(IProgress<IMessage> progress = null)
    {
        progress ??= ShellProgress;
        if (!ValidateCanRun(nameof(ResetRuntime), progress))
            return false;
        PacePlayer.Reset();
        ResetNcResultTracking();
        ClearPlayedRuntime(progress);
        RestartSetupAngleEstimation();
        return true;
    }

    /// <summary>Stops the player and returns it to the ready state.</summary>
    public bool ResetPlayer(IProgress<IMessage> progress = null)
    {
        progress ??= ShellProgress;
        if (!ValidateCanRun(nameof(ResetPlayer), progress))
            return false;
        PacePlayer.Reset();
        return true;
    }

    private string ResolveIn(string baseDirectory, string relPath)
        => PathPolicy.Current.Resolve(baseDirectory ?? MachiningProject?.BaseDirectory, relPath.Replace('\\', '/'), PathAccess.Read);

    /// <summary>
    /// Plays the actions that <paramref name="steps"/> gives on the player thread, to the end;
    /// refused without a session or while something else runs.
    /// </summary>
    private bool PlaySteps(string operation, IProgress<IMessage> progress, Func<MachiningSession, IEnumerable<Action>> steps)
    {
        progress ??= ShellProgress;
        var session = MachiningSession;
        if (session == null)
        {
            progress?.SystemError(operation, Localize.NoSession);
            return false;
        }
        if (!ValidateCanRun(operation, progress))
            return false;
        return RunOnPlayerAsync(operation, p =>
        {
            var token = PacePlayer.CancellationToken;
            foreach (var action in steps(session))
            {
                token.ThrowIfCancellationRequested();
                action?.Invoke();
            }
            RefreshNcResultTracking();
            return true;
        }, progress, true).GetAwaiter().GetResult();
    }

    /// <summary>Runs <paramref name="run"/> on the player thread for the shell.</summary>
    internal Task<bool> RunOnPlayer(string operationName, Func<IProgress<IMessage>, bool> run, IProgress<IMessage> progress)
        => RunOnPlayerAsync(operationName, run, progress, true);

    /// <summary>The body of a player run, on the player thread.</summary>
    internal bool RunOnPlayerThread(string operationName, Func<IProgress<IMessage>, bool> run, IProgress<IMessage> progress,
        MachiningSession session, CancellationToken cancellationToken, bool sessionBound)
    {
        if (sessionBound && session != null && !ReferenceEquals(MachiningSession, session))
            return SessionChangedFailure(operationName, progress);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            return run(progress);
        }
        catch (OperationCanceledException)
        {
            progress?.SystemWarning(operationName, Localize.Canceled);
            return false;
        }
        catch (Exception ex)
        {
            progress?.SystemError(operationName, ex.Message, ex);
            return false;
        }
    }

    /// <summary>Reports an error without a progress sink: to the log.</summary>
    private void ReportSystemError(string title, string operation, bool warning)
    {
        if (warning)
            Logger?.LogWarning("{Title}: {Operation}", title, operation);
        else
            Logger?.LogError("{Title}: {Operation}", title, operation);
    }

    private void WarnNcResultReviewFailure(Exception exception, IProgress<IMessage> progress)
    {
        if (progress != null)
            progress.SystemWarning(nameof(NcResultReview), exception.Message, exception);
        else
            Logger?.LogWarning(exception, "{Message}", exception.Message);
    }

    /// <summary>Records that a review has no luggage file.</summary>
    private void MarkNoLuggage(NcResultReview review, IProgress<IMessage> progress)
    {
        review.LuggageState = NcResultLuggageState.None;
    }

    private void ReportSystemErrorOrLog(IProgress<IMessage> progress, string title, string text)
    {
        if (progress != null)
            progress.SystemError(title, text);
        else
            ReportSystemError(title, text, false);
    }

    private static Task AwaitFollowUpAsync(Task followUp) => followUp ?? Task.CompletedTask;

    /// <summary>The NC programs read by a run mirror the project's files; nothing to sync here.</summary>
    private void SyncProgramMirror(bool force)
    {
    }

    /// <summary>No hook runs before a player run or a one-shot starts.</summary>
    private Action TakeRunStartingCallback() => null;
    private Action TakeOneShotStartingCallback() => null;

    /// <summary>Nothing tells the service that the application is closing.</summary>
    private bool IsAppClosing() => false;

    private string GetAppClosedFailureReason() => null;

    private bool Fail(string operationName, IProgress<IMessage> progress, string reason)
    {
        if (progress != null)
            progress.SystemErrorFmt(operationName, FormattableStringFactory.Create("{0}: {1}", operationName, reason));
        else
            ReportSystemError(operationName, reason, false);
        return false;
    }

    private bool RunPendingFailure(string operationName, IProgress<IMessage> progress) => Fail(operationName, progress, Localize.RunPending);
    private bool RunTimedOutFailure(string operationName, IProgress<IMessage> progress) => Fail(operationName, progress, Localize.RunTimedOut);
    private bool SessionChangedFailure(string operationName, IProgress<IMessage> progress) => Fail(operationName, progress, Localize.SessionChanged);
    private bool NcRunningFailure(string operationName, IProgress<IMessage> progress) => Fail(operationName, progress, Localize.NcRunning);
    private bool HostTeardownFailure(string operationName, IProgress<IMessage> progress) => Fail(operationName, progress, Localize.HostTeardown);
    private bool AppClosingFailure(string operationName, IProgress<IMessage> progress) => Fail(operationName, progress, Localize.AppClosing);

    #endregion

    #region Recompute results

    /// <summary>
    /// Recomputes the physics of the played steps, or of <paramref name="toolId"/>'s steps when it is
    /// given (on the player thread). Recorded results are
    /// amended only for steps whose physics changed; the act runner changes none, so no amend follows.
    /// </summary>
    internal StepPhysicsRecomputeResult RecomputeStepPhysicsCore(MachiningSession session, int? criticalStepIndex,
        IProgress<IMessage> progress, CancellationToken cancellationToken, out Task followUp, int? toolId = null)
    {
        followUp = null;
        if (MachiningProject == null)
            return Recompute(StepPhysicsRecomputeOutcome.NoProject);
        MachiningActRunner.WaitAll();
        return MachiningActRunner.RecomputeStepPhysics(ClStrip, session?.EnablePhysics ?? false, criticalStepIndex, toolId, progress, cancellationToken);
    }

    /// <summary>Recomputes step physics for the web API; a tool id narrows the recompute to that tool's steps.</summary>
    public Task<StepPhysicsRecomputeResult> RecomputeStepPhysicsOnPlayerAsync(int? toolId, IProgress<IMessage> progress)
        => RecomputeStepPhysicsAsync(progress, null, toolId);

    private static StepPhysicsRecomputeResult Recompute(StepPhysicsRecomputeOutcome outcome) => new(outcome);

    private StepPhysicsRecomputeResult Refused(StepPhysicsRecomputeOutcome outcome, IProgress<IMessage> progress, string reason)
    {
        progress?.SystemError(nameof(RecomputeStepPhysicsAsync), reason);
        return new StepPhysicsRecomputeResult(outcome, Note: reason);
    }

    private StepPhysicsRecomputeResult NoSessionResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.NoSession, progress ?? ShellProgress, Localize.NoSession);
    private StepPhysicsRecomputeResult AppClosedResult(IProgress<IMessage> progress, string reason) => Refused(StepPhysicsRecomputeOutcome.AppClosed, progress, reason);
    private StepPhysicsRecomputeResult AppClosingResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.AppClosing, progress, Localize.AppClosing);
    private StepPhysicsRecomputeResult InFlightRecoveryResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.InFlight, progress, Localize.RunPending);
    private StepPhysicsRecomputeResult ShellClosingResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.ShellClosing, progress, Localize.ShellClosing);
    private StepPhysicsRecomputeResult NcRunningResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.NcRunning, progress, Localize.NcRunning);
    private StepPhysicsRecomputeResult ActPlayingOffPlayerThreadResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.ActPlayingOffPlayerThread, progress, Localize.ActPlayingOffPlayerThread);
    private StepPhysicsRecomputeResult HostTeardownResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.HostTeardown, progress, Localize.HostTeardown);
    private StepPhysicsRecomputeResult PacePointUnavailableResult(IProgress<IMessage> progress) => Refused(StepPhysicsRecomputeOutcome.PacePointUnavailable, progress, Localize.PlayerUnavailable);

    private StepPhysicsRecomputeResult PacePointTimedOutResult(IProgress<IMessage> progress, TimeSpan timeout)
        => Refused(StepPhysicsRecomputeOutcome.TimedOut, progress, $"{Localize.RunTimedOut} ({timeout.TotalSeconds} s)");

    private StepPhysicsRecomputeResult PacePointTimedOutResult(IProgress<IMessage> progress, string closeRunId, TimeSpan timeout)
        => Refused(StepPhysicsRecomputeOutcome.TimedOut, progress, $"{Localize.RunTimedOut} ({timeout.TotalSeconds} s, {closeRunId})");

    #endregion

    /// <summary>Ends one admitted project edit (see <see cref="ProjectEditAdmission"/>).</summary>
    internal void ReleaseProjectChangeLock() => ReleaseProjectEditUse();

    /// <summary>Ends the session and the player; called once by the host.</summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref hostTeardownInFlight, 1);
        EndSession(null);
        ReleaseNcResultTracking();
        CloseNcResultReviewCore(null);
        PacePlayer.Dispose();
        MachiningActRunner.Dispose();
    }
}
