using System.Text.Json;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// One round trip to the server: whether it answered, its status and body,
/// and the account members read from that body.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="IsAnswer"/> says whether the server answered at all. False
/// means the server was unreachable, and <see cref="Failure"/> is why.
/// <see cref="Ok"/> is <c>IsAnswer</c> with status 200.
/// </para>
/// <para>
/// The reads take the server's member names, not this client's C# names. An
/// absent, null or wrong-typed member is <c>null</c>.
/// </para>
/// </remarks>
public sealed class CloudAnswer
{
    /// <summary>
    /// False only for Offline answers. Every typed read checks this first, so it never touches the
    /// default Body of an offline answer.
    /// </summary>
    public bool IsAnswer { get; private set; }

    /// <summary>The server answered 200.</summary>
    public bool Ok => IsAnswer && Status is 200;

    /// <summary>
    /// Offline answers never set this, so it is null there despite the non-nullable type.
    /// </summary>
    public CloudServer Server { get; private set; } = default!;

    public int Status { get; private set; }
    /// <summary>
    /// For answered calls the reads below assume this is a JSON object. TryGetProperty throws on
    /// any other kind.
    /// </summary>
    public JsonElement Body { get; private set; }

    /// <summary>The error that came with the answer, if any.</summary>
    public string? Error { get; private set; }

    /// <summary>The server's <c>message</c>, unless the caller gave one.</summary>
    public string? Message { get; private set; }

    /// <summary>The server's <c>last_seen</c>, in UTC.</summary>
    public System.DateTime? LastSeenUtc { get; private set; }

    public string? TermsVersion { get; private set; }

    /// <summary>
    /// The server's legal-pages base address. Null when the server did not
    /// say.
    /// </summary>
    public string? LegalBaseUrl { get; private set; }

    /// <summary>
    /// The member's analytics setting from the server, or null when the
    /// server did not say.
    /// </summary>
    public bool? AnalyticsOptIn { get; private set; }

    /// <summary>The HTTP Date header, as passed in.</summary>
    public DateTimeOffset? Date { get; private set; }

    /// <summary>Why the server was not reached.</summary>
    public string? Failure { get; private set; }

    /// <summary>
    /// One member of the answer as a string. Null when this was not an
    /// answer, or the member is absent or not a string.
    /// </summary>
    public string? String(string name)
        => IsAnswer && Body.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// One member of the answer as a long. Null when this was not an answer,
    /// or the member is absent, not a number, or does not fit in 64 bits as
    /// an integer.
    /// </summary>
    public long? Long(string name)
        => IsAnswer && Body.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;

    /// <summary>
    /// One member of the answer as a bool. Null when this was not an answer,
    /// or the member is absent or not a boolean.
    /// </summary>
    public bool? Bool(string name)
        => IsAnswer && Body.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : null;

    /// <summary>
    /// One member of the answer as a nested JSON object, kept as JSON. Null
    /// when this was not an answer, or the member is absent or not an object.
    /// </summary>
    public JsonElement? Element(string name)
        => IsAnswer && Body.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.Object ? e : null;

    /// <summary>
    /// One member of the answer as a date. Null when this was not an answer,
    /// or the member is absent, not a string, or not a date. The returned
    /// value is converted to UTC and has the kind
    /// <see cref="DateTimeKind.Utc"/>.
    /// </summary>
    public System.DateTime? DateTime(string name)
        => IsAnswer && Body.TryGetProperty(name, out var e) && e.ValueKind is JsonValueKind.String && e.TryGetDateTime(out var v) ? System.DateTime.SpecifyKind(v.ToUniversalTime(), DateTimeKind.Utc) : null;

    /// <summary>
    /// Private so that the two factories are the only way in, and IsAnswer always matches how the
    /// answer was built.
    /// </summary>
    private CloudAnswer()
    {
    }

    /// <summary>
    /// An answer from <paramref name="server"/>. The account members are read
    /// from <paramref name="body"/>. They are null where the body does not
    /// carry them.
    /// </summary>
    public static CloudAnswer Answered(CloudServer server, int status, JsonElement body, string? error, DateTimeOffset? date, string? message = null)
    {
        // IsAnswer and Body must be set here, before the reads below. The reads return null while
        // IsAnswer is false.
        var answer = new CloudAnswer
        {
            IsAnswer = true,
            Server = server,
            Status   = status,
            Body     = body,
            Error    = error,
            Date     = date,
        };

        // Only a null caller message falls back to the body, so an empty caller message still
        // wins.
        answer.Message        = message ?? answer.String(CloudWire.Message);
        // Normalized to UTC by DateTime, whatever offset the server sent.
        answer.LastSeenUtc    = answer.DateTime(CloudWire.LastSeen);
        answer.TermsVersion   = answer.String(CloudWire.TermsVersion);
        answer.LegalBaseUrl   = answer.String(CloudWire.LegalBaseUrl);
        // A string such as "true" is not a boolean and reads as null.
        answer.AnalyticsOptIn = answer.Bool(CloudWire.AnalyticsOptIn);

        // Members the body lacks stay null. Nothing here throws for a missing member.
        return answer;
    }

    /// <summary>
    /// Not an answer: the server was not reached, for the reason given in
    /// <paramref name="failure"/>.
    /// </summary>
    public static CloudAnswer Offline(string failure)
        => new() { IsAnswer = false, Failure = failure };
}
