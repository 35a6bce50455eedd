namespace Hi.Mapping;

/// <summary>
/// A measured shot placed on the time line of the machining steps.
/// </summary>
public interface ITimeShot
{
    /// <summary>Time of the shot; null when the shot has no time on the step time line.</summary>
    TimeSpan? Time { get; }
}
