using System.Text.Json;

using System.Text.Json.Serialization;

using Hi.Licenses;



namespace Hi.RalroTraKits.Cloud;



/// <summary>The usage reports kept across runs, with the state of the chain their hashes

/// validate against and the state of the last-sent dedup.</summary>

public sealed class UsageQueueRecord
{
    /// <summary>The backlog of reports.</summary>

    public List<UsageReportDraft> Reports { get; set; } = [];



    /// <summary>The N of the chain the banked reports' hashes validate against.</summary>

    public long? LastChainStepsTotal { get; set; }



    /// <summary>The login whose session committed the banked reports.</summary>

    public string? LastChainLogin { get; set; }



    /// <summary>The nonce (base64url) of that chain.</summary>

    public string? LastChainNonceB64u { get; set; }



    /// <summary>The feedback chain's N.</summary>

    public long? LastChainFeedbackStepsTotal { get; set; }



    /// <summary>The nonce (base64url) of the feedback chain.</summary>

    public string? LastChainFeedbackNonceB64u { get; set; }



    /// <summary>The state of the last-sent dedup.</summary>

    public CloudUsageSent? LastSent { get; set; }



    /// <summary>Unknown members, preserved verbatim across a load-save cycle.</summary>

    [JsonExtensionData]

    public Dictionary<string, JsonElement>? Extra { get; set; }

}



/// <summary>The user's answers to the terms and to the analytics consent, as stored on disk.</summary>

public sealed class ConsentRecord
{
    /// <summary>The terms version the user agreed to; null when no agreement is recorded.</summary>

    public string? AgreedTermsVersion { get; set; }



    /// <summary>When the agreement was recorded.</summary>

    public DateTime? AgreedUtc { get; set; }



    /// <summary>The legal host the agreement was recorded against.</summary>

    public string? LegalBaseUrl { get; set; }



    /// <summary>The terms version last seen.</summary>

    public string? TermsVersionSeen { get; set; }



    /// <summary>When the terms version was last seen.</summary>

    public DateTime? SeenUtc { get; set; }



    /// <summary>The analytics choice; null until the user answers.</summary>

    public bool? AnalyticsChoice { get; set; }

    /// <summary>True while the user's analytics answer is pending.</summary>

    public bool? AnalyticsPending { get; set; }

    /// <summary>The login the pending choice waits for.</summary>

    public string? AnalyticsPendingLogin { get; set; }

    /// <summary>The terms version the analytics choice was made under.</summary>

    public string? AnalyticsChoiceVersion { get; set; }



    /// <summary>Unknown members, preserved verbatim across a load-save cycle.</summary>

    [JsonExtensionData]

    public Dictionary<string, JsonElement>? Extra { get; set; }

}



/// <summary>The consent state in use: the terms version, the legal host, the agreed terms

/// version and the analytics answer, one field per concern.</summary>

public sealed class CloudConsent
{
    /// <summary>The current terms version.</summary>

    public string? TermsVersion { get; set; }



    /// <summary>The legal host, or null on a machine that never reached one.</summary>

    public string? LegalBaseUrl { get; set; }



    /// <summary>The terms version the user agreed to, or null.</summary>

    public string? AgreedTermsVersion { get; set; }



    /// <summary>The analytics answer, or null when the user has not recorded one yet.</summary>

    public bool? AnalyticsChoice { get; set; }



    /// <summary>True when the values were read from the cache rather than a fresh answer.</summary>

    public bool FromCache { get; set; }

}
