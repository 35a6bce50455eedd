namespace Hi.SessionCommands;

/// <summary>
/// XML element names of the NC-result record and review commands.
/// </summary>
internal static class XList
{
    public const string Action = nameof(Action);
    public const string RelDirectoryTemplate = nameof(RelDirectoryTemplate);
    public const string RelResultDirectory = nameof(RelResultDirectory);
}
