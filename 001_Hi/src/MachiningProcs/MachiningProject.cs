namespace Hi.MachiningProcs;
/// <summary>
/// Holder of the current project; it may be null when no project is loaded.
/// </summary>
public interface IMachiningProjectHost { MachiningProject? MachiningProject { get; set; } }
public interface IPathedMachiningProjectHost : IMachiningProjectHost { string? MachiningProjectPath { get; set; } }
