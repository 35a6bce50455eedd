using Hi.Cbtr;
using Hi.Licenses;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The client's core: start, sync, token requests, following another process and shut-down, with
/// the state the other parts keep.
/// </summary>
public sealed partial class CloudLeaseClient : IDisposable
{
    private Task? RefreshTask;

    private CancellationTokenSource? RefreshStop;

    private DateTime? LastSyncUtc;

    private bool LastSyncOk;

    private int ClockBackMinutes;

    /// <summary>Raised on every install, so a reload can tell whether it brought a new lease.</summary>
    private int Generation;

    /// <summary>The plan applied last, for tier-change announcements.</summary>
    private LeasePayload? PriorPlan;

    private DateTime ConsentReadUtc;

    private DateTime? ConsentStamp;

    /// <summary>True while the chain could not be written and a flush must write it again.</summary>
    private bool ChainWritePending;

    private bool HandedOverFlag;

    private bool LoadPending;

    private string? PendingClientNonce;

    private string? PendingLogin;

    private long PrefetchRequests;

    private int PrefetchBlocked;

    /// <summary>
    /// Null until a lease is installed. Login is null while Chain is null.
    /// </summary>
    public CloudLeaseInfo? Info => Lease == null ? null : new CloudLeaseInfo(Chain?.Login, Lease.Tier, Lease.ExpiresUtc);

