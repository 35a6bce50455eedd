namespace Hi.MachiningProcs;

/// <summary>Gives the current project; null when none is loaded.</summary>
public interface IMachiningProjectGetter
{
    MachiningProject MachiningProject { get; }
}
