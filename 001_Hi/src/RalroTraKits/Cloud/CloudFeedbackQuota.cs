/*
 * Reads an optional JSON element into a quota snapshot using the shared wire options.
 */
using System;
using System.Text.Json;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// 本地详情次数额度快照：<c>Cap</c> 上限、<c>Left</c> 剩余、
/// <c>ResetUtc</c> 重置时间。
/// 损坏快照按缺失处理（解析失败返回 null），不阻断登录。
/// </summary>
public sealed class CloudFeedbackQuota
{
    public long Cap
    {
        get; set;
    }
    public long Left
    {
        get; set;
    }
    public DateTime ResetUtc
    {
        get; set;
    }

    public static CloudFeedbackQuota TryRead(JsonElement? element)
    {
        // 未下发（null）与非对象值均按缺失处理
        if (element is not { ValueKind: JsonValueKind.Object } value)
        {
            return null;
        }

        try
        {
            // A property of the wrong JSON type throws JsonException and so also yields null;
            // other exceptions are not caught.
            return JsonSerializer.Deserialize<CloudFeedbackQuota>(value,
                CloudJson.Wire);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
