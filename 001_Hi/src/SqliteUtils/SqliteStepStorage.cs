namespace Hi.SqliteUtils;

/// <summary>The step storage that training reads per-step luggage from; null when none is open.</summary>
public static class SqliteStepStorage
{
    public static SqliteNcLuggageReader? Default { get; set; }
}
