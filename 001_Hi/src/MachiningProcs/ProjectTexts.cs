namespace Hi.MachiningProcs;

/// <summary>
/// Readable texts of the player-thread run messages.
/// </summary>
internal sealed class ProjectTexts
{
    /// <summary>
    /// One shared instance; every text is a fixed English string.
    /// </summary>
    public static ProjectTexts Instance { get; } = new ProjectTexts();

    public string RunArgumentName() => "run";
    public string PumpThreadErrorTitle() => "Run On Player Refused";
    /// <summary>
    /// The formats take a single argument at {0}, which opens the sentence. The suffix below starts
    /// with a space so it can follow such a name directly.
    /// </summary>
    public string PumpThreadErrorFormat() => "{0} cannot wait for the player from the act pump thread.";
    public string PlayerUnavailableTitle() => "Player Unavailable";
    public string PlayerUnavailableFormat() => "{0} found no pace point and could not start the player.";
    public string OneShotAbandonedSuffix() => " was abandoned: the player run ended before it ran.";
}
