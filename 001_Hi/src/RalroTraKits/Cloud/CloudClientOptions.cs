/*
 * A plain settings bag for a cloud client. It holds the data directory and device key name,
 * delegates for the hardware ID, the current UTC time and jitter, an optional HTTP handler and
 * optional time spans. Only the two flags carry defaults, and both are true.
 */
using System;
using System.Net.Http;

namespace Hi.RalroTraKits.Cloud;

public sealed class CloudClientOptions
{
    public string DataDirectory
    {
        get; set;
    }
    public string DeviceKeyName
    {
        get; set;
    }
    public Func<string> HardwareId
    {
        get; set;
    }
    public HttpMessageHandler HttpHandler
    {
        get; set;
    }
    public Func<DateTime> UtcNow
    {
        get; set;
    }

    public Func<double> Jitter
    {
        get; set;
    }
    public TimeSpan? StickConvexTimeout
    {
        get; set;
    }
    public TimeSpan? PrefetchRetry
    {
        get; set;
    }
    public TimeSpan? UsageFlushInterval
    {
        get; set;
    }
    public TimeSpan? UsageLockWait
    {
        get; set;
    }

    // 宿主若接管生命周期可关闭自带循环
    public bool RunBackgroundLoop
    {
        get; set;
    } = true;

    public bool WatchSystemEvents
    {
        get; set;
    } = true;
}
