using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;
using Hi.Diag;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable
{
    /// <summary>一次預取嘗試（同一時間只跑一個）。回傳統計：Asked＝實際去 server 要的、Fetched＝server 給了存下來、
    /// Refused＝server 說沒有、Left＝因達預取上限（20）或中途被擋而沒去要；StoppedBy＝中途停下的原因（null＝正常跑完），
    /// RetrySoon＝停下的原因是等一陣就會恢復的那種。</summary>
    public async Task<CloudPrefetchReport> PrefetchStickConvexAsync(CancellationToken cancellationToken)
    {
        // Only one prefetch pass runs at a time; a second caller waits here for the one in flight.
        await jU.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PrefetchVisibleAptsAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a cancelled or throwing pass cannot leave later passes
            // blocked.
            jU.Release();
        }
    }

    /// <summary>查畫面上可見的 apt，本機快取沒有、也不在等待重試中的，逐一去 server 要。</summary>
    private async Task<CloudPrefetchReport> PrefetchVisibleAptsAsync(CancellationToken cancellationToken)
    {
        const int MaxAsked = 20;

        var report = new CloudPrefetchReport();
        // Read into a local once so the null check and the call below see the same delegate.
        var getVisibleApts = Ki;
        if (getVisibleApts == null || IsShutDown || jy == null || !z())
            return report;

        IReadOnlyList<GeneralApt> visible;
        try
        {
            // A null list is treated as nothing visible, so the pass returns an empty report.
            visible = getVisibleApts() ?? Array.Empty<GeneralApt>();
        }
        catch (Exception ex)
        {
            jN.LogWarning(ex, ala.atx.Ys(), ex.Message);
            return report;
        }

        // Ordinal set so two visible apts with the same cache key are queued only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pending = new List<(GeneralApt Apt, string ShapeKey)>();
        var now = jo();
        foreach (var apt in visible)
        {
            if (apt is null)
                continue;
            if (!AptShapeKey.TryGet(apt, out var shapeKey, out _, out var reason))
            {
                jN.LogDebug(ala.atx.YT(), reason);
                continue;
            }
            var cacheKey = AptShapeKey.CacheKey(shapeKey);
            if (!seen.Add(cacheKey) || CloudFiles.Exists(A(cacheKey)) || CloudFiles.Exists(a(cacheKey)))
                continue;
            // A key still inside its retry delay is skipped until that time passes.
            if (jt.TryGetValue(cacheKey, out var backoff) && backoff.A() > now)
                continue;
            pending.Add((apt, shapeKey));
        }

        for (int i = 0; i < pending.Count; i++)
        {
            var (apt, shapeKey) = pending[i];
            // Counts the current item too, so Left includes the apt that was not requested.
            int remaining = pending.Count - i;

            // The cap is checked before each request, so at most 20 are asked per pass and the
            // rest go into Left.
            if (report.Asked >= MaxAsked)
            {
                report.Left = remaining;
                jN.LogInformation(ala.atx.Yt(), MaxAsked, remaining);
                break;
            }
            if (IsShutDown || !z())
            {
                report.Left = remaining;
                report.StoppedBy = IsShutDown ? ala.atx.Yu() : ala.atx.YU();
                break;
            }
            // Checked on every item so a pass stops as soon as KK turns positive, without waiting
            // for the next request to fail.
            if (Volatile.Read(ref KK) > 0)
            {
                report.Left = remaining;
                report.StoppedBy = ala.atx.YV();
                jN.LogInformation(ala.atx.Yv(), remaining);
                break;
            }

            ary result;
            try
            {
                result = await A(apt, true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                report.Left = remaining;
                report.StoppedBy = ala.atx.YW() + ex.Message;
                jN.LogWarning(ala.atx.Yw(), shapeKey, report.StoppedBy, remaining);
                break;
            }

            // A success served from the cache was never sent to the server, so it does not count
            // toward Asked or the cap.
            if (result.a() == default(arx) && result.A().FromCache)
                continue;

            report.Asked++;
            if (result.a() == default(arx))
            {
                report.Fetched++;
            }
            else if (result.a() == arx.ZW)
            {
                report.Refused++;
            }
            else
            {
                report.Left = remaining;
                report.StoppedBy = result.A().Unavailable;
                // RetrySoon is set only when the stop reason matches this one value, and that is
                // what makes the loop below retry after ju.
                report.RetrySoon = result.B() == ala.atx.xf();
                jN.LogWarning(ala.atx.YX(), shapeKey, result.A().Unavailable, remaining,
                    report.RetrySoon
                        ? $"{ala.atx.YY()}{ju.TotalSeconds.ToString(ala.atx.aB())}{ala.atx.fr()}"
                        : ala.atx.Yx());
                break;
            }
        }

        // The summary is logged only for a pass that sent requests and ran to the end.
        if (report.Asked > 0 && report.StoppedBy == null)
        {
            jN.LogInformation(ala.atx.Yy(), report.Fetched, report.Refused,
                report.Left <= 0 ? ala.atx.Cb() : $"{ala.atx.EZ()}{report.Left}{ala.atx.YZ()}");
        }
        return report;
    }

    /// <summary>背景迴圈：有新的預取請求才跑一次；若停在「等一陣就會恢復」，就等 <c>ju</c> 或下一個請求再來一次。</summary>
    private async Task RunPrefetchLoopAsync(CancellationToken cancellationToken)
    {
        long handledRequest = 0;
        bool waitedForRetry = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // When no new request has arrived and no retry is due, the loop sleeps until KJ is
                // signalled.
                if (Volatile.Read(ref Kj) == handledRequest && !waitedForRetry)
                {
                    await KJ.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                    KJ = aA();
                    continue;
                }

                handledRequest = Volatile.Read(ref Kj);
                waitedForRetry = false;
                var report = await PrefetchStickConvexAsync(cancellationToken).ConfigureAwait(false);
                if (!report.RetrySoon)
                    continue;

                // A fresh KJ is installed before waiting, so a request made during the delay wakes
                // the loop early.
                var wake = KJ = aA();
                using (var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    await Task.WhenAny(wake.Task, Task.Delay(ju, delayCancel.Token)).ConfigureAwait(false);
                    // Cancels the pending delay so its timer does not outlive the wait when a
                    // request wakes the loop first.
                    delayCancel.Cancel();
                }
                cancellationToken.ThrowIfCancellationRequested();
                // KJ is replaced only if it fired, so a signal that has not been consumed is kept.
                if (wake.Task.IsCompleted)
                    KJ = aA();
                // Forces one more pass after the delay even if no new request came in.
                waitedForRetry = true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception ex) { jN.LogError(ex, ala.atx.Yz(), ex.Message); }
        }
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await js.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Ko)
            {
                await A(cancellationToken).ConfigureAwait(false);
                return;
            }

            KC = CloudFiles.ReadJson<ChainRecord>(a(), jN);
            var text = CloudFiles.ReadText(B());
            if (text != null && text != Kc)
            {
                Kc = text;
                Q();
                return;
            }
            p();
            T();
        }
        finally
        {
            js.Release();
        }
    }

    private async Task<CloudSyncOutcome> SyncAsync(CancellationToken cancellationToken)
    {
        await js.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await B(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            js.Release();
        }
    }
}
