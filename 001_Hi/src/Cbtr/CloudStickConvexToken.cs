namespace Hi.Cbtr;

/// <summary>
/// A per-cutter-shape token from the licence server, or the reason none is available.
/// </summary>
public sealed class CloudStickConvexToken
{
    public string Token { get; set; }
    public string MidB64u { get; set; }
    public string AptKey { get; set; }
    public bool FromCache { get; set; }

    /// <summary>Null when a token is held; otherwise why none is.</summary>
    public string Unavailable { get; set; }

    /// <summary>Told the import status of the token; a negative status is a failure.</summary>
    public Action<int> ReportImportStatus { get; set; }
}
