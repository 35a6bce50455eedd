using System;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// 離線 lease 的時間規則。純時間計算、無 I/O。
/// </summary>
public static class LeaseTiming
{
    /// <summary>
    /// 本機時鐘倒退容忍（分鐘）。
    /// </summary>
    public const int ClockToleranceMinutes = 5;

    /// <summary>UTC 時間 → Unix 秒。</summary>
    public static long ToUnix(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds();

    /// <summary>Unix 秒 → UTC 時間。</summary>
    public static DateTime FromUnix(long seconds) =>
        DateTimeOffset.FromUnixTimeSeconds(
            Math.Clamp(
                seconds,
                DateTimeOffset.MinValue.ToUnixTimeSeconds(),
                DateTimeOffset.MaxValue.ToUnixTimeSeconds()
            )
        ).UtcDateTime;

    /// <summary>
    /// 把秒數收斂到 int 範圍：≤0 回 0（立刻到期），超過 <see cref="int.MaxValue"/> 回上限。
    /// </summary>
    public static int ClampSeconds(double seconds)
    {
        if (seconds <= 0)
        {
            return 0;
        }

        if (seconds >= int.MaxValue)
        {
            return int.MaxValue;
        }

        return (int)seconds;
    }

    /// <summary>
    /// lease 剩餘秒 = lease.exp − 伺服器時鐘（server Date；缺則拿 issued_at）。
    /// <b>不以本機時鐘判斷</b>。
    /// </summary>
    public static int RemainingFromServer(long expires, DateTimeOffset? serverDate, long issuedAt)
    {
        // Without a server Date header the issue time stands in for server time, so the remaining
        // time becomes the full exp − iat span.
        long serverNow = serverDate is { } d ? d.ToUnixTimeSeconds() : issuedAt;
        return ClampSeconds(expires - serverNow);
    }

    /// <summary>
    /// 重啟時的剩餘秒 = 收到時剩餘 −（max(高水位, now) − 收到時刻）；經過時間為負時當作 0。
    /// </summary>
    public static int RemainingAtRestart(
        DateTime receivedUtc,
        int remainingAtReceipt,
        DateTime? highWaterUtc,
        DateTime nowUtc)
    {
        // The high-water mark stops a clock turned back from adding time: if it is 12:00 and now
        // is 11:00, elapsed time is still counted up to 12:00.
        DateTime wall = highWaterUtc is { } h && h > nowUtc ? h : nowUtc;
        double deltaLocal = (wall - receivedUtc).TotalSeconds;
        // A received time later than the wall time would otherwise give negative elapsed time and
        // lengthen the lease.
        if (deltaLocal < 0)
        {
            deltaLocal = 0;
        }

        return ClampSeconds(remainingAtReceipt - deltaLocal);
    }

    /// <summary>
    /// 本機時鐘倒退超過容忍（<see cref="ClockToleranceMinutes"/>）即回倒退的分鐘數；
    /// 無高水位或沒倒退 → 0（放行）。
    /// </summary>
    public static int ClockMovedBackMinutes(DateTime? highWaterUtc, DateTime nowUtc)
    {
        // With no high-water mark the difference is zero, so a first run never counts as a
        // rollback.
        double min = ((highWaterUtc ?? nowUtc) - nowUtc).TotalMinutes;
        // Exactly 5 minutes back still passes; 7.8 minutes back reports 7.
        return min > ClockToleranceMinutes ? (int)Math.Floor(min) : 0;
    }
}
