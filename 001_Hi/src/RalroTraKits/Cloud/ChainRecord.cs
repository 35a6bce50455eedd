/*
 * A serializable login-chain record holding the login, an optional license ID, base64url nonces
 * and request ID, a remember flag and two step totals.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hi.RalroTraKits.Cloud;

public sealed class ChainRecord
{
    public string Login
    {
        get; set;
    }
    public long? LicenseId
    {
        get; set;
    }
    public string NonceB64u
    {
        get; set;
    }
    public string NextNonceB64u
    {
        get; set;
    }
    public string ReqIdB64u
    {
        get; set;
    }
    public bool Remember
    {
        get; set;
    }

    public long StepsTotal
    {
        get; set;
    }

    public long FeedbackStepsTotal
    {
        get; set;
    }

    /// <summary>
    /// Unknown JSON properties land here on read and are written back on write, so they survive a
    /// round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra
    {
        get; set;
    }
}
