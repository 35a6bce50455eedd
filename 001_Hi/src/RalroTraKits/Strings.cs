namespace Hi.RalroTraKits;

/// <summary>Log message templates of the app services.</summary>
public static class Strings
{
    public const string CannotRecordResource = "Cannot record the user config: {Message}";
}
