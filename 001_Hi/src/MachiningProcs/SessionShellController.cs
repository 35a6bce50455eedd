/*
 * Exposes a machining session's shell both as a web API under api/SessionShell/[action] and as
 * members for script callers. Most members forward straight to the SessionShell obtained from the
 * injected LocalProjectService. Actions whose work reports success as a bool call the project
 * service or an async shell method with a progress from CollectingProgress. They answer 200 Ok on
 * success, or 409 Conflict carrying the messages gathered during that call. Public properties and
 * NonAction methods are never routed; only the remaining public methods become HTTP actions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Hi.Common.Messages;
using Hi.Geom;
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
[ApiController]
[Route("api/[controller]/[action]")]
[RequireActiveSession]
[ProducesResponseType(typeof(ApiActionResult), StatusCodes.Status409Conflict)]
public partial class SessionShellController : ControllerBase
{
    /// <summary>
    /// Injected through the constructor; every project, player and session lookup in both partial
    /// files goes through it.
    /// </summary>
    readonly LocalProjectService projectService;
    public SessionShellController(
        LocalProjectService projectService
        )
    {
        this.projectService = projectService;
    }

    /// <summary>
    /// Single accessor for the injected service, also used by CollectingProgress in the Methods
    /// partial.
    /// </summary>
    LocalProjectService ProjectService() => projectService;

    /// <summary>
    /// Supplies BaseDirectory, which the Play*File actions pass to the project service together
    /// with the caller's relative path.
    /// </summary>
    internal MachiningProject MachiningProject()
    {
        return ProjectService().MachiningProject;
    }
    /// <summary>
    /// Null when the project service holds no shell. Members that read it without ?. or a check
    /// rely on an active session shell being present.
    /// </summary>
    public SessionShell? SessionShell => ProjectService()?.SessionShell;
#pragma warning disable CS0612
    public Microsoft.CodeAnalysis.Scripting.ScriptOptions ScriptOptions => SessionShell.ScriptOptions;
#pragma warning restore CS0612
    /// <summary>
    /// Static, so SessionShell here names the type rather than the instance property above; reading
    /// this profile needs no session.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray JsAceCompletionProfileJsonArray => SessionShell.JsAceCompletionProfileJsonArray;
    /// <summary>
    /// Returns whatever dictionary the shell exposes as Global; keys and values are untyped
    /// objects.
    /// </summary>
    [JsAce("Global[$1key]")]
    public Dictionary<object, object> Global => SessionShell.Global;
    public MachiningSession MachiningSession => SessionShell.MachiningSession;

    /// <summary>
    /// A void HTTP action: ASP.NET Core answers 200 with an empty body once the shell call returns,
    /// and an exception escapes instead of becoming a 409 result.
    /// </summary>
    [JsAce(@"Pace();")]
    [HttpPost]
    public void Pace()
    {
        SessionShell.Pace();
    }

    /// <summary>
    /// Exposed under a different name from the shell's EnableMapOnSelectionEnd, but both the getter
    /// and the setter go to that one shell flag.
    /// </summary>
    [JsAce]
    public bool EnableAutoMapOnSelectionEnd
    {
        get
        {
            return SessionShell.EnableMapOnSelectionEnd;
        }
        set
        {
            SessionShell.EnableMapOnSelectionEnd = value;
        }
    }

    /// <summary>
    /// NonAction, so only in-process callers reach it. It returns the shell's sequence of Action
    /// objects without enumerating them here, unlike PlayNcFile, which goes through the project
    /// service.
    /// </summary>
    [JsAce(@"RunNcFile($1""ncFile"");")]
    [NonAction]
    public IEnumerable<Action> RunNcFile(string relNcFilePath, NcKind kind = NcKind.Auto)
    {
        return SessionShell.RunNcFile(relNcFilePath, kind);
    }

    /// <summary>
    /// Same as RunNcFile but with no NcKind parameter to pass on.
    /// </summary>
    [JsAce(@"RunBrandNcFile($1""ncFile"");")]
    [NonAction]
    public IEnumerable<Action> RunBrandNcFile(string relNcFilePath)
    {
        return SessionShell.RunBrandNcFile(relNcFilePath);
    }

    /// <summary>
    /// The relative path is paired with the project's base directory, and kind defaults to
    /// NcKind.Auto. A false result from the project service turns the messages reported during this
    /// call into a 409 body.
    /// </summary>
    [JsAce(@"PlayNcFile($1""ncFile"");")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayNcFile(string relNcFilePath, NcKind kind = NcKind.Auto)
    {
        // A fresh collector per request, so a 409 body holds only messages from this call; each
        // message still reaches the shell progress too.
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayNcFile(
                MachiningProject().BaseDirectory, relNcFilePath, kind, progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Same flow as PlayNcFile, calling PlayBrandNcFile on the project service with no NcKind.
    /// </summary>
    [JsAce(@"PlayBrandNcFile($1""ncFile"");")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayBrandNcFile(string relNcFilePath)
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayBrandNcFile(
                MachiningProject().BaseDirectory, relNcFilePath, progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Same flow as PlayNcFile, for a CSV file passed with the project base directory.
    /// </summary>
    [JsAce(@"PlayCsvFile($1""csvFile"");")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayCsvFile(string relFilePath)
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayCsvFile(
                MachiningProject().BaseDirectory, relFilePath, progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Same flow as PlayNcFile, for a CL file passed with the project base directory.
    /// </summary>
    [JsAce(@"PlayClFile($1""clFile"");")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayClFile(string relFilePath)
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayClFile(
                MachiningProject().BaseDirectory, relFilePath, progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }


    /// <summary>
    /// Unlike the Play actions, a successful run reports to SessionShell.ShellProgress directly, so
    /// its messages are not returned. The 200 body is the string list the shell returns.
    /// </summary>
    [JsAce(Snippet = @"ConvertClToNcFiles(""Output/[NcName].nc"")",
           DocContentHtml = @"Convert the played CLSF into NC files by substitute template keyword ""[NcName]"": Siemens text for a Siemens NC controller, Fanuc text for every other (a Heidenhain controller does not read that text; the conversion warns that it wrote Fanuc text)")]
    [HttpPost]
    [ProducesResponseType(typeof(IReadOnlyList<string>),StatusCodes.Status200OK)]
    public ActionResult<IReadOnlyList<string>> ConvertClToNcFiles(
        string relNcFileTemplate = @"Output/[NcName].nc"
        )
    {
        // While the pace player is locked, the conversion is not attempted. A system error built
        // from two string-table entries goes into a fresh collector and comes back as a 409.
        if( ProjectService().PacePlayer.IsLocked )
        {
            var (progress, collector) = CollectingProgress();
            MessageUtil.SystemError( progress,
                App.Resources.StringTable.StringAt1531(), App.Resources.StringTable.StringAt1532() );
            return Failure(collector);
        }
        // The ! operator only silences the nullable warning and adds no runtime check, so an
        // active shell is still required.
        return Ok(SessionShell!.ConvertClToNcFiles( relNcFileTemplate, SessionShell.ShellProgress ));
    }

    /// <summary>
    /// NonAction counterpart of PlayNc: hands back the shell's Action sequence for the given text
    /// without playing it here.
    /// </summary>
    [JsAce(Snippet = @"RunNc($1""ncCommand"",$2""""(Direct Command)"""");",
           DocContentHtml = @"Run NC. second parameter is the file name alternative shows in the log.")]
    [NonAction]
    public IEnumerable<Action> RunNc(
        string ncText,
        string fileNameAlternative = @"--"
        )
    {
        return SessionShell.RunNc(
            ncText , fileNameAlternative
        );
    }

    /// <summary>
    /// Plays raw NC text, so no base directory is involved. The project service's bool chooses
    /// between 200 and a 409 with the collected messages.
    /// </summary>
    [JsAce(Snippet = @"PlayNc($1""ncCommand"",$2""""(Direct Command)"""");",
           DocContentHtml = @"Play NC. second parameter is the file name alternative shows in the log.")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayNc(
        string ncText,
        string fileNameAlternative = @"--"
        )
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayNc(
                ncText, fileNameAlternative, progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }
    /// <summary>
    /// Forwards the optional source command and cancellation token unchanged. The returned bool is
    /// the shell's own result, with no 409 mapping.
    /// </summary>
    [JsAce]
    [NonAction]
    public bool PlayAct( IAct act, ISentenceCarrier? sourceCommand = null, CancellationToken? cancellationToken = null )
    {
        return SessionShell.PlayAct( act, sourceCommand, cancellationToken );
    }

    /// <summary>
    /// Wraps toolId in an ActToolingTeleport and plays it through ProjectService().PlayAct, not
    /// through the shell's PlayAct that the NonAction method above uses.
    /// </summary>
    [JsAce]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayToolingTeleport(int toolId)
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayAct(
                new ActToolingTeleport(toolId), progress: progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Packs the six query values, in the given order, into one dvec3d_t before playing it as an
    /// ActClTeleport. For example, x=10, y=0, z=50, i=0, j=0, k=1 gives dvec3d_t(10,0,50,0,0,1).
    /// </summary>
    [JsAce]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult PlayClTeleport(
        double x,
        double y,
        double z ,
        double i ,
        double j,
        double k
        )
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().PlayAct(
                new ActClTeleport( new dvec3d_t(x,y,z,i,j,k) ), progress: progress ) )
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Awaits the shell's async removal. A false result returns 409 with the messages reported
    /// while it ran, including those reported after an await.
    /// </summary>
    [JsAce]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> RemoveFlyPiece()
    {
        var (progress, collector) = CollectingProgress();
        if (false == await SessionShell!.RemoveFlyPieceAsync(progress) )
        {
            return Failure(collector);
        }
        return Ok();
    }
    /// <summary>
    /// Same 200 or 409 pattern, awaiting the shell's async write of relFile.
    /// </summary>
    [JsAce(@"WriteMeshedGeom($1""dstFile"")")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> WriteMeshedGeom(string relFile)
    {
        var (progress, collector) = CollectingProgress();
        if (false == await SessionShell!.WriteMeshedGeomAsync(relFile, progress))
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Same 200 or 409 pattern, awaiting the shell's async read of relFile.
    /// </summary>
    [JsAce(@"ReadMeshedGeom($1""srcFile"")")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> ReadMeshedGeom(string relFile)
    {
        var (progress, collector) = CollectingProgress();
        if (false == await SessionShell!.ReadMeshedGeomAsync(relFile, progress))
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// resolution_mm and balanceNeighbourLevels default to 0 and false. They are passed through
    /// unchanged, since nothing here checks them.
    /// </summary>
    [JsAce(@"ExportMeshedGeomToStl($1""dstFile"",$2resolution_mm)")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> ExportMeshedGeomToStl(
        string relFile,
        double resolution_mm = 0 ,
        bool   balanceNeighbourLevels = false
        )
    {
        var (progress, collector) = CollectingProgress();
        if (false == await SessionShell!.ExportMeshedGeomToStlAsync(
            relFile,resolution_mm, balanceNeighbourLevels,
            progress))
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Each obsolete alias stays a routed HTTP action under its old name and returns the very task
    /// the new action returns, so requests to the old routes get the same result.
    /// </summary>
    [Obsolete("Legacy alias; use WriteMeshedGeom instead.")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public Task<ActionResult> WriteRuntimeGeom(string relFile) => WriteMeshedGeom(relFile);

    [Obsolete("Legacy alias; use ReadMeshedGeom instead.")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public Task<ActionResult> ReadRuntimeGeom(string relFile) => ReadMeshedGeom(relFile);

    /// <summary>
    /// Keeps the same defaults as ExportMeshedGeomToStl, so an old request that omits them behaves
    /// like a new one.
    /// </summary>
    [Obsolete("Legacy alias; use ExportMeshedGeomToStl instead.")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public Task<ActionResult> ExportRuntimeGeomToStl(
        string relFile,
        double resolution_mm = 0 ,
        bool   balanceNeighbourLevels = false
        ) => ExportMeshedGeomToStl(relFile,resolution_mm, balanceNeighbourLevels);

    /// <summary>
    /// A stored shell setting, separate from the detectionRadius_mm argument that each Diff call
    /// takes.
    /// </summary>
    [JsAce]
    public double DiffVisualRadius_mm
    {
        get
        {
            return SessionShell.DiffVisualRadius_mm;
        }
        set
        {
            SessionShell.DiffVisualRadius_mm = value;
        }
    }

    /// <summary>
    /// The detection radius is given per call; a false result from the shell gives 409 with the
    /// collected messages.
    /// </summary>
    [JsAce(@"Diff($1detectionRadius_mm)")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> Diff(double detectionRadius_mm)
    {
        var (progress, collector) = CollectingProgress();
        if (false == await SessionShell!.DiffAsync(detectionRadius_mm, progress))
        {
            return Failure(collector);
        }
        return Ok();
    }
    /// <summary>
    /// Plain pass-through to the shell's cache size setting.
    /// </summary>
    [JsAce]
    public long DispCache_Mb
    {
        get 
        { 
            return SessionShell.DispCache_Mb; 
        }
        set 
        { 
            SessionShell.DispCache_Mb = value; 
        }
    }

    /// <summary>
    /// Forwards to the shell's own DispCacheMb, not to DispCache_Mb above.
    /// </summary>
    [Obsolete]
    public long DispCacheMb
    {
        get
        {
            return SessionShell.DispCacheMb;
        }
        set
        {
            SessionShell.DispCacheMb = value;
        }
    }

    /// <summary>
    /// Obsolete name that goes through MachiningResolution_mm below, so both names read and write
    /// the same shell value.
    /// </summary>
    [JsAce]
    [Obsolete]
    public double MachiningResolution
    {
        get
        {
            return MachiningResolution_mm;
        }
        set
        {
            MachiningResolution_mm = value;
        }
    }

    [JsAce]
    public double MachiningResolution_mm
    {
        get
        {
            return SessionShell.MachiningResolution_mm;
        }
        set
        {
            SessionShell.MachiningResolution_mm = value;
        }
    }

    /// <summary>
    /// Settable with any IMachiningMotionResolution. The SetNcResolution* actions below change the
    /// choice over HTTP through the shell's own setters.
    /// </summary>
    [JsAce]
    public IMachiningMotionResolution MachiningMotionResolution
    {
        get
        {
            return SessionShell.MachiningMotionResolution;
        }
        set
        {
            SessionShell.MachiningMotionResolution = value;
        }
    }

    /// <summary>
    /// Read-only from here; returns whatever the shell's FeedPerCycle returns.
    /// </summary>
    [JsAce]
    public FeedPerCycleMachiningMotionResolution FeedPerCycle
    {
        get
        {
            return SessionShell.FeedPerCycle;
        }
    }

    /// <summary>
    /// Read-only from here; returns whatever the shell's FeedPerTooth returns.
    /// </summary>
    [JsAce]
    public FeedPerToothMachiningMotionResolution FeedPerTooth
    {
        get
        {
            return SessionShell.FeedPerTooth;
        }
    }

    /// <summary>
    /// NonAction, so script callers get the resolution object back. Over HTTP, SetNcResolutionFixed
    /// takes the same two numbers instead.
    /// </summary>
    [JsAce(@"FixedPace($1linearResolution_mm, $2rotaryResolution_deg)")]
    [NonAction]
    public FixedMachiningMotionResolution FixedPace(
        double linearResolution_mm,
        double rotaryResolution_deg)
    {
        return SessionShell.FixedPace(
            linearResolution_mm,
            rotaryResolution_deg );
    }

    /// <summary>
    /// Void action with no argument; the shell decides what feed-per-cycle resolution to use.
    /// </summary>
    [HttpPost]
    public void SetNcResolutionFeedPerCycle()
    {
        SessionShell.SetNcResolutionFeedPerCycle();
    }

    /// <summary>
    /// Void action with no argument; the shell decides what feed-per-tooth resolution to use.
    /// </summary>
    [HttpPost]
    public void SetNcResolutionFeedPerTooth()
    {
        SessionShell.SetNcResolutionFeedPerTooth();
    }

    /// <summary>
    /// Both values go to the shell unchanged and nothing checks them here; over HTTP, they arrive
    /// as query values named as in the signature.
    /// </summary>
    [HttpPost]
    public void SetNcResolutionFixed(double linearResolution_mm, double rotaryResolution_deg)
    {
        SessionShell.SetNcResolutionFixed(
            linearResolution_mm, 
            rotaryResolution_deg);
    }
    /// <summary>
    /// Obsolete; forwards to the shell's MillingForceCycleDivisionNum, not through
    /// MillingCycleDivisionNum below.
    /// </summary>
    [JsAce]
    [Obsolete]
    public int MillingForceCycleDivisionNum
    {
        get
        {
            return SessionShell.MillingForceCycleDivisionNum;
        }
        set
        {
            SessionShell.MillingForceCycleDivisionNum = value;
        }
    }

    /// <summary>
    /// Plain pass-through; no bounds are checked here, so zero or negative values reach the shell
    /// unchanged.
    /// </summary>
    [JsAce]
    public int MillingCycleDivisionNum
    {
        get
        { 
            return SessionShell.MillingCycleDivisionNum; 
        }
        set 
        { 
            SessionShell.MillingCycleDivisionNum = value;
        }
    }

    /// <summary>
    /// This and the following Enable* flags each read and write one shell flag with no logic of
    /// their own.
    /// </summary>
    [JsAce]
    public bool EnableWearEffect
    {
        get 
        { 
            return SessionShell.EnableWearEffect; 
        }
        set 
        { 
            SessionShell.EnableWearEffect = value; 
        }
    }

    [JsAce(DocContentHtml = @"Enable Collision Detection.")]
    public bool EnableCollisionDetection
    {
        get
        {
            return SessionShell.EnableCollisionDetection;
        }
        set
        {
            SessionShell.EnableCollisionDetection = value;
        }
    }

    [JsAce(DocContentHtml = @"Enable Pause On Failure.")]
    public bool EnablePauseOnFailure
    {
        get 
        { 
            return SessionShell.EnablePauseOnFailure; 
        }
        set 
        { 
            SessionShell.EnablePauseOnFailure = value;
        }
    }

    [JsAce(DocContentHtml = @"Enable milling force evaluation.")]
    public bool EnablePhysics
    {
        get 
        { 
            return SessionShell.EnablePhysics; 
        }
        set 
        { 
            SessionShell.EnablePhysics = value; 
        }
    }

    /// <summary>
    /// The value reaches the shell unchanged, with no range check here.
    /// </summary>
    [JsAce(DocContentHtml = @"Spindle Temperature on initialization.")]
    public double InitSpindleTemperature_C
    {
        get 
        { 
            return SessionShell.InitSpindleTemperature_C;
        }
        set 
        { 
            SessionShell.InitSpindleTemperature_C = value;
        }
    }

    /// <summary>
    /// variableFunc may be left null; by its signature it receives a possibly null MachiningStep
    /// and returns a possibly null value.
    /// </summary>
    [JsAce(Snippet = @"RegisterStepVariable(""$1key"",""$2name"",""$3unit"",""$4formatString"",""$5variableFunc"")",
    DocContentHtml = "<p>Register Step Variable.</p>"
    + " <p>\"unit\" is nullable</p>"
    + " <p>\"formatString\" is nullable</p>")]
    [NonAction]
    public void RegisterStepVariable(
        string key,
        string name,
        string unit,
        string formatString,
        Func<MachiningStep?, object?>? variableFunc = null
        )
    {
        SessionShell.RegisterStepVariable( key, name, unit, formatString, variableFunc );
    }

    /// <summary>
    /// NonAction, since the tree is an object graph that only in-process callers can pass.
    /// </summary>
    [JsAce(Snippet = @"RegisterStepColorTree($1tree)",
           DocContentHtml = "<p>Register a color tree for this session: a step property whose value is the id of the leaf a step falls into, colored one color per leaf.</p>"
               + " <p>Build the tree with object initializers: new StepColorTree { Key = \"Load\", Nodes = [ new StepColorLeaf { Name = \"Rapid\", When = StepColorCondition.All(new StepColorTerm(\"IsRapid\", StepColorOp.Eq, 1)) }, new StepColorLeaf { Name = \"Cutting\", ValueKey = \"Mrr_mm3ds\" } ] }. A leaf without When takes every step that reaches it; a leaf without Hue_deg gets a hue of its own.</p>")]
    [NonAction]
    public void RegisterStepColorTree( StepColorTree tree )
    {
        SessionShell.RegisterStepColorTree( tree );
    }

    /// <summary>
    /// Routed under this name but calls the shell's MapSingleByCsvFile. csvFile is passed as given,
    /// with no base directory added.
    /// </summary>
    [JsAce(Snippet = @"EmbedSingleDataPerStepByCsvFile($1""csvFile"")")]
    [HttpPost]
    public void EmbedSingleDataPerStepByCsvFile(string csvFile)
    {
        SessionShell.MapSingleByCsvFile(csvFile);
    }

    /// <summary>
    /// stepIndex is passed straight to the shell; StepCount below reports how many steps the shell
    /// holds.
    /// </summary>
    [JsAce(Snippet = @"GetMachiningStep($1""stepIndex"")")]
    [NonAction]
    public MachiningStep GetMachiningStep(int stepIndex)
    {
        return SessionShell.GetMachiningStep(stepIndex);
    }

    /// <summary>
    /// Obsolete alias that returns exactly what GetMachiningStep returns.
    /// </summary>
    [Obsolete("Renamed GetMachiningStep: the method returns a MachiningStep.")]
    [NonAction]
    public MachiningStep GetMillingStep(int stepIndex)
    {
        return GetMachiningStep(stepIndex);
    }

    [JsAce]
    public int StepCount => SessionShell.StepCount;

    /// <summary>
    /// The routed overload takes the template first and defaults to a period of 1. The NonAction
    /// overload below takes the period first, so the two differ only in parameter order and
    /// routing.
    /// </summary>
    [JsAce(Snippet = @"WriteShotFiles(""Output/[NcName].shot.csv"",resolutionPeroid_ms)",
           DocContentHtml = @"Write time series data by resolutionPeroid_ms")]
    [HttpPost]
    public void WriteShotFiles(
        string relFileTemplate = @"Output/[NcName].shot.csv", double resolutionPeroid_ms = 1)
    {
        SessionShell.WriteShotFiles(relFileTemplate, resolutionPeroid_ms);
    }

    /// <summary>
    /// Not routed; it forwards to the shell's overload with the period first.
    /// </summary>
    [NonAction]
    public void WriteShotFiles(double resolutionPeroid_ms, string relFileTemplate)
    {
        SessionShell.WriteShotFiles(resolutionPeroid_ms, relFileTemplate);
    }

    /// <summary>
    /// The template defaults to Output/[NcName].step.csv and is passed on unchanged.
    /// </summary>
    [JsAce(Snippet = @"WriteStepFiles(""Output/[NcName].step.csv"")",
           DocContentHtml = @"Write step series data.")]
    [HttpPost]
    public void WriteStepFiles(string relFileTemplate = @"Output/[NcName].step.csv")
    {
        SessionShell.WriteStepFiles(relFileTemplate);
    }

    /// <summary>
    /// Void action; clears whatever time-mapping data the shell holds.
    /// </summary>
    [JsAce]
    [HttpPost]
    public void ClearTimeMappingData()
    {
        SessionShell.ClearTimeMappingData();
    }

    /// <summary>
    /// The routed overload takes begin and end times as text, which the shell interprets. Its bool
    /// comes back as the 200 body, so a false result is not a 409.
    /// </summary>
    [JsAce(@"AddTimeDataByFile($1key, $2relFile, $3beginTime, $4endTime)")]
    [HttpPost]
    public bool AddTimeDataByFile(string key, string relFile, string beginTimeText, string endTimeText)
    {
        return SessionShell.AddTimeDataByFile(key, relFile, beginTimeText, endTimeText);
    }

    /// <summary>
    /// Not routed, yet it shares the routed overload's snippet; it takes the times as doubles.
    /// </summary>
    [JsAce(@"AddTimeDataByFile($1key, $2relFile, $3beginTime, $4endTime)")]
    [NonAction]
    public bool AddTimeDataByFile(string key, string relFile, double beginTime, double endTime)
    {
        return SessionShell.AddTimeDataByFile(key, relFile, beginTime, endTime);
    }

    /// <summary>
    /// Pass-through to the shell's optimization option object.
    /// </summary>
    [JsAce]
    public NcOptOption NcOptOption
    {
        get
        {
            return SessionShell.NcOptOption;
        }
        set
        {
            SessionShell.NcOptOption = value;
        }
    }

    /// <summary>
    /// Carries no JsAce attribute, unlike its neighbours, and as a property it is never routed.
    /// </summary>
    public bool EnableCwePhasePairing
    {
        get => SessionShell.EnableCwePhasePairing;
        set => SessionShell.EnableCwePhasePairing = value;
    }

    /// <summary>
    /// Each Opt* property from here through OptEnableDepthCompensation forwards one setting to the
    /// shell. No range checks happen here, so a value such as a negative feedrate reaches the shell
    /// unchanged.
    /// </summary>
    [JsAce] 
    public bool OptEnableFeedrate
    {
        get
        {
            return SessionShell.OptEnableFeedrate;
        }
        set
        {
            SessionShell.OptEnableFeedrate = value;
        }
    }

    [JsAce] 
    public double OptExtendedPreDistance_mm
    {
        get
        {
            return SessionShell.OptExtendedPreDistance_mm;
        }
        set
        {
            SessionShell.OptExtendedPreDistance_mm = value;
        }
    }

    [JsAce]
    public double OptExtendedPostDistance_mm
    {
        get
        {
            return SessionShell.OptExtendedPostDistance_mm;
        }
        set
        {
            SessionShell.OptExtendedPostDistance_mm = value;
        }
    }

    [JsAce]
    public double OptPreferedForce_N
    {
        get
        {
            return SessionShell.OptPreferedForce_N;
        }
        set
        {
            SessionShell.OptPreferedForce_N = value;
        }
    }

    [JsAce]
    public double OptYieldingSafetyFactor
    {
        get
        {
            return SessionShell.OptYieldingSafetyFactor;
        }
        set
        {
            SessionShell.OptYieldingSafetyFactor = value;
        }
    }

    [JsAce]
    public double OptYieldingUtilizationFactor
    {
        get
        {
            return SessionShell.OptYieldingUtilizationFactor;
        }
        set
        {
            SessionShell.OptYieldingUtilizationFactor = value;
        }
    }

    [JsAce]
    public double OptThermalYieldSafetyFactor
    {
        get
        {
            return SessionShell.OptThermalYieldSafetyFactor;
        }
        set
        {
            SessionShell.OptThermalYieldSafetyFactor = value;
        }
    }

    [JsAce]
    public double OptThermalYieldUtilizationFactor
    {
        get
        {
            return SessionShell.OptThermalYieldUtilizationFactor;
        }
        set
        {
            SessionShell.OptThermalYieldUtilizationFactor = value;
        }
    }

    [JsAce] 
    public double OptSpindleTorqueSafetyFactor
    {
        get
        {
            return SessionShell.OptSpindleTorqueSafetyFactor;
        }
        set
        {
            SessionShell.OptSpindleTorqueSafetyFactor = value;
        }
    }

    [JsAce] 
    public double OptSpindleTorqueUtilizationFactor
    {
        get
        {
            return SessionShell.OptSpindleTorqueUtilizationFactor;
        }
        set
        {
            SessionShell.OptSpindleTorqueUtilizationFactor = value;
        }
    }

    [JsAce] 
    public double OptSpindlePowerSafetyFactor
    {
        get
        {
            return SessionShell.OptSpindlePowerSafetyFactor;
        }
        set
        {
            SessionShell.OptSpindlePowerSafetyFactor = value;
        }
    }

    [JsAce] 
    public double OptSpindlePowerUtilizationFactor
    {
        get
        {
            return SessionShell.OptSpindlePowerUtilizationFactor;
        }
        set
        {
            SessionShell.OptSpindlePowerUtilizationFactor = value;
        }
    }

    [JsAce]
    public double OptRapidFeed_mmdmin
    {
        get
        {
            return SessionShell.OptRapidFeed_mmdmin;
        }
        set
        {
            SessionShell.OptRapidFeed_mmdmin = value;
        }
    }

    [JsAce]
    public double OptMinFeedrate_mmdmin
    {
        get
        {
            return SessionShell.OptMinFeedrate_mmdmin;
        }
        set
        {
            SessionShell.OptMinFeedrate_mmdmin = value;
        }
    }

    [JsAce]
    public double OptMaxFeedrate_mmdmin
    {
        get
        {
            return SessionShell.OptMaxFeedrate_mmdmin;
        }
        set
        {
            SessionShell.OptMaxFeedrate_mmdmin = value;
        }
    }

    /// <summary>
    /// The existing doc text limits this to reinterpolated sections; the value itself is stored
    /// unchanged.
    /// </summary>
    [JsAce(DocContentHtml = @"Only take effect on reinterpolated section.")]
    public double OptMaxAcceleration_mmds2
    {
        get
        {
            return SessionShell.OptMaxAcceleration_mmds2;
        }
        set
        {
            SessionShell.OptMaxAcceleration_mmds2 = value;
        }
    }

    [JsAce(DocContentHtml = @"Only take effect on reinterpolated section.")]
    public double OptMaxJerk_mmds3
    {
        get
        {
            return SessionShell.OptMaxJerk_mmds3;
        }
        set
        {
            SessionShell.OptMaxJerk_mmds3 = value;
        }
    }

    [JsAce]
    public bool OptEnableInterpolation
    {
        get
        {
            return SessionShell.OptEnableInterpolation;
        }
        set
        {
            SessionShell.OptEnableInterpolation = value;
        }
    }

    [JsAce] 
    public double OptFeedrateAssignmentRatio
    {
        get
        {
            return SessionShell.OptFeedrateAssignmentRatio;
        }
        set
        {
            SessionShell.OptFeedrateAssignmentRatio = value;
        }
    }

    [JsAce]
    public double OptMinFeedPerTooth_mm
    {
        get
        {
            return SessionShell.OptMinFeedPerTooth_mm;
        }
        set
        {
            SessionShell.OptMinFeedPerTooth_mm = value;
        }
    }

    [JsAce]
    public double OptMaxFeedPerTooth_mm
    {
        get
        {
            return SessionShell.OptMaxFeedPerTooth_mm;
        }
        set
        {
            SessionShell.OptMaxFeedPerTooth_mm = value;
        }
    }

    [JsAce]
    public bool OptEnableForwardCompensation
    {
        get
        {
            return SessionShell.OptEnableForwardCompensation;
        }
        set
        {
            SessionShell.OptEnableForwardCompensation = value;
        }
    }

    [JsAce] 
    public bool OptEnableSideCompensation
    {
        get
        {
            return SessionShell.OptEnableSideCompensation;
        }
        set
        {
            SessionShell.OptEnableSideCompensation = value;
        }
    }

    [JsAce] 
    public bool OptEnableDepthCompensation
    {
        get
        {
            return SessionShell.OptEnableDepthCompensation;
        }
        set
        {
            SessionShell.OptEnableDepthCompensation = value;
        }
    }

    /// <summary>
    /// Like ConvertClToNcFiles, it refuses while the pace player is locked. Otherwise it runs the
    /// optimization synchronously within the request.
    /// </summary>
    [JsAce(Snippet = @"OptimizeToFiles(""Output/Opt-[NcName]"")",
           DocContentHtml = @"Optimize To Files by substitude template keywoard ""[NcName]""")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult OptimizeToFiles(string relFileTemplate = @"Output/Opt-[NcName]")
    {
        // The lock check reports a system error from two string-table entries into a fresh
        // collector and returns 409 without starting the optimization.
        if (ProjectService().PacePlayer.IsLocked)
        {
            var (progress, collector) = CollectingProgress();
            MessageUtil.SystemError(progress,
                App.Resources.StringTable.StringAt1533(),
                App.Resources.StringTable.StringAt1534());
            return Failure(collector);
        }
        // Catches only OperationCanceledException; any other exception from the shell escapes the
        // action.
        try
        {
            SessionShell!.OptimizeToFiles(relFileTemplate);
        }
        catch (OperationCanceledException)
        {
        }
        // Reached on success and on cancellation alike, so a 200 here does not tell the two apart.
        return Ok();
    }

    /// <summary>
    /// Preserve, BeginPreserve and EndPreserve forward to the shell methods of the same names; any
    /// pairing between Begin and End is kept by the shell, not here.
    /// </summary>
    [JsAce("Preserve()")]
    [HttpPost]
    public void Preserve()
    {
        SessionShell.Preserve();
    }

    [JsAce("BeginPreserve()")]
    [HttpPost]
    public void BeginPreserve()
    {
        SessionShell.BeginPreserve();
    }

    [JsAce("EndPreserve()")]
    [HttpPost]
    public void EndPreserve()
    {
        SessionShell.EndPreserve();
    }

    /// <summary>
    /// The default anchors differ: a selection begins at AnchorMode.Closest and ends at
    /// AnchorMode.Ceil. The optional shift is passed through as given.
    /// </summary>
    [NonAction]
    public void BeginSelection(
        string key,
        AnchorMode anchorMode = AnchorMode.Closest,
        IStepShift? shift = null
        )
    {
        SessionShell.BeginSelection(
            key, anchorMode, shift );
    }

    /// <summary>
    /// Uses AnchorMode.Ceil by default, the counterpart of BeginSelection's Closest.
    /// </summary>
    [NonAction]
    public void EndSelection(
        string key,
        AnchorMode anchorMode = AnchorMode.Ceil,
        IStepShift? shift = null
        )
    {
        SessionShell.EndSelection(
            key, anchorMode, shift );
    }

    /// <summary>
    /// Combines both ends in one call, with the same defaults as BeginSelection and EndSelection.
    /// </summary>
    [NonAction]
    public void LineSelection(
        string key,
        AnchorMode beginAnchorMode = AnchorMode.Closest,
        IStepShift? beginShift = null ,
        AnchorMode endAnchorMode = AnchorMode.Ceil,
        IStepShift? endShift = null )
    {
        SessionShell.LineSelection( key, 
            beginAnchorMode, beginShift,
            endAnchorMode, endShift );
    }

    /// <summary>
    /// NonAction helper; the seconds value goes to the shell as is, and the shell builds the
    /// TimeShift.
    /// </summary>
    [NonAction]
    public TimeShift ShiftTime_s(double seconds)
    {
        return SessionShell.ShiftTime_s(seconds);
    }

    /// <summary>
    /// NonAction helper; the distance goes to the shell as is, and the shell builds the
    /// DistanceShift.
    /// </summary>
    [NonAction]
    public DistanceShift ShiftDistance_mm(double distanceShift_mm)
    {
        return SessionShell.ShiftDistance_mm(distanceShift_mm);
    }

    /// <summary>
    /// Public and settable, so any in-process caller can read or replace the task the shell tracks;
    /// as a property it is not routed.
    /// </summary>
    public Task? MapTask
    {
        get
        {
            return SessionShell.MapTask;
        }
        set
        {
            SessionShell.MapTask = value;
        }
    }

    /// <summary>
    /// A null cycleSamplingMode falls back to UnevenDensists before the shell call, and
    /// fileTimeSection may stay null. Because the action returns a plain Task, the 200 empty
    /// response is sent only after mapping completes.
    /// </summary>
    [HttpPost]
    public async Task Map(
        string key,
        FileTimecodeSection? fileTimeSection = null,
        StepTimeShotUtil.CycleSamplingMode? cycleSamplingMode = null)
    {
        await SessionShell.Map(
            key,
            fileTimeSection,
            cycleSamplingMode ?? StepTimeShotUtil.CycleSamplingMode.UnevenDensists );
    }

    /// <summary>
    /// Pass-through to the shell's default template dimension.
    /// </summary>
    [JsAce]
    public int DefaultParaTemplateDimension
    {
        get
        {
            return SessionShell.DefaultParaTemplateDimension;
        }
        set
        {
            SessionShell.DefaultParaTemplateDimension = value;
        }
    }
    /// <summary>
    /// outlierRatio defaults to 0.1, and the shell receives null as its fourth argument from this
    /// action.
    /// </summary>
    [JsAce(@"TrainMillingPara(Fx|Fy|Fz, $1dstFile)")]
    [HttpPost]
    public void TrainMillingPara(
        SampleFlag sampleFlag,
        string dstRelFile,
        double outlierRatio = 0.1)
    {
        SessionShell.TrainMillingPara(
            sampleFlag, dstRelFile,
            outlierRatio,
            null);
    }

    /// <summary>
    /// Same inputs and default as TrainMillingPara, but calls the shell's ReTrainMillingPara with
    /// three arguments.
    /// </summary>
    [JsAce(@"ReTrainMillingPara(Fx|Fy|Fz, $1dstFile)")]
    [HttpPost]
    public void ReTrainMillingPara(
        SampleFlag sampleFlag,
        string dstRelFile,
        double outlierRatio = 0.1)
    {
        SessionShell.ReTrainMillingPara(
            sampleFlag, dstRelFile,
            outlierRatio
            );
    }

    /// <summary>
    /// Message, ProgressMessage, WarningMessage and ErrorMessage each hand the text to the matching
    /// shell method and return nothing.
    /// </summary>
    [JsAce(@"Message($1message)")]
    [HttpPost]
    public void Message(string message)
    {
        SessionShell.Message(message);
    }

    [JsAce(@"ProgressMessage($1message)")]
    [HttpPost]
    public void ProgressMessage(string message)
    {
        SessionShell.ProgressMessage(message);
    }

    [JsAce(@"WarningMessage($1message)")]
    [HttpPost]
    public void WarningMessage(string message)
    {
        SessionShell.WarningMessage(message);
    }

    [JsAce(@"ErrorMessage($1message)")]
    [HttpPost]
    public void ErrorMessage(string message)
    {
        SessionShell.ErrorMessage(message);
    }

    /// <summary>
    /// flags is a params array, so script callers may list any number of strings, including none.
    /// </summary>
    [JsAce(@"AppendMessagesToFile(""dstRelFile"",flags)")]
    [HttpPost]
    public void AppendMessagesToFile(string dstRelFile, params string[] flags)
    {
        SessionShell.AppendMessagesToFile(dstRelFile, flags);
    }

    /// <summary>
    /// Returns an ApiActionResult directly, so the reply is 200 even when the physics are not
    /// valid. The success flag in the body is true only for the FullyValid and VisualOnlyMissing
    /// outcomes.
    /// </summary>
    [JsAce(@"RecomputeStepPhysics()")]
    [HttpPost]
    [ProducesResponseType(typeof(ApiActionResult), StatusCodes.Status200OK)]
    public async Task<ApiActionResult> RecomputeStepPhysics( int? toolId = null )
    {
        // Builds its own collector instead of using CollectingProgress, reporting to the shell's
        // ShellProgress and guarding the collector with a lock.
        var collector = new MessageCollector();
        var shellProgress = SessionShell!.ShellProgress;
        var syncRoot = new object();
        // The lock around collector.Report serializes writes in case messages arrive from several
        // threads during the awaited recompute.
        var progress = new ActionProgress<IMessage>(message =>
        {
            lock (syncRoot)
            {
                collector.Report(message);
            }
            shellProgress?.Report(message);
        });

        // A null toolId is passed on unchanged; the project service decides what it covers.
        var result = await ProjectService()
            .RecomputeStepPhysicsOnPlayerAsync(toolId, progress);
        var validPhysics =
            result.Outcome == StepPhysicsRecomputeOutcome.FullyValid ||
            result.Outcome == StepPhysicsRecomputeOutcome.VisualOnlyMissing;

        // Building the result under the same lock keeps a late report from changing the collector
        // while it is read.
        lock (syncRoot)
        {
            return ApiActionResult.FromCollector(collector, validPhysics);
        }
    }

    /// <summary>
    /// Same 200 or 409 pattern through the project service's ResetRuntime.
    /// </summary>
    [JsAce]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult ResetRuntime()
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().ResetRuntime( progress ))
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Void action straight to the shell, unlike Reset below, which goes through the project
    /// service and can answer 409.
    /// </summary>
    [JsAce(DocContentHtml = @"Pause Player")]
    [HttpPost]
    public void Pause()
    {
        SessionShell.Pause();
    }

    /// <summary>
    /// Calls ResetPlayer on the project service; a false result returns 409 with the collected
    /// messages.
    /// </summary>
    [JsAce(DocContentHtml = @"Reset Player")]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult Reset()
    {
        var (progress, collector) = CollectingProgress();
        if( false == ProjectService().ResetPlayer( progress ))
        {
            return Failure(collector);
        }
        return Ok();
    }


    /// <summary>
    /// A GET action: toolId comes from the query, and the angle is returned as the 200 body.
    /// </summary>
    [JsAce(@"GetToolSetupAngle_deg($1toolId)")]
    [HttpGet]
    public double GetToolSetupAngle_deg(int toolId)
    {
        return SessionShell.GetToolSetupAngle_deg(toolId);
    }

    /// <summary>
    /// The matching POST setter; both values go to the shell unchanged.
    /// </summary>
    [JsAce(@"SetToolSetupAngle_deg($1toolId,$2angle_deg)")]
    [HttpPost]
    public void SetToolSetupAngle_deg(int toolId, double angle_deg)
    {
        SessionShell.SetToolSetupAngle_deg(
            toolId, angle_deg
            );
    }

    /// <summary>
    /// A GET action returning the shell's offset angle for the given tool.
    /// </summary>
    [JsAce(@"GetUniformFlutingOffsetAngle_deg($1toolId)")]
    [HttpGet]
    public double GetUniformFlutingOffsetAngle_deg(int toolId)
    {
        return SessionShell.GetUniformFlutingOffsetAngle_deg(toolId);
    }

    /// <summary>
    /// The matching POST setter for the offset angle.
    /// </summary>
    [JsAce(@"SetUniformFlutingOffsetAngle_deg($1toolId,$2angle_deg)")]
    [HttpPost]
    public void SetUniformFlutingOffsetAngle_deg(int toolId, double angle_deg)
    {
        SessionShell.SetUniformFlutingOffsetAngle_deg(
            toolId, angle_deg
            );
    }

    /// <summary>
    /// A GET action returning the shell's observation height for the given tool.
    /// </summary>
    [JsAce(@"GetStickMachiningToolObservationHeight_mm($1toolId)")]
    [HttpGet]
    public double GetStickMachiningToolObservationHeight_mm(int toolId)
    {
        return SessionShell.GetStickMachiningToolObservationHeight_mm(toolId);
    }

    /// <summary>
    /// The snippet names the second argument height_mm, but the parameter is height, so an HTTP
    /// request must use the query key height.
    /// </summary>
    [JsAce(@"SetStickMachiningToolObservationHeight_mm($1toolId,$2height_mm)")]
    [HttpPost]
    public void SetStickMachiningToolObservationHeight_mm(int toolId, double height)
    {
        SessionShell.SetStickMachiningToolObservationHeight_mm(toolId, height);
    }

    /// <summary>
    /// Marked AllowNoActiveSession and RequireLoadedProject rather than relying only on the
    /// class-level RequireActiveSession. The project service's bool chooses between 200 and 409.
    /// </summary>
    [AllowNoActiveSession]
    [RequireLoadedProject]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult BeginSession()
    {
        var (progress, collector) = CollectingProgress();
        if (false == ProjectService().BeginSession(progress))
        {
            return Failure(collector);
        }
        return Ok();
    }

    /// <summary>
    /// Also marked AllowNoActiveSession; a false result from the project service returns 409 with
    /// the messages gathered during the call.
    /// </summary>
    [AllowNoActiveSession]
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public ActionResult EndSession()
    {
        var (progress, collector) = CollectingProgress();
        if (false == ProjectService().EndSession(progress))
        {
            return Failure(collector);
        }
        return Ok();
    }
}
