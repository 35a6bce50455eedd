namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Outcome of one pre-fetch pass of the cloud client.
/// </summary>
public sealed class CloudPrefetchReport
{
    /// <summary>How many certificates the pass tried to mint.</summary>
    public int Asked { get; set; }
    /// <summary>How many actually arrived.</summary>
    public int Fetched { get; set; }
    /// <summary>How many the server refused.</summary>
    public int Refused { get; set; }
    /// <summary>How many are left.</summary>
    public int Left { get; set; }
    /// <summary>Code that stopped the run, or null.</summary>
    public string StoppedBy { get; set; }
    /// <summary>True when the caller should retry soon.</summary>
    public bool RetrySoon { get; set; }
}
