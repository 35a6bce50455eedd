namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Typed Sentinel probe record.
/// </summary>
/// <param name="Granted">True = Sentinel granted the license.</param>
/// <param name="HiApiStatus">Status code returned by the API check.</param>
/// <param name="SubstituteStatus">Status code returned by the substitute check.</param>
public readonly record struct SentinelProbeResult(bool Granted, int HiApiStatus, int SubstituteStatus);