    private async Task<CloudStartResult> StartAsync(bool keepKey) {
        // The holder lock is taken first because every later step branches on Holder.
        Holder = OpenHolderLock();
        LoadIdentity(keepKey);
        ReloadConsent();
        ApplyCollectReports();
        if (Holder) {
            await LoadPersistedAsync(CancellationToken.None).ConfigureAwait(false);
        } else {
            await RefreshAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // The stamps are taken after loading, so the files this start read or wrote are the
        // baseline.
        RestampFiles();
        if (Options.WatchSystemEvents) {
            WatchSystemEvents();
        }

        // The background loop starts only after the state is loaded and the stamps are set.
        StartBackgroundLoop();
        ResumeBackgroundWork();
        return CurrentResult();
    }

    /// <summary>Sends the chain's usage and takes the lease the server answers with.</summary>
    public Task<CloudSyncOutcome> RenewAsync(CancellationToken cancellationToken) => SyncAsync(cancellationToken);

    private async Task<CloudSyncOutcome> SyncCoreAsync(CancellationToken cancellationToken) {
        DateTime now = Now();
        // Without a device identity, no request is sent.
        if (Device == null) {
            RecordSync(false, DeviceKeyNote, now);
            return CloudSyncOutcome.SignInRequired;
        }

        // The stored chain is read only when none is held in memory.
        Chain ??= CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
        if (Chain == null) {
            // DropChain may return null, which maps to SignInRequired.
            return DropChain(true) ?? CloudSyncOutcome.SignInRequired;
        }

        FlushUsageCore(false, false, UsageLockWait, cancellationToken);
        arw report = BuildUsagePayload(Chain.StepsTotal, Chain.FeedbackStepsTotal, AnalyticsConfirmed);
        (CloudAnswer answer, bool nonceUsed) = await _PostLoginRetryOnceAsync(ServerPaths.Renew, report, cancellationToken).ConfigureAwait(false);
        // Time is read again after the await, because the request may have taken a while.
        now = Now();
        if (!answer.IsAnswer) {
            RecordUsageSent(ServerPaths.Renew, report, answer, false, now);
            RecordSync(false, answer.Failure, now);
            return CloudSyncOutcome.NetworkError;
        }

        RecordUsageSent(ServerPaths.Renew, report, answer, AnswerMatches(answer, report), now);
        // Unlike release, this path keeps ReqIdB64u when the nonce advances.
        if (nonceUsed && answer.Ok) {
            Chain.NonceB64u = Chain.NextNonceB64u;
            Chain.NextNonceB64u = null;
        }

        if (!answer.Ok) {
            string error = answer.Error + ": " + answer.Message;
            RecordSync(false, error, now);
            Logger.LogWarning("cloud lease renewal refused by {Server}: {Status} {Error}", answer.Server?.Key, answer.Status, error);
            // A 401 drops the whole chain. Other refusals keep the chain and end only the lease.
            if (answer.Status == 401) {
                return DropChain(true) ?? CloudSyncOutcome.SignInRequired;
            }

            // A refusal ends the lease: nothing stays installed or cached.
            ClearLease();
            State = CloudLeaseState.Refused;
            return CloudSyncOutcome.Refused;
        }

        LeaseInstallResult? installed = ApplyServerLease(answer.String(ala.atx.Yo()), answer, now);
        // The chain is saved even when the install fails, so an advanced nonce is kept on disk.
        SaveChain();
        bool ok = installed is LeaseInstallResult.Ok or LeaseInstallResult.Unchanged;
        RecordSync(ok, ok ? null : StateError ?? "the server sent no usable lease", now);
        return ok ? CloudSyncOutcome.Ok : CloudSyncOutcome.Refused;
    }

    /// <summary>The body of a usage request made under the chain's nonce.</summary>
    private IReadOnlyDictionary<string, object?> UsageBody(string? nonce, arw report)
        => CloudJson.Fields(
            ("midB64u", Device?.MidB64u),
            (ala.atx.Sx(), nonce),
            (ala.atx.Se(), report.A()),
            (ala.atx.SF(), report.a()),
            (ala.atx.SY(), report.B()));

    private void WriteLeaseState() {
        // With no lease record, any earlier state file stays as it is.
        if (LeaseRecord != null) {
            CloudFiles.WriteJson(LeaseStateFile, LeaseRecord, Logger);
        }
    }

    /// <summary>Only the holder writes the lease token and its state for the other processes.</summary>
    private void PersistLease() {
        string? token = LeaseToken;
        // Non-holders never write, and a null token writes nothing.
        if (!Holder || token == null) {
            return;
        }

        TryWrite(() => CloudFiles.WriteText(LeaseFile, token, Logger), CloudPaths.LeaseFileName);
        TryWrite(WriteLeaseState, CloudPaths.LeaseStateFileName);
        RestampFiles();
    }

    /// <summary>
    /// Blocks the calling thread for one backoff interval and always returns true.
    /// </summary>
    private static bool WaitForRecordedCounters() {
        Thread.Sleep(CloudFiles.MoveBackoffMs);
        return true;
    }

    /// <summary>Whether the server still accepts this device's key; null when that is not known.</summary>
    private bool? DeviceAccepted() => null;

    /// <summary>
    /// Whether another process still works under the session that a not-remembered chain belongs
    /// to.
    /// </summary>
    private bool? SessionStillInUse() => !ProbeUsersLock();

    /// <summary>
    /// The version seen and SeenUtc always update. The agreed fields change only when agreed is
    /// true.
    /// </summary>
    private void RecordTermsState(bool agreed, string version, DateTime now) {
        UpdateConsent(record => {
            record.TermsVersionSeen = version;
            record.SeenUtc = now;
            if (agreed) {
                record.AgreedTermsVersion = version;
                record.AgreedUtc = now;
            }

            return true;
        });
    }

    /// <summary>
    /// Null arguments leave their fields unchanged. An explicit analytics choice clears any pending
    /// one.
    /// </summary>
    private void RecordLoginConsent(string login, string? acceptedTermsVersion, bool? analyticsOptIn, CloudAnswer answer, DateTime now) {
        UpdateConsent(record => {
            if (answer.TermsVersion != null) {
                record.TermsVersionSeen = answer.TermsVersion;
                record.SeenUtc = now;
            }

            record.LegalBaseUrl = answer.LegalBaseUrl ?? record.LegalBaseUrl;
            if (acceptedTermsVersion != null) {
                record.AgreedTermsVersion = acceptedTermsVersion;
                record.AgreedUtc = now;
            }

            if (analyticsOptIn is bool optIn) {
                record.AnalyticsChoice = optIn;
                record.AnalyticsPending = null;
                record.AnalyticsPendingLogin = null;
            }

            return true;
        });
        // This runs after the consent update, so it works from the new analytics choice.
        ApplyCollectReports();
    }

    /// <summary>A token for the apt's shape: a held refusal, a cached token, or one asked of the server.</summary>
    private async Task<StickTokenResult> RequestTokenAsync(GeneralApt apt, bool prefetch, CancellationToken cancellationToken) {
        // Device is read once, so all checks below see the same identity.
        DeviceIdentity? device = Device;
        // An unreadable shape is reported before the device check, even when there is no device.
        if (!AptShapeKey.TryGet(apt, out string aptKey, out double[] mask, out string problem)) {
            return Immediate(Unavailable(null, device, problem));
        }

        if (device == null) {
            return Immediate(Unavailable(aptKey, null, DeviceKeyNote ?? "no device identity"));
        }

        string key = AptShapeKey.CacheKey(aptKey);
        if (TryCachedToken(key, aptKey, device, out StickTokenResult? cached)) {
            return cached!;
        }

        // The cache key is passed as aptId, and prefetch is passed as the renewal argument.
        return await RequestStickAsync(key, aptKey, mask, device, false, prefetch, StickConvexTimeout, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A process that is not the holder follows the holder's files, and takes over when the holder
    /// has gone.
    /// </summary>
    private async Task FollowHolderAsync(CancellationToken cancellationToken) {
        try {
            while (!cancellationToken.IsCancellationRequested) {
                // The delay comes first, so the first check is one poll interval after start.
                await Task.Delay(TimeSpan.FromSeconds(SecondaryPollSeconds), cancellationToken).ConfigureAwait(false);
                // Getting the lock makes this process the holder. The loop ends after one sync and
                // a scheduled refresh.
                if (OpenHolderLock()) {
                    Holder = true;
                    Logger.LogInformation("the cloud lease holder left; this process takes over");
                    LoadIdentity(false);
                    CloudSyncOutcome outcome = await SyncAsync(cancellationToken).ConfigureAwait(false);
                    ScheduleRefresh(DelayAfter(outcome, true));
                    return;
                }

                await RefreshIfChangedAsync(cancellationToken).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        }
    }

    /// <summary>A resume from sleep syncs at once; the end of the user's session flushes the usage.</summary>
    private void WatchSystemEvents() {
        PowerHandler = (_, e) => {
            if (e.Mode == PowerModes.Resume) {
                SyncNow();
            }
        };
        // Both session events share FlushAtSessionEnd, and its guard makes only the first one
        // flush.
        SessionEndingHandler = (_, _) => FlushAtSessionEnd();
        SessionEndedHandler = (_, _) => FlushAtSessionEnd();
        try {
            SystemEvents.PowerModeChanged += PowerHandler;
            SystemEvents.SessionEnding += SessionEndingHandler;
            SystemEvents.SessionEnded += SessionEndedHandler;
        } catch (Exception exception) when (exception is PlatformNotSupportedException or InvalidOperationException) {
            Logger.LogInformation("system power and session events are not watched: {Message}", exception.Message);
        }
    }

    private void UnwatchSystemEvents() {
        // Null only if WatchSystemEvents never ran.
        if (PowerHandler == null) {
            return;
        }

        try {
            SystemEvents.PowerModeChanged -= PowerHandler;
            SystemEvents.SessionEnding -= SessionEndingHandler;
            SystemEvents.SessionEnded -= SessionEndedHandler;
        } catch (Exception exception) when (exception is PlatformNotSupportedException or InvalidOperationException) {
        }
    }

    private void FlushAtSessionEnd() {
        // The first caller sets the flag to 1. Later calls return without flushing.
        if (Interlocked.Exchange(ref ShutdownFlushed, 1) != 0) {
            return;
        }

        try {
            FlushUsageCore(true, false, TimeSpan.FromSeconds(SessionEndBudgetSeconds), CancellationToken.None);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) {
            Logger.LogWarning("could not flush usage at the end of the session: {Message}", exception.Message);
        }
    }

    public void Dispose() {
        // Disposed is tested and set under the lock, so only one caller runs the shut-down.
        lock (InSessionLock) {
            if (Disposed) {
                return;
            }

            Disposed = true;
        }

        // Event hooks and background work are stopped before the final flush.
        UnwatchSystemEvents();
        CancelAllBackground(TimeSpan.FromSeconds(ExitBudgetSeconds));
        try {
            // ShutdownFlushed is not checked here, so this flush runs even after a session-end
            // flush.
            FlushUsageCore(true, false, UsageLockWait, CancellationToken.None);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException) {
            Logger.LogWarning("could not flush usage at shut-down: {Message}", exception.Message);
        }

        // Locks are released only after the last flush.
        ReleaseLocks();
        Http.Dispose();
        // Current is cleared only if it still refers to this instance.
        if (Current == this) {
            Current = null;
        }
    }
}
