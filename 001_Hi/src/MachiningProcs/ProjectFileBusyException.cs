namespace Hi.MachiningProcs;

/// <summary>Thrown when the project's edits in flight do not drain in time.</summary>
public class ProjectFileBusyException(string message) : InvalidOperationException(message);
