using Hi.Cbtr;

namespace Hi.RalroTraKits.Cloud;

/// <summary>Where a per-cutter token answer came from.</summary>
public enum StickTokenSource
{
    Fetched,
    Refused,
    Direct,
    Cached,
    StoredRefusal,
}

/// <summary>A per-cutter token answer, its source and the server's error code, if any.</summary>
public sealed record StickTokenResult(CloudStickConvexToken Token, StickTokenSource Source, string? Detail);
