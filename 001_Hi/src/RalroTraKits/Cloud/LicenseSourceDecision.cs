using System.Text.Json.Serialization;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Unified license-source decision for MachineLease start-up.
///
/// <para><see cref="SentinelRefused"/> reports only a refusal based on a
/// <b>positive probe</b>: <see cref="Probe"/> with
/// <c>Granted == false</c>. An absent probe is <b>not</b> a refusal
/// (cannot determine != has been refused).</para>
/// </summary>
public sealed record LicenseSourceDecision(
    LicenseSourceSetting Setting,
    string   RawSetting,
    LicenseSourceKind Source,
    SentinelProbeResult? Probe,
    string Reason,
    string?   Warning)
{
    /// <summary>True only when a probe was made and Sentinel did not grant the license.</summary>
    public bool SentinelRefused => Probe is { Granted: false };
}
