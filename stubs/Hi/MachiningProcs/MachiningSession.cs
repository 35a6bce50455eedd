// Stand-in for the machining engine's session (MachiningSession): NC running. It reads the program
// text itself: each linear motion line (G0/G1 with X Y Z, F, S, T, M6) becomes one machining step
// with its positions, feed, spindle speed, tool and duration (distance / feed), appended to the
// cutter-location strip and handed to the act runner; each line is reported as a syntax piece. A
// feed move with the spindle turning counts as touching the workpiece. Nothing else (arcs, cycles,
// kinematics, material removal, physics) is simulated.
using System.Globalization;
using System.Text.RegularExpressions;
using Hi.Common.Messages;
using Hi.CutterLocations.ClStrips;
using Hi.Geom;
using Hi.MachiningSteps;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;
using Hi.Numerical.Acts;
using Hi.Numerical.MachiningMotionResolutionUtils;

namespace Hi.MachiningProcs;

public class MachiningSession : IDisposable
{
    /// <summary>Why a paced play is refused.</summary>
    public enum PacedPlayRefusal
    {
        None,
        PlayerLocked,
        OtherThreadRunning,
    }

    private readonly LocalProjectService host;
    private readonly MachiningProject project;
    private readonly ThreadLocal<int> runDepth = new(() => 0);
    private int runningThreads;
    private readonly List<string> ncNames = new();

    // modal state of the NC reader
    private vec3d_t position;
    private bool rapid = true;
    private bool incremental;
    private double feed_mmdmin;
    private double spindle_rpm;
    private int nextToolId;
    private int toolId;

    public MachiningSession(LocalProjectService host, MachiningProject project, ShellProgress shellProgress)
    {
        this.host = host;
        this.project = project;
        ShellProgress = shellProgress;
    }

    public ShellProgress ShellProgress { get; }

    #region Running flags

    public bool IsRunningNcLines => Volatile.Read(ref runningThreads) > 0;
    public bool IsRunningNcLinesOnThisThread => runDepth.Value > 0;
    public bool IsRunningNcLinesOnOtherThreads => Volatile.Read(ref runningThreads) > (IsRunningNcLinesOnThisThread ? 1 : 0);
    public bool IsNestedNcLines => runDepth.Value > 1;
    public bool IsPlayingActOffThePlayerThread { get; internal set; }
    public bool IsSessionTeardownInFlight { get; internal set; }

    #endregion

    #region Settings

    public double MachiningResolution_mm { get; set; } = 0.125;
    public bool IsMachiningResolutionByTool { get; set; } = true;
    public IMachiningMotionResolution MachiningMotionResolution { get; set; }
    public int MillingCycleDivisionNum { get; set; } = 1;
    public bool EnablePhysics { get; set; }
    public bool EnableCollisionDetection { get; set; }
    public bool EnablePauseOnFailure { get; set; }
    public bool EnableWearEffect { get; set; }
    public bool EnableChipStockTruncation { get; set; }
    public bool EnableDeflectionTransformation { get; set; }
    public bool EnableSpindleSlowdownFeedback { get; set; }
    public bool EnableCwePhasePairing { get; set; }
    public double InitSpindleTemperature_C { get; set; } = 20;

    /// <summary>Names of the NC programs run so far, for the <c>[NcName]</c> of output templates.</summary>
    public IReadOnlyList<string> NcNames
    {
        get { lock (ncNames) return ncNames.ToList(); }
    }

    /// <summary>Whether the cutter engagement phases of a step are paired: the session's setting for every step.</summary>
    public bool? GetCwePhasePairingAt(int stepIndex) => EnableCwePhasePairing;

    #endregion

    #region NC running

    public IEnumerable<Action> RunNcFile(string path, NcKind kind = NcKind.Auto)
        => RunLines(File.ReadLines(path), Path.GetFileNameWithoutExtension(path), path);

    public IEnumerable<Action> RunBrandNcFile(string path, string startStepName = null)
        => RunNcFile(path);

    public IEnumerable<Action> RunNc(string ncText, string fileNameAlternative = "--")
        => RunLines((ncText ?? "").Split('\n'), fileNameAlternative, fileNameAlternative);

    /// <summary>A cutter-location file: <c>GOTO/x,y,z</c> lines move linearly at the last <c>FEDRAT/f</c>.</summary>
    public IEnumerable<Action> RunClFile(string path, string startStepName = null)
        => RunLines(File.ReadLines(path).Select(ClToNc), Path.GetFileNameWithoutExtension(path), path);

