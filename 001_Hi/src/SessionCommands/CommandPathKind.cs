namespace Hi.SessionCommands
{
    /// <summary>
    /// What a command's path field points at; None for a field that is no path.
    /// </summary>
    public enum CommandPathKind
    {
        None,
        InputFile,
        OutputFile,
        InputOrOutputFile,
        InputFolder,
        OutputFolder,
    }
}
