namespace Hi.RalroTraKits.Cloud;

/// <summary>The operator's licence-source setting (<see cref="LicenseSourceChoice.SettingKey"/>).</summary>
public enum LicenseSourceSetting
{
    SentinelFirst,
    Sentinel,
    Cloud,
}

/// <summary>The licence source a start-up decision picks.</summary>
public enum LicenseSourceKind
{
    Sentinel,
    Lease,
    NotConfigured,
}

/// <summary>The installed Sentinel License Manager compared with the integrated one.</summary>
public enum SentinelRuntimeState
{
    Unknown,
    Missing,
    Older,
    Current,
}

/// <summary>Why the Sentinel refused a start.</summary>
public enum SentinelRefusalCause
{
    Other,
    RemoteDesktop,
    SeatsInUse,
    LicenseOnKey,
    RuntimeMissing,
    RuntimeOlder,
    KeyNotFound,
    ManagerUnreachable,
}
