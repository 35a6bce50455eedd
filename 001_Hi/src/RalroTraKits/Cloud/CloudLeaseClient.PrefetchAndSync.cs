/*
 * Fetches cloud stick tokens ahead of time for shapes visible on screen, and keeps the in-memory
 * lease state in step with files on disk. PrefetchStickConvexAsync lets one pass run at a time
 * through PrefetchGate and hands off to PrefetchVisibleAptsAsync. That pass narrows the visible
 * apts to distinct, uncached shape keys that are not backed off, then requests them one by one
 * until the cap, a shutdown, a block or a failure stops it. RunPrefetchLoopAsync compares the
 * PrefetchRequests counter with the last one it handled and sleeps on HoursSemaphoreChanged in
 * between. RefreshAsync and SyncAsync both take SyncSemaphore, so they never run at the same time.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable
{
    /// <summary>一次預取嘗試（同一時間只跑一個）。回傳統計：Asked＝實際去 server 要的、Fetched＝server 給了存下來、
    /// Refused＝server 說沒有、Left＝因達預取上限（20）或中途被擋而沒去要；StoppedBy＝中途停下的原因（null＝正常跑完），
    /// RetrySoon＝停下的原因是等一陣就會恢復的那種。</summary>
    public async Task<CloudPrefetchReport> PrefetchStickConvexAsync(CancellationToken cancellationToken)
    {
        // A second caller waits for the gate instead of skipping. If cancellation happens during
        // the wait, the exception is thrown before the try, so Release is never reached.
        await PrefetchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await PrefetchVisibleAptsAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            PrefetchGate.Release();
        }
    }

    /// <summary>查畫面上可見的 apt，本機快取沒有、也不在等待重試中的，逐一去 server 要。</summary>
    private async Task<CloudPrefetchReport> PrefetchVisibleAptsAsync(CancellationToken cancellationToken)
    {
        const int MaxAsked = 20;

        var report = new CloudPrefetchReport();
        // The delegate is copied to a local, so the null check and the call below use the same
        // instance.
        var getVisibleApts = Snapshot;
        // In these cases the report comes back with zero counts and a null StoppedBy, which the
        // loop treats as finished.
        if (getVisibleApts == null || IsShutDown || Device == null || !HasValidLease)
            return report;

        IReadOnlyList<GeneralApt> visible;
        try
        {
            // A null result counts as an empty list. An exception from the snapshot is logged and
            // ends the pass with an empty report.
            visible = getVisibleApts() ?? Array.Empty<GeneralApt>();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, ala.atx.Ys(), ex.Message);
            return report;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pending = new List<(GeneralApt Apt, string ShapeKey)>();
        var now = Now();
        foreach (var apt in visible)
        {
            if (apt is null)
                continue;
            if (!AptShapeKey.TryGet(apt, out var shapeKey, out _, out var reason))
            {
                Logger.LogDebug(ala.atx.YT(), reason);
                continue;
            }
            var cacheKey = AptShapeKey.CacheKey(shapeKey);
            // seen.Add runs first, so later apts with the same cache key are dropped even when the
            // first one was skipped. Shapes with a held cache file or a prefetch cell file are
            // never requested.
            if (!seen.Add(cacheKey) || CloudFiles.Exists(HeldCachePath(cacheKey)) || CloudFiles.Exists(PrefetchCellPath(cacheKey)))
                continue;
            // A back-off entry only suppresses a key until ExpiresUtc. The time is taken once,
            // before the loop.
            if (PrefetchNegative.TryGetValue(cacheKey, out var backoff) && backoff.ExpiresUtc > now)
                continue;
            pending.Add((apt, shapeKey));
        }

        for (int i = 0; i < pending.Count; i++)
        {
            var (apt, shapeKey) = pending[i];
            // remaining includes the current item. For example, with 25 pending, no cache hits and
            // 20 asks done, i is 20, so Left becomes 5.
            int remaining = pending.Count - i;

            if (report.Asked >= MaxAsked)
            {
                report.Left = remaining;
                Logger.LogInformation(ala.atx.Yt(), MaxAsked, remaining);
                break;
            }
            if (IsShutDown || !HasValidLease)
            {
                report.Left = remaining;
                report.StoppedBy = IsShutDown ? ala.atx.Yu() : ala.atx.YU();
                break;
            }
            // Checked on every item so a pass stops as soon as PrefetchBlocked turns positive, without waiting
            // for the next request to fail.
            if (Volatile.Read(ref PrefetchBlocked) > 0)
            {
                report.Left = remaining;
                report.StoppedBy = ala.atx.YV();
                Logger.LogInformation(ala.atx.Yv(), remaining);
                break;
            }

            StickTokenResult result;
            try
            {
                // Only IO and access errors end the pass here. Any other exception leaves this
                // method and passes through PrefetchStickConvexAsync.
                result = await RequestTokenAsync(apt, true, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                report.Left = remaining;
                report.StoppedBy = ala.atx.YW() + ex.Message;
                Logger.LogWarning(ala.atx.Yw(), shapeKey, report.StoppedBy, remaining);
                break;
            }

            // A token served from the local cache was not asked of the server, so it is not
            // counted in Asked and does not use up the cap.
            if (result.Source == default(StickTokenSource) && result.Token.FromCache)
                continue;

            report.Asked++;
            if (result.Source == default(StickTokenSource))
            {
                report.Fetched++;
            }
            else if (result.Source == StickTokenSource.Refused)
            {
                report.Refused++;
            }
            else
            {
                // Any source other than default or Refused ends the pass, and the token's
                // Unavailable text becomes StoppedBy.
                report.Left = remaining;
                report.StoppedBy = result.Token.Unavailable;
                // RetrySoon is set only when the stop reason matches this one value, and that is
                // what makes the loop below retry after PrefetchRetry.
                report.RetrySoon = result.Detail == ala.atx.xf();
                Logger.LogWarning(ala.atx.YX(), shapeKey, result.Token.Unavailable, remaining,
                    report.RetrySoon
                        ? $"{ala.atx.YY()}{PrefetchRetry.TotalSeconds.ToString(ala.atx.aB())}{ala.atx.fr()}"
                        : ala.atx.Yx());
                break;
            }
        }

        // Stopping at the cap leaves StoppedBy null, so that case still logs this summary with the
        // Left count.
        if (report.Asked > 0 && report.StoppedBy == null)
        {
            Logger.LogInformation(ala.atx.Yy(), report.Fetched, report.Refused,
                report.Left <= 0 ? ala.atx.Cb() : $"{ala.atx.EZ()}{report.Left}{ala.atx.YZ()}");
        }
        return report;
    }

    /// <summary>背景迴圈：有新的預取請求才跑一次；若停在「等一陣就會恢復」，就等 <c>PrefetchRetry</c> 或下一個請求再來一次。</summary>
    private async Task RunPrefetchLoopAsync(CancellationToken cancellationToken)
    {
        // Holds the PrefetchRequests value that the last pass started from. A different current
        // value means a new request has arrived.
        long handledRequest = 0;
        bool waitedForRetry = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // When no new request has arrived and no retry is due, the loop sleeps until HoursSemaphoreChanged is
                // signalled.
                if (Volatile.Read(ref PrefetchRequests) == handledRequest && !waitedForRetry)
                {
                    await HoursSemaphoreChanged.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                    // The completed signal is swapped for a fresh one, so the next wait blocks
                    // again. The continue then re-checks the counter.
                    HoursSemaphoreChanged = CreateWakeSignal();
                    continue;
                }

                // The counter is read before the pass runs, so requests made during the pass raise
                // it above handledRequest and cause another pass.
                handledRequest = Volatile.Read(ref PrefetchRequests);
                waitedForRetry = false;
                var report = await PrefetchStickConvexAsync(cancellationToken).ConfigureAwait(false);
                if (!report.RetrySoon)
                    continue;

                // A fresh HoursSemaphoreChanged is installed before waiting, so a request made during the delay wakes
                // the loop early.
                var wake = HoursSemaphoreChanged = CreateWakeSignal();
                using (var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // Resumes on whichever comes first, a new request or the retry delay.
                    // Cancelling delayCancel afterwards ends a Task.Delay that is still pending.
                    await Task.WhenAny(wake.Task, Task.Delay(PrefetchRetry, delayCancel.Token)).ConfigureAwait(false);
                    delayCancel.Cancel();
                }
                // Exits through the cancellation catch below rather than starting another pass.
                cancellationToken.ThrowIfCancellationRequested();
                // HoursSemaphoreChanged is replaced only if it fired, so a signal that has not been consumed is kept.
                if (wake.Task.IsCompleted)
                    HoursSemaphoreChanged = CreateWakeSignal();
                // Forces the next iteration to run a pass even if no new request has arrived.
                waitedForRetry = true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception ex) { Logger.LogError(ex, ala.atx.Yz(), ex.Message); }
        }
    }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        await SyncSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Outside a session, only the persisted state is loaded and the lease files are left
            // alone.
            if (!InSessionFlag)
            {
                await LoadPersistedAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            Chain = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
            var text = CloudFiles.ReadText(LeaseFile);
            // When the file holds a different token, that token is adopted and the cached lease is
            // loaded, skipping the reload and restamp below. A null or unchanged text takes the
            // reload path.
            if (text != null && text != LeaseToken)
            {
                LeaseToken = text;
                LoadCachedLease();
                return;
            }
            ReloadLeaseState();
            RestampFiles();
        }
        finally
        {
            SyncSemaphore.Release();
        }
    }

    private async Task<CloudSyncOutcome> SyncAsync(CancellationToken cancellationToken)
    {
        await SyncSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Because SyncCoreAsync runs while holding SyncSemaphore, it cannot overlap
            // RefreshAsync.
            return await SyncCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            SyncSemaphore.Release();
        }
    }
}
