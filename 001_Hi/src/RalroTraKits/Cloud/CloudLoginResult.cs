using System;
using Hi.Licenses;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Result of one login/online-lease round trip — the cloud counterpart of
/// <see cref="LeaseLoginResult"/>.
/// </summary>
public sealed class CloudLoginResult
{
    /// <summary>True when a lease is installed and readable right now.</summary>
    public bool Ok { get; set; }
    /// <summary>Wire status (0 ok; 4xx/5xx as returned).</summary>
    public int Status { get; set; }
    /// <summary>Error kind for wait/stop decisions.</summary>
    public string Error { get; set; }
    /// <summary>Short human message to show the user.</summary>
    public string Message { get; set; }
    /// <summary>Timestamp of the last contact with the server.</summary>
    public DateTime? LastSeenUtc { get; set; }
    /// <summary>Install result when a lease was installed this round.</summary>
    public LeaseInstallResult? InstallResult { get; set; }
    /// <summary>Display info from the verified lease.</summary>
    public CloudLeaseInfo Info { get; set; }
    /// <summary>
    /// The current terms-of-use document version when the server sent one;
    /// null when the server did not send it.
    /// </summary>
    public string TermsVersion { get; set; }
    /// <summary>
    /// The server's legal-document base URL (sent alongside <see cref="TermsVersion"/>);
    /// null when the server did not send it.
    /// </summary>
    public string LegalBaseUrl { get; set; }
    /// <summary>
    /// The server's analytics/telemetry switch as it applies to <b>this</b>
    /// account; null when the server sent nothing.
    /// </summary>
    public bool? AnalyticsOptIn { get; set; }
}