    /// <summary>A CSV file of <c>x,y,z[,f]</c> rows, each a linear move.</summary>
    public IEnumerable<Action> RunCsvFile(string path, string startStepName = null)
        => RunLines(File.ReadLines(path).Select(CsvToNc), Path.GetFileNameWithoutExtension(path), path);

    /// <summary>Plays one act: a tool change or a cutter-location jump, neither making a step.</summary>
    public IEnumerable<Action> RunAct(IAct act, object sourceCommand = null)
    {
        yield return () =>
        {
            switch (act)
            {
                case ActToolingTeleport tooling:
                    toolId = nextToolId = tooling.ToolId;
                    host.MachiningActRunner.StateActRunner.ToolId = toolId;
                    break;
                case ActClTeleport cl:
                    position = cl.Cl.Point;
                    break;
                default:
                    throw new NotSupportedException(act?.GetType().Name);
            }
        };
    }

    private static readonly Regex Word = new(@"([A-Z])\s*([-+]?\d*\.?\d+)", RegexOptions.CultureInvariant);

    private int sentenceIndex;

    private IEnumerable<Action> RunLines(IEnumerable<string> lines, string ncName, string filePath)
    {
        int fileIndex;
        lock (ncNames)
        {
            if (!ncNames.Contains(ncName))
                ncNames.Add(ncName);
            fileIndex = ncNames.IndexOf(ncName);
        }
        int lineIndex = -1;
        foreach (var rawLine in lines)
        {
            lineIndex++;
            var line = StripComment(rawLine).ToUpperInvariant();
            if (line.Length == 0)
                continue;
            int index = lineIndex;
            yield return () => RunLine(line, new SyntaxPiece
            {
                SentenceIndex = sentenceIndex++,
                FilePath = filePath,
                FileIndex = fileIndex,
                LineIndex = index,
                BlockText = rawLine.TrimEnd('\r'),
                IsFrozen = true,
            });
        }
        yield return () => host.RaiseNcFileRan();
    }

    private void RunLine(string line, SyntaxPiece piece)
    {
        Interlocked.Increment(ref runningThreads);
        runDepth.Value++;
        try
        {
            var target = position;
            bool moves = false;
            foreach (Match match in Word.Matches(line))
            {
                double value = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                switch (match.Groups[1].Value[0])
                {
                    case 'G':
                        switch ((int)value)
                        {
                            case 0: rapid = true; break;
                            case 1: rapid = false; break;
                            case 90: incremental = false; break;
                            case 91: incremental = true; break;
                        }
                        break;
                    case 'X': target.x = incremental ? target.x + value : value; moves = true; break;
                    case 'Y': target.y = incremental ? target.y + value : value; moves = true; break;
                    case 'Z': target.z = incremental ? target.z + value : value; moves = true; break;
                    case 'F': feed_mmdmin = value; break;
                    case 'S': spindle_rpm = value; break;
                    case 'T': nextToolId = (int)value; break;
                    case 'M':
                        if ((int)value == 6)
                        {
                            toolId = nextToolId;
                            host.MachiningActRunner.StateActRunner.ToolId = toolId;
                        }
                        break;
                }
            }
            host.RaiseSyntaxPieceRan(piece);
            if (moves)
                AddStep(new NcMotion(position, target, rapid, rapid ? RapidFeed_mmdmin : feed_mmdmin, spindle_rpm, toolId),
                    SentenceSnapshot.Of(piece));
            position = target;
        }
        finally
        {
            runDepth.Value--;
            Interlocked.Decrement(ref runningThreads);
        }
    }

    private double RapidFeed_mmdmin => project.NcRunner.NcEnv.RapidFeedrate_mmdmin;

    /// <summary>One linear move read from a program line.</summary>
    internal sealed record NcMotion(vec3d_t From, vec3d_t To, bool IsRapid, double Feed_mmdmin, double Spindle_rpm, int ToolId)
    {
        public double Distance_mm => (To - From).Length;

        /// <summary>Distance over feed; no time without a feed.</summary>
        public TimeSpan Duration => Feed_mmdmin > 0 ? TimeSpan.FromMinutes(Distance_mm / Feed_mmdmin) : TimeSpan.Zero;
    }

    private TimeSpan elapsed;

    /// <summary>Program coordinates are taken as the workpiece geometry coordinates.</summary>
    private readonly ProgramZeroLegs programZeroLegs = new(mat4d_t.Idt, mat4d_t.Idt);

