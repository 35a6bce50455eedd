using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// One observation of the shared install lease file. Every field past the receipt is nullable because it
/// describes the server's last words, which may be absent outright.
/// The unrecognised-fields bucket keeps fields this record does not declare.
/// </summary>
public sealed class LeaseStateRecord
{
    public DateTime ReceivedUtc { get; set; }
    public int RemainingAtReceipt { get; set; }
    public DateTime HighWaterUtc { get; set; }
    public string? ServedBy { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public bool LastSyncOk { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorUtc { get; set; }
    public long? StepsTotalAtReceipt { get; set; }
    public long? FeedbackStepsTotalAtReceipt { get; set; }
    public long? FeedbackTokenIssuedAt { get; set; }
    public long? TokenIssuedAt { get; set; }
    public bool? Verified { get; set; }
    public CloudStepQuota? StepQuota { get; set; }
    public CloudFeedbackQuota? FeedbackQuota { get; set; }
    public string? Tier { get; set; }
    public string? TermsVersion { get; set; }
    public string? TermsAcceptedVersion { get; set; }
    public bool? AnalyticsOptIn { get; set; }
    public string? LegalBaseUrl { get; set; }
    /// <summary>
    /// Undeclared JSON fields land here and are written back on serialisation, so a round trip
    /// keeps them.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// An ordered fallback walk over the configured servers. Server order IS the preference order, and the one
/// quirk that outranks the walk is that a 429 stops everything.
/// </summary>
public sealed class CloudHttp : IDisposable
{
    /// <summary>The largest response body this client will read.</summary>
    public const int MaxBodyBytes = 64 * 1024;
    public const int ConnectTimeoutSeconds = 5;
    /// <summary>The error code a caller receives when a server rate-limits this address without an envelope of its own.</summary>
    public const string TooManyAttempts = "too-many-attempts";
    public const string TooManyAttemptsMessage = "too many requests from this address; try again in a minute";

    /// <summary>
    /// The element is cloned so it outlives the parsed document. It stands in as the body of a bare
    /// 429.
    /// </summary>
    private static readonly JsonElement EmptyDocument = JsonDocument.Parse("{}").RootElement.Clone();

    private readonly IReadOnlyList<CloudServer> servers;
    private readonly HttpClient http;
    private readonly ILogger? logger;
    private int proxyLogged;

    /// <param name="userAgent">Attached as a default header. Null or empty sends no identification.</param>
    /// <param name="handler">Null is the production path. A test injects a transport here.</param>
    public CloudHttp(IReadOnlyList<CloudServer> servers, string? userAgent, HttpMessageHandler? handler, ILogger? log)
    {
        ArgumentNullException.ThrowIfNull(servers);
        this.servers = servers;
        logger = log;
        // An injected handler stays owned by the caller and is not disposed with this client.
        bool ownsHandler = handler == null;
        if (handler == null)
        {
            // No global Timeout; connect alone is bounded here, each attempt is bounded by the caller's timeout.
            handler = new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
                UseProxy = true,
                PooledConnectionLifetime = TimeSpan.FromMinutes(15),
            };
        }
        // The client-wide timeout is disabled so that the per-attempt token from CancelAfter is
        // the only bound on a request.
        http = new HttpClient(handler, ownsHandler) { Timeout = Timeout.InfiniteTimeSpan };
        if (!string.IsNullOrEmpty(userAgent)) http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
    }

    public IReadOnlyList<CloudServer> Servers => servers;

    /// <summary>POST with the JSON that every cloud endpoint speaks on both legs.</summary>
    public Task<CloudAnswer> PostAsync(string path, IReadOnlyDictionary<string, object?> body, string? bearer, TimeSpan timeout, CancellationToken cancellationToken)
    {
        string json = JsonSerializer.Serialize(body, CloudJson.Wire);
        return SendAsync(HttpMethod.Post, path, json, bearer, timeout, cancellationToken);
    }

    public Task<CloudAnswer> GetAsync(string path, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return SendAsync(HttpMethod.Get, path, null, null, timeout, cancellationToken);
    }

    /// <summary>
    /// Walks the servers in declaration order and stops at the first that answers. An "answer" is a JSON object
    /// with status 200, or an Error envelope below 500 other than 404, so a problem the cloud reported does not
    /// fall through to a second server. Transport faults, timeouts, refused connections, 5xx and non-envelope
    /// bodies advance the walk.
    /// </summary>
    private async Task<CloudAnswer> SendAsync(HttpMethod method, string path, string? body, string? bearer, TimeSpan timeout, CancellationToken cancellationToken)
    {
        List<string> faults = new();
        foreach (CloudServer server in servers)
        {
            // This checks before each server, so a caller's cancellation stops the walk between
            // attempts as well as during one.
            cancellationToken.ThrowIfCancellationRequested();
            // The path is appended to the base url as text, so any separator slash must already be
            // in one of them.
            if (!Uri.TryCreate(server.BaseUrl + path, UriKind.Absolute, out Uri? uri))
            {
                faults.Add(server.Key + ": " + server.BaseUrl + " is not a valid base url");
                continue;
            }
            LogProxyOnce(uri);
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(timeout);
            try
            {
                using HttpRequestMessage request = new(method, uri);
                if (body != null) request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                if (bearer != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);

                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
                int status = (int)response.StatusCode;
                string raw = await ReadBodyAsync(response, attempt.Token).ConfigureAwait(false);
                JsonElement? document = TryParseObject(raw);
                string? code = (document != null && document.Value.TryGetProperty(CloudEnvelope.ErrorField, out JsonElement errorElement) && errorElement.ValueKind == JsonValueKind.String) ? errorElement.GetString() : null;

                // && binds tighter than ||, so this reads as (object with 200) or (error code
                // below 500, not 404). A code is only found inside a parsed object, so the
                // document! dereference cannot be null. A 429 that carries its own error envelope
                // returns here, not in the 429 branch below.
                if (document != null && status == 200 || (code != null && status < 500 && status != 404))
                {
                    return CloudAnswer.Answered(server, status, document!.Value, code, response.Headers.Date, null);
                }
                // A 429 ends the walk; no fallback server is tried.
                if (status == 429)
                {
                    // Reached only for a 429 with no string error field. The caller still gets a
                    // fixed code, and the stock message only when the body was not a JSON object
                    // at all.
                    return CloudAnswer.Answered(server, status, document ?? EmptyDocument, code ?? TooManyAttempts, response.Headers.Date,
                        document == null ? TooManyAttemptsMessage : null);
                }
                // A 5xx, a 404 with no envelope, or a body that is not a JSON object.
                string fault = server.Key + " → " + status + (code != null ? " " + code : document == null ? " (not a cloud envelope)" : "");
                faults.Add(fault);
                if (logger != null) logger.LogWarning("Cloud {Server} answered {Fault}; trying the next server.", server.Key, fault);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                faults.Add(server.Key + " → timed out after " + timeout.TotalSeconds.ToString("0.#") + "s");
                if (logger != null) logger.LogWarning("Cloud {Server} timed out after {Seconds}s; trying the next server.", server.Key, timeout.TotalSeconds);
            }
            catch (HttpRequestException thrown)
            {
                faults.Add(server.Key + " → " + thrown.Message);
                if (logger != null) logger.LogWarning("Cloud {Server} is unreachable ({Reason}); trying the next server.", server.Key, thrown.Message);
            }
            catch (IOException thrown)
            {
                faults.Add(server.Key + " → " + thrown.Message);
                if (logger != null) logger.LogWarning("Cloud {Server} is unreachable ({Reason}); trying the next server.", server.Key, thrown.Message);
            }
        }
        // The fault list is empty only when no servers are configured, because every server that
        // is tried adds a fault or returns.
        return CloudAnswer.Offline(faults.Count == 0 ? "there are no cloud servers configured" : string.Join("; ", faults));
    }

    /// <summary>Reads at most <see cref="MaxBodyBytes"/>. A clipped body simply fails to parse and becomes a fault.</summary>
    private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.Content == null) return "";
        using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream raw = new();
        byte[] buffer = new byte[8192];
        // The loop stops once 64 KiB is held or the stream ends. A longer body is cut, fails to
        // parse and becomes a fault.
        while (raw.Length < MaxBodyBytes)
        {
            // The read size shrinks to what is left below the cap. For example, at 61,440 bytes
            // held the next read asks for at most 4,096, so the total never passes 65,536.
            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, MaxBodyBytes - raw.Length)), cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;
            raw.Write(buffer, 0, read);
        }
        // GetBuffer may be longer than the data, so only Length bytes are decoded. A cut in the
        // middle of a UTF-8 sequence decodes to a replacement character.
        return System.Text.Encoding.UTF8.GetString(raw.GetBuffer(), 0, (int)raw.Length);
    }

    /// <summary>
    /// Parses only a JSON object. A numeric or string body is valid JSON but is treated as a fault rather than
    /// an answer.
    /// </summary>
    private static JsonElement? TryParseObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(text!);
            // The element is cloned because the document is disposed on return, and an uncloned
            // element would point into freed memory.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : (JsonElement?)null;
        }
        catch (JsonException) { return null; }
    }

    private void LogProxyOnce(Uri uri)
    {
        // Exchange sets the flag for every caller, even on concurrent first requests, so at most
        // one message is written. It stays set even if proxy resolution then throws.
        if (logger == null || Interlocked.Exchange(ref proxyLogged, 1) != 0) return;
        try
        {
            // This reports the process default proxy for the first server's address, not for each
            // server.
            Uri? proxy = HttpClient.DefaultProxy?.GetProxy(uri);
            logger.LogInformation("Cloud connections use {Path}.", proxy != null ? "proxy " + proxy : "a direct connection");
        }
        catch (Exception thrown) { logger.LogDebug("Proxy resolution failed: {Message}.", thrown.Message); }
    }

    public void Dispose() { http.Dispose(); }
}
