// Stand-in for the machining engine's NC runner (Hi.Numerical NcRunner): it holds the controller
// settings of the project; stepping line by line is done by the machining-session stand-in.
using Hi.MachiningProcs;

namespace Hi.Numerical;

public class NcRunner
{
    private readonly MachiningProject project;

    public NcRunner(MachiningProject project)
    {
        this.project = project;
    }

    /// <summary>The controller settings the programs run under.</summary>
    public NcEnv NcEnv { get; set; } = new();

    /// <summary>Plays to the end of the current line: one pace of the player.</summary>
    public void RunToLineEnd() => project?.PacePlayer?.RunToNextPace();
}