    private void AddStep(NcMotion motion, SentenceSnapshot sentence)
    {
        var strip = project.ClStrip;
        int stepIndex = strip.StripPosesCount;
        var begin = elapsed;
        elapsed += motion.Duration;
        var machineMotion = new MachineMotionStep
        {
            ToolId = motion.ToolId,
            IsRapid = motion.IsRapid,
            BeginTimecode = begin,
            EndTimecode = elapsed,
            Feedrate_mmdmin = motion.Feed_mmdmin,
            SpindleSpeed_rpm = motion.Spindle_rpm,
            PreProgramXyz = motion.From,
            ProgramXyz = motion.To,
            Distance_mm = motion.Distance_mm,
            ProgramZeroLegs = programZeroLegs,
        };
        var substraction = new SubstractionBrief { IsTouched = !motion.IsRapid && motion.Spindle_rpm > 0 };
        var step = new MachiningStep(host, stepIndex, sentence, machineMotion, ref substraction, null);
        strip.Add(step, new dvec3d_t(motion.To, new vec3d_t(0, 0, 1)));
        host.MachiningActRunner.Submit(step);
    }

    private static string StripComment(string line)
    {
        var text = Regex.Replace(line, @"\([^)]*\)", "");
        int semicolon = text.IndexOf(';');
        return (semicolon >= 0 ? text[..semicolon] : text).Trim();
    }

    private static string ClToNc(string line)
    {
        var text = line.Trim().ToUpperInvariant();
        if (text.StartsWith("FEDRAT/"))
            return "F" + text[7..].Split(',')[0].Trim();
        if (!text.StartsWith("GOTO/"))
            return "";
        var values = text[5..].Split(',');
        return values.Length < 3 ? "" : $"G1 X{values[0].Trim()} Y{values[1].Trim()} Z{values[2].Trim()}";
    }

    private static string CsvToNc(string line)
    {
        var values = line.Split(',');
        if (values.Length < 3 || !double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return "";
        return $"G1 X{values[0].Trim()} Y{values[1].Trim()} Z{values[2].Trim()}" + (values.Length > 3 ? $" F{values[3].Trim()}" : "");
    }

    #endregion

    #region Output files

    /// <summary>Writes one CSV per program: index, tool and duration of each of its steps.</summary>
    public void WriteStepFiles(string pathTemplate, ClStrip clStrip, IProgress<IMessage> progress)
    {
        var steps = clStrip?.StripPosesThreadSafeSelect(p => p.MachiningStep).Where(s => s != null).ToList() ?? [];
        foreach (var path in WritePerNcName(pathTemplate,
            fileIndex => steps.Where(s => s.Sentence.FileIndex == fileIndex).Select(StepLine).Prepend("StepIndex,ToolId,Duration_s")))
            progress?.SystemProgress(nameof(WriteStepFiles), path);
    }

    /// <summary>
    /// Writes the lines that <paramref name="linesOf"/> gives for each program run so far (by its
    /// file index) to the template's path of that program, giving each path once written.
    /// </summary>
    private IEnumerable<string> WritePerNcName(string pathTemplate, Func<int, IEnumerable<string>> linesOf)
    {
        int fileIndex = 0;
        foreach (var ncName in NcNames.DefaultIfEmpty("--"))
        {
            var path = pathTemplate.Replace("[NcName]", ncName);
            if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
                Directory.CreateDirectory(directory);
            File.WriteAllLines(path, linesOf(fileIndex++));
            yield return path;
        }
    }

    private static string StepLine(MachiningStep step)
        => string.Create(CultureInfo.InvariantCulture, $"{step.StepIndex},{step.ToolId},{step.StepDuration.TotalSeconds}");

    /// <summary>Writes the strip's poses as G1 lines, each program's own into its file.</summary>
    public IReadOnlyList<string> ConvertClToNcFiles(string pathTemplate, ClStrip clStrip, IProgress<IMessage> progress)
    {
        var poses = clStrip?.StripPosesThreadSafeSelect(p => (FileIndex: p.MachiningStep?.Sentence.FileIndex, Cl: p.ProgramCl))
            .Where(pose => !double.IsNaN(pose.Cl.Point.x))
            .ToList() ?? [];
        return WritePerNcName(pathTemplate, fileIndex => poses.Where(pose => pose.FileIndex == fileIndex)
            .Select(pose => string.Create(CultureInfo.InvariantCulture, $"G1 X{pose.Cl.Point.x:0.####} Y{pose.Cl.Point.y:0.####} Z{pose.Cl.Point.z:0.####}"))).ToList();
    }

    #endregion

    public void Dispose()
    {
        runDepth.Dispose();
    }
}
