using System;
using System.Text.Json;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The step-allowance quota ledger as the cloud lease grant carries it.
/// Null on a lease from a server that carries no quota.
/// </summary>
public sealed class CloudStepQuota
{
    /// <summary>The per-kind ledger member.</summary>
    public string Kind { get; set; }
    /// <summary>Lifetime acquisition ceiling.</summary>
    public long Cap { get; set; }
    /// <summary>Committed balance.</summary>
    public long Balance { get; set; }
    /// <summary>Reserved-not-committed.</summary>
    public long Reserved { get; set; }
    /// <summary>The session cap (0 ⇒ none).</summary>
    public uint SessionCap { get; set; }
    /// <summary>Steps of the next refill (0 ⇒ none).</summary>
    public long RefillNextSteps { get; set; }
    /// <summary>UTC time of the next refill; null ⇒ none.</summary>
    public DateTime? RefillNextUtc { get; set; }
    /// <summary>
    /// The verified session cap; 0 ⇒ not offered.
    /// </summary>
    public uint VerifiedSessionCap { get; set; }
    /// <summary>
    /// The verified weekly cap.
    /// </summary>
    public long VerifiedWeekCap { get; set; }

    /// <summary>
    /// Reads the grant's <c>quota</c> member; null when absent, not an
    /// object or not parseable.
    /// </summary>
    public static CloudStepQuota TryRead(JsonElement? element)
    {
        // A missing member, JSON null or any non-object kind yields null here, so callers treat
        // "no quota" and "wrong shape" alike.
        if (element is not { ValueKind: JsonValueKind.Object } e) return null;
        // Only a JsonException is swallowed; a malformed member degrades to no quota instead of
        // failing the whole grant read.
        try { return JsonSerializer.Deserialize<CloudStepQuota>(e, CloudJson.Wire); }
        catch (JsonException) { return null; }
    }
}
