namespace Hi.RalroTraKits.Cloud;

/// <summary>The state of this machine's cloud lease.</summary>
public enum CloudLeaseState
{
    None,
    Valid,
    Expired,
    NoLicense,
    Refused,
    Offline,
}

/// <summary>
/// The outcome of one sync with the licence server. The server's verdicts run from
/// <see cref="NoLease"/> to <see cref="Expired"/>.
/// </summary>
public enum CloudSyncOutcome
{
    Ok,
    NetworkError,
    NoLease,
    Refused,
    SignInRequired,
    Expired,
}

/// <summary>What a start of the client found.</summary>
public sealed class CloudStartResult
{
    public bool HasLease { get; set; }
    public CloudLeaseState State { get; set; }
    public CloudLeaseInfo? Info { get; set; }
    public bool IsHolder { get; set; }
    public bool HandedOver { get; set; }
}

/// <summary>The signed identity of the plan a lease was issued under.</summary>
public sealed record PlanIdentity(string? Kid, string? Nonce, string? Signature);

/// <summary>A refusal held until <see cref="ExpiresUtc"/>, so repeated requests skip the server.</summary>
public sealed record PolicyDenial(DateTime ExpiresUtc, string Reason);
