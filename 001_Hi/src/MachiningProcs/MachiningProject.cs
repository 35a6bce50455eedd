namespace Hi.MachiningProcs;
/// <summary>
/// Holder of the current project; it may be null when no project is loaded.
/// </summary>
public interface IMachiningProjectHost { MachiningProject? MachiningProject { get; set; } }
public interface IPathedMachiningProjectHost : IMachiningProjectHost { string? MachiningProjectPath { get; set; } }

/// <summary>
/// A machining project (<c>*.hincproj</c>): the equipment with its tools, the workpiece, the
/// mission that the player runs, and the user's step colour trees and step variables; plus the
/// cutter-location strip and NC runner that playing fills.
/// </summary>
public partial class MachiningProject : Hi.Common.XmlUtils.IMakeXmlSource
{
    public static string XName => nameof(MachiningProject);

    /// <summary>Registers the project and every type its XML holds.</summary>
    public static void Reg(Hi.Common.XmlUtils.XFactory factory = null)
    {
        factory ??= Hi.Common.XmlUtils.XFactory.Default;
        Hi.SessionCommands.ListCommand.Reg(factory);
        Hi.SessionCommands.EnablingWrapper.Reg(factory);
        Hi.Machining.MachiningEquipment.Reg(factory);
        Hi.NcMech.Workpieces.Workpiece.Reg(factory);
        Hi.Numerical.NcEnv.Reg(factory);
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new MachiningProject(c, d, e, f, g));
    }

    public MachiningProject()
    {
        NcRunner = new Hi.Numerical.NcRunner(this);
    }

    public MachiningProject(System.Xml.Linq.XElement src, string baseDirectory, string relFile,
        IProgress<Hi.Common.Messages.IMessage> progress, object[] res)
    {
        BaseDirectory = baseDirectory;
        NcRunner = new Hi.Numerical.NcRunner(this);
        var fileDir = Hi.Common.PathUtils.PathUtil.GetFileDirectory(baseDirectory, relFile);
        // Every child is optional; a missing one keeps its default.
        MachiningEquipment = Hi.Common.XmlUtils.XFactory.GenByChild<Hi.Machining.MachiningEquipment>(
            src.Element(nameof(MachiningEquipment)), fileDir, progress, true, res) ?? MachiningEquipment;
        Workpiece = Hi.Common.XmlUtils.XFactory.GenByChild<Hi.NcMech.Workpieces.Workpiece>(
            src.Element(nameof(Workpiece)), fileDir, progress, true, res);
        NcRunner.NcEnv = Hi.Common.XmlUtils.XFactory.GenByChild<Hi.Numerical.NcEnv>(
            src.Element(nameof(Hi.Numerical.NcEnv)), fileDir, progress, true, res) ?? NcRunner.NcEnv;
        PlayerCommand = Hi.Common.XmlUtils.XFactory.GenByChild<Hi.SessionCommands.ISessionCommand>(
            src.Element(nameof(PlayerCommand)), fileDir, progress, true, res) ?? PlayerCommand;
        if (src.Element(nameof(StepColorTreeList)) is { } trees)
            StepColorTreeList = trees.Elements().Select(e => new StepColorTree(e)).ToList();
        if (src.Element(nameof(StepVariableList)) is { } variables)
            StepVariableList = variables.Elements().Select(e => new StepVariable(e)).ToList();
    }

    public System.Xml.Linq.XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        var fileDir = Hi.Common.PathUtils.PathUtil.GetFileDirectory(baseDirectory, relFile);
        return new System.Xml.Linq.XElement(XName,
            MachiningEquipment == null ? null : new System.Xml.Linq.XElement(nameof(MachiningEquipment),
                MachiningEquipment.MakeXmlSource(fileDir, null, exhibitionOnly)),
            Workpiece == null ? null : new System.Xml.Linq.XElement(nameof(Workpiece),
                Workpiece.MakeXmlSource(fileDir, null, exhibitionOnly)),
            NcRunner?.NcEnv == null ? null : new System.Xml.Linq.XElement(nameof(Hi.Numerical.NcEnv),
                NcRunner.NcEnv.MakeXmlSource(fileDir, null, exhibitionOnly)),
            PlayerCommand == null ? null : new System.Xml.Linq.XElement(nameof(PlayerCommand),
                PlayerCommand.MakeXmlSource(fileDir, null, exhibitionOnly)),
            new System.Xml.Linq.XElement(nameof(StepColorTreeList),
                StepColorTreeList?.Select(t => t.MakeXmlSource(fileDir, null, exhibitionOnly))),
            new System.Xml.Linq.XElement(nameof(StepVariableList),
                StepVariableList?.Select(v => v.MakeXmlSource(fileDir, null, exhibitionOnly))));
    }

    /// <summary>The folder that the project's relative paths start from.</summary>
    public string BaseDirectory { get; set; }

    public Hi.Machining.MachiningEquipment MachiningEquipment { get; set; } = new();

    /// <summary>The equipment set up for machining: the project's equipment.</summary>
    public Hi.Machining.MachiningEquipment SetupEquipment => MachiningEquipment;

    public Hi.Machining.MachiningToolHouse MachiningToolHouse => MachiningEquipment?.MachiningToolHouse;

    public Hi.NcMech.Workpieces.Workpiece Workpiece { get; set; }

    /// <summary>The mission: the command the player runs when a play starts.</summary>
    public Hi.SessionCommands.ISessionCommand PlayerCommand { get; set; } = new Hi.SessionCommands.ListCommand();

    public List<StepColorTree> StepColorTreeList { get; set; } = new();

    public List<StepVariable> StepVariableList { get; set; } = new();

    /// <summary>The cutter-location strip that played programs fill, one pose per step.</summary>
    public Hi.CutterLocations.ClStrips.ClStrip ClStrip { get; } = new();
    /// <summary>The session messages reported while this project is the service's project.</summary>
    public SessionMessageHost SessionMessageHost { get; } = new();

    /// <summary>Runs NC lines of the project's programs; its controller settings (<see cref="Hi.Numerical.NcEnv"/>) are saved with the project.</summary>
    public Hi.Numerical.NcRunner NcRunner { get; }

    /// <summary>The player of the project service that holds this project.</summary>
    public PacePlayer PacePlayer { get; internal set; }
}
