namespace Hi.SessionCommands
{
    /// <summary>
    /// Menu category of a session command.
    /// </summary>
    public enum CommandCategory
    {
        Program,
        Setup,
        Mapping,
        Measurement,
        Optimization,
        Output,
        Flow,
    }
}
