namespace Hi.RalroTraKits.Cloud;

/// <summary>The JSON member names of a lease token's header and payload.</summary>
public static class LeasePayloadFields
{
    public const string kid = nameof(kid);
    public const string type = nameof(type);
    public const string ver = nameof(ver);
    public const string issuer = nameof(issuer);
    public const string iat = nameof(iat);
    public const string exp = nameof(exp);
    public const string mid = nameof(mid);
    public const string license_id = nameof(license_id);
    public const string tier = nameof(tier);
    public const string license_exp = nameof(license_exp);
    public const string lease_minutes = nameof(lease_minutes);
    public const string resolution_cap_ratio = nameof(resolution_cap_ratio);
    public const string step_cap = nameof(step_cap);
    public const string step_grant = nameof(step_grant);
    public const string feedback_mode = nameof(feedback_mode);
    public const string nc_optimization = nameof(nc_optimization);
    public const string feedback_grant = nameof(feedback_grant);
}

/// <summary>The JSON member names of a licence server's answer that every answer may carry.</summary>
public static class CloudWire
{
    public const string Message = "message";
    public const string LastSeen = "lastSeen";
    public const string TermsVersion = "termsVersion";
    public const string LegalBaseUrl = "legalBaseUrl";
    public const string AnalyticsOptIn = "analyticsOptIn";
}

/// <summary>Paths on a licence server's site.</summary>
public static class ServerPaths
{
    public const string Portal = "/portal";

    /// <summary>The lease renewal the client posts on every sync.</summary>
    public const string Renew = "/api/lease/renew";
}

/// <summary>The JSON member names of a licence server's error envelope.</summary>
public static class CloudEnvelope
{
    public const string ErrorField = "error";
}
