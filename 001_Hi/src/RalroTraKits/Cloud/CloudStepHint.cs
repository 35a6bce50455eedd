namespace Hi.RalroTraKits.Cloud;

/// <summary>The account's step quota as the last lease state told it, for display.</summary>
public sealed record CloudStepHint(
    bool? Verified,
    string? Tier,
    string? QuotaKind,
    long Cap,
    long Balance,
    long Reserved,
    uint SessionCap,
    long RefillNextSteps,
    DateTime? RefillNextUtc,
    uint VerifiedSessionCap,
    long VerifiedWeekCap);

/// <summary>An effective-tier change between two applied plans.</summary>
public sealed record LeaseTierChange(
    string? FromTier,
    string? ToTier,
    uint ResolutionCapRatio,
    uint StepCap,
    long? QuotaCap,
    DateTime? PriorLicenseEndedUtc);

/// <summary>Display info from the verified lease.</summary>
public sealed record CloudLeaseInfo(string? Login, string? Tier, DateTime? ExpiresUtc);
