/*
 * Turns a dot-separated three-segment lease string into a LeasePayload, or into null when anything
 * about it is malformed. Only the first two segments are decoded, through CloudBase64Url, and each
 * is parsed with JsonDocument. The header supplies kid and type. The payload supplies the claims,
 * read through three helpers that treat a wrong JSON kind as an absent field. Only iat, exp and
 * mid are required; every other field falls back to a default or stays null.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// 離線授權 lease 的 payload。
/// </summary>
/// <remarks>
/// 簽名 lease 只以 mid（<see cref="Mid"/>）綁定機台。
///
/// <para>反序列化走手寫的 <see cref="JsonDocument"/> 解析：型別不對當作缺省，
/// 畸形整體回 null。</para>
/// </remarks>
public sealed class LeasePayload
{
    /// <summary>
    /// <c>license.expires</c> 的「永久不過期」哨兵（9999-12-31T23:59:59Z）。
    /// </summary>
    public const long NoEndUnix = 253402300799L;

    /// <summary>簽章所用 kid。</summary>
    public string? Kid { get; set; }

    /// <summary>payload 類型標記。</summary>
    public string? Type { get; set; }

    /// <summary>payload 版本。</summary>
    public int Version { get; set; }

    /// <summary>簽核者名稱（稽核用）。</summary>
    public string? Issuer { get; set; }

    /// <summary>簽發時間（Unix 秒）。</summary>
    public long IssuedAt { get; set; }

    /// <summary>Lease 到期時間（Unix 秒）。</summary>
    public long Expires { get; set; }

    /// <summary>機台 mid（簽名 lease 只以 mid 綁定機台）。</summary>
    public string? Mid { get; set; }

    /// <summary>授權單 ID。</summary>
    public long LicenseId { get; set; }

    /// <summary>方案名稱標籤。</summary>
    public string? Tier { get; set; }

    /// <summary>訂閱到期時間（Unix 秒）；<see cref="NoEndUnix"/> = 永久。</summary>
    public long LicenseExpires { get; set; }

    /// <summary>Lease 有效分鐘數。</summary>
    public int LeaseMinutes { get; set; }

    /// <summary>解析度上限倍率（0 = 不限）。</summary>
    public uint ResolutionCapRatio { get; set; }

    /// <summary>量測步數上限（0 = 不限）。</summary>
    public uint StepCap { get; set; }

    /// <summary>STEP 量測步數的本期額度（NULL = 未給）。</summary>
    public long? StepGrant { get; set; }

    /// <summary>FEEDBACK 模式開關（NULL = 未給）。</summary>
    public bool? FeedbackMode { get; set; }

    /// <summary>NC 優化開關（NULL = 未給）。</summary>
    public bool? NcOptimization { get; set; }

    /// <summary>FEEDBACK 次數的本期額度（NULL = 未給）。</summary>
    public long? FeedbackGrant { get; set; }

    /// <summary>Lease 到期的 UTC 時間。</summary>
    public DateTime ExpiresUtc => LeaseTiming.FromUnix(Expires);

    /// <summary>簽發時間的 UTC 版本。</summary>
    public DateTime IssuedAtUtc => LeaseTiming.FromUnix(IssuedAt);

    /// <summary>訂閱到期的 UTC 時間；永久（<see cref="NoEndUnix"/>）= null。</summary>
    public DateTime? LicenseExpiresUtc =>
        LicenseExpires < NoEndUnix ? LeaseTiming.FromUnix(LicenseExpires) : null;

    /// <summary>
    /// 解析 <c>base64url(header).base64url(payload).base64url(sig)</c> 三段式簽名 lease 的
    /// header 與 payload 段；格式/base64/JSON 不對，或缺 iat/exp/mid，回 null。
    /// </summary>
    public static LeasePayload? TryRead(string jws)
    {
        if (string.IsNullOrWhiteSpace(jws))
        {
            return null;
        }

        // Surrounding whitespace is trimmed before splitting, so any count other than exactly two
        // dots is rejected: "a.b" gives two parts and "a.b.c.d" gives four.
        var parts = jws.Trim().Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        // header 段只取 kid/type
        byte[]? headerBytes = CloudBase64Url.TryDecode(parts[0]);
        byte[]? payloadBytes = CloudBase64Url.TryDecode(parts[1]);
        // A segment that fails to decode rejects the whole lease, even if the other segment would
        // decode.
        if (headerBytes is null || payloadBytes is null)
        {
            return null;
        }

        // JsonDocument.Parse throws JsonException on malformed JSON, and the catch below turns
        // that into a null result.
        try
        {
            LeasePayload lease = new();

            using (JsonDocument header = JsonDocument.Parse(headerBytes))
            {
                // JSON that parses but is not an object, such as an array or a bare string, is
                // rejected here, before any property lookup.
                if (header.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }
                // A kid or type that is missing, or is not a string, stays null without rejecting
                // the lease.
                lease.Kid = ReadString(header.RootElement, LeasePayloadFields.kid);
                lease.Type = ReadString(header.RootElement, LeasePayloadFields.type);
            }

            using JsonDocument doc = JsonDocument.Parse(payloadBytes);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // 時間欄位（exp/iat）與 mid 必要，缺任一回 null
            long? iat = ReadLong(root, LeasePayloadFields.iat);
            long? exp = ReadLong(root, LeasePayloadFields.exp);
            lease.Mid = ReadString(root, LeasePayloadFields.mid);
            // Because ReadLong checks the JSON kind, a quoted value such as "exp":"1700000000"
            // reads as null and rejects the lease, just like a missing field.
            if (iat is null || exp is null || lease.Mid is null)
            {
                return null;
            }

            lease.IssuedAt = iat.Value;
            lease.Expires = exp.Value;
            lease.Version = (int)(ReadLong(root, LeasePayloadFields.ver) ?? 0);
            lease.Issuer = ReadString(root, LeasePayloadFields.issuer);
            lease.LicenseId = ReadLong(root, LeasePayloadFields.license_id) ?? 0L;
            lease.Tier = ReadString(root, LeasePayloadFields.tier);
            // A missing license_exp is treated as the permanent sentinel, so LicenseExpiresUtc
            // then returns null.
            lease.LicenseExpires = ReadLong(root, LeasePayloadFields.license_exp) ?? NoEndUnix;
            // The clamp keeps the value inside int range before the cast: -5 becomes 0 and
            // 3000000000 becomes int.MaxValue.
            lease.LeaseMinutes = (int)Math.Clamp(
                ReadLong(root, LeasePayloadFields.lease_minutes) ?? 0L, 0L, int.MaxValue);
            // Negative values clamp to 0, which per the property docs means no cap, and values
            // above uint.MaxValue clamp to that maximum.
            lease.ResolutionCapRatio = (uint)Math.Clamp(
                ReadLong(root, LeasePayloadFields.resolution_cap_ratio) ?? 0L, 0L, uint.MaxValue);
            lease.StepCap = (uint)Math.Clamp(
                ReadLong(root, LeasePayloadFields.step_cap) ?? 0L, 0L, uint.MaxValue);
            // The grants and switches stay nullable, so an absent field remains null and is kept
            // distinct from an explicit 0 or false.
            lease.StepGrant = ReadLong(root, LeasePayloadFields.step_grant);
            lease.FeedbackMode = ReadBool(root, LeasePayloadFields.feedback_mode);
            lease.NcOptimization = ReadBool(root, LeasePayloadFields.nc_optimization);
            lease.FeedbackGrant = ReadLong(root, LeasePayloadFields.feedback_grant);

            return lease;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON string counts, so "tier":5 yields null rather than "5".
    /// </summary>
    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// TryGetInt64 fails for fractional numbers such as 1.5 and for integers beyond the long range,
    /// so both read as absent.
    /// </summary>
    private static long? ReadLong(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e)
        && e.ValueKind == JsonValueKind.Number
        && e.TryGetInt64(out long v)
            ? v
            : null;

    // .NET 只給 ValueKind.True/False（沒有 ValueKind.Boolean），bool? 接 true/false、
    // 其他型別/缺省 → null（語意：該欄位未給）。
    private static bool? ReadBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement e)
        && e.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? e.GetBoolean()
            : null;
}
