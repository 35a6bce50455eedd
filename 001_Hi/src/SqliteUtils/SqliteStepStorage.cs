namespace Hi.SqliteUtils;

/// <summary>
/// The stored steps the training reads its layer engagements from: the luggage reader of the NC
/// result at hand, or null when none is open.
/// </summary>
public static class SqliteStepStorage
{
    public static SqliteNcLuggageReader Default { get; set; }
}
