namespace Hi.RalroTraKits.Cloud;

/// <summary>The names of the cloud licensing data directory and the files in it.</summary>
public static class CloudPaths
{
    /// <summary>
    /// These names locate data kept on disk between runs; renaming one leaves data already written
    /// under the old name unfound.
    /// </summary>
    public const string VendorDirName = "RalroTra";
    public const string DirName = "CloudLicensing";
    public const string DeviceFileName = "device.json";
    public const string ChainFileName = "chain.json";
    public const string LeaseFileName = "lease.jws";
    public const string LeaseStateFileName = "lease-state.json";
    public const string CacheDirName = "cache";
    public const string UsageQueueFileName = "usage-queue.json";
    public const string UsersFileName = "users.json";
    public const string ConsentFileName = "consent.json";
    public const string HeldCacheSuffix = ".held";
    public const string PrefetchSuffix = ".prefetch";
}
