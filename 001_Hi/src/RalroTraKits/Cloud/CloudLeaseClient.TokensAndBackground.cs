/*
 * Installs lease payloads and keeps the applied plan, saved lease, tier announcements and client
 * state in step. It also stops a lease the server ended and clears queued usage reports on
 * analytics opt-out. Stick convex tokens are answered from a 30-second in-memory refusal map, a
 * stored refusal file or a cached token file. Background work uses one refresh slot
 * (RefreshStop/RefreshTask) and one prefetch loop slot (PrefetchStop/PrefetchTask). DelayAfter
 * paces both success and failure retries.
 */
using Hi.Cbtr;
using Hi.Licenses;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable
{
    /// <summary>Installs one payload through the seam and keeps plan and lease in step.</summary>
    private LeaseInstallResult InstallPayload(string payloadJson, int remaining)
    {
        // Captured before installing so the Ok branch can tell a resume from a stopped state or a
        // lift of the zero-step shutoff from an ordinary renewal.
        var beforeState = Installer.State;
        var beforeLeft = Installer.LeaseStepsLeft;
        var r = Installer.Install(payloadJson, remaining, Device?.MidB64u);
        // Counters may race mid-record: retried once after a short beat.
        if (r == LeaseInstallResult.HitsDidNotMatch && !Holder && WaitForRecordedCounters())
        {
            // The retry runs only for a non-holder whose wait for recorded counters succeeded, and
            // its result replaces the first; there is no third attempt.
            r = Installer.Install(payloadJson, remaining, Device?.MidB64u);
        }
        // ValidPeriodOver still counts as installed, so the plan is applied, Generation bumped and
        // the lease persisted before the switch below marks the state Expired.
        if (r is LeaseInstallResult.Ok or LeaseInstallResult.ValidPeriodOver)
        {
            ApplyPayload(Lease);
            Generation++;
            FlushPendingMerge();
            PersistLease();
            ApplyAnnouncements();
        }
        switch (r)
        {
            case LeaseInstallResult.Ok:
                State = CloudLeaseState.Valid;
                Installer.StopReason = null;
                // A return from a stopped state, or a lift of the zero-step shutoff, is
                // announced so the owner can resume.
                var wasStopped = beforeState == LeaseState.Stopped;
                // Example: beforeLeft 0 and 120 steps left now logs "recovered"; a Stopped state
                // before install logs "resumed" whatever the step counts.
                if (wasStopped || (beforeLeft == 0 && Installer.LeaseStepsLeft != 0))
                {
                    if (wasStopped)
                    {
                        Logger.LogInformation("cloud.lease.resumed");
                    }
                    else
                    {
                        Logger.LogInformation("cloud.lease.recovered");
                    }

                    // The notification returns its exception instead of throwing it, so a failing
                    // listener is only logged and the result stays Ok.
                    var notifyRestore = Installer.RaiseLeaseRestored();
                    if (notifyRestore != null)
                    {
                        Logger.LogError(notifyRestore, "cloud.lease.restored.notify.failed {N}",
                            notifyRestore.Message);
                    }
                }
                // Each Ok install wakes the prefetch loop so tokens can be fetched under the new
                // lease.
                WakePrefetch();
                break;
            case LeaseInstallResult.ValidPeriodOver:
                State = CloudLeaseState.Expired;
                break;
            default:
                // These two results get a generic server-state key; every other failure uses the
                // source's message for that result.
                var reason = r is LeaseInstallResult.StepsDidNotMatch or LeaseInstallResult.NoBlocksLeft
                    ? "cloud.error.server.state"
                    : LeaseSource.Message(r);
                StateError = reason;
                StateErrorUtc = Now();
                Logger.LogWarning("cloud.lease.install.failed {Result} {Kid} {Error}", r, Lease?.Kid, reason);
                break;
        }

        return r;
    }

    /// <summary>
    /// Applies a plan's feedback settings to the installer.
    /// </summary>
    private void ApplyPayload(LeasePayload? plan)
    {
        // A null plan counts as feedback off.
        var feedback = plan?.FeedbackMode == true;
        if (!feedback)
        {
            Installer.NoteFeedbackModeInPlan(false);
        }

        // When feedback is off, the mode flag is cleared before the grant is nulled; when on, the
        // grant is set before the flag is raised.
        Installer.NoteFeedbackGrant(feedback ? plan!.FeedbackGrant : (long?)null,
            LeaseRecord?.FeedbackQuota?.ResetUtc);
        if (feedback)
        {
            Installer.NoteFeedbackModeInPlan(true);
        }
    }

    /// <summary>
    /// Logs and announces an effective-tier change between the previously applied plan and
    /// the current one. The first applied plan only sets the baseline.
    /// </summary>
    private void ApplyAnnouncements()
    {
        var current = Lease;
        var prior = PriorPlan;
        // The baseline moves before the early return, so a same-tier plan still becomes the
        // baseline and a null lease clears it; the next plan after that is not announced.
        PriorPlan = current;
        if (current == null || prior == null || string.Equals(prior.Tier, current.Tier, StringComparison.Ordinal))
        {
            return;
        }

        // The prior plan's license expiry is passed only if it is already at or before now; a
        // future expiry is sent as null.
        var until = prior.LicenseExpiresUtc is { } expires && expires <= Now() ? expires : (DateTime?)null;
        Logger.LogInformation("cloud.tier.changed {From} {To}", prior.Tier, current.Tier);
        var notify = LeaseSource.RaiseTierChanged(new LeaseTierChange(
            prior.Tier, current.Tier, current.ResolutionCapRatio, current.StepCap,
            LeaseRecord?.StepQuota?.Cap, until));
        if (notify != null)
        {
            Logger.LogError(notify, "cloud.tier.changed.notify.failed {N}", notify.Message);
        }
    }

    /// <summary>
    /// The server stopped this lease mid-term: the reason is kept on the installer, the
    /// remainder at receipt is zeroed and the last payload is reinstalled with no steps.
    /// </summary>
    private void StopLease(string reason)
    {
        // The reason travels with the stopped engine so the owner can surface it.
        Installer.StopReason = reason;
        // Zeroing the remainder and reinstalling with 0 steps leaves the lease installed but
        // unable to run steps.
        LeaseRecord?.RemainingAtReceipt = 0;
        var payload = LeaseToken;
        // Without a stored token or a device, only the reason and remainder change; the cache is
        // still reset below.
        if (payload != null && Device != null)
        {
            var r = Installer.Install(payload, 0, Device.MidB64u);
            // Unlike InstallPayload, this path neither bumps Generation nor announces tier
            // changes.
            if (r is LeaseInstallResult.Ok or LeaseInstallResult.ValidPeriodOver)
            {
                ApplyPayload(Lease);
                PersistLease();
                Logger.LogInformation("cloud.lease.stopped {Reason}", reason);
            }
            else
            {
                Logger.LogWarning("cloud.lease.stop.install.failed {Reason} {Result}", reason, r);
            }
        }

        // Runs whether or not the zero-step reinstall succeeded.
        ResetCache();
    }

    private static CloudLoginResult LoginFailure(int status, string? error, string? message)
        => new() { Ok = false, Status = status, Error = error, Message = message };

    /// <summary>
    /// The legal URL is exposed only alongside a seen terms version, and the analytics choice comes
    /// from EffectiveAnalytics rather than the record.
    /// </summary>
    private CloudConsent ReadConsent(ConsentRecord record, bool fromCache)
        => new()
        {
            TermsVersion = record.TermsVersionSeen,
            LegalBaseUrl = record.TermsVersionSeen != null ? record.LegalBaseUrl : null,
            AgreedTermsVersion = record.AgreedTermsVersion,
            AnalyticsChoice = EffectiveAnalytics,
            FromCache = fromCache,
        };

    /// <summary>Sets the local analytics choice; opting out also clears the queued usage reports.</summary>
    public void SetAnalyticsOptIn(bool optIn)
    {
        // The choice version is stamped only when a terms version has been seen; the callback
        // always returns true.
        UpdateConsent(record =>
        {
            record.AnalyticsChoice = optIn;
            if (record.TermsVersionSeen != null)
            {
                record.AnalyticsChoiceVersion = record.TermsVersionSeen;
            }
            return true;
        });
        // The meter stops or resumes collecting right after the consent record is updated.
        UsageMeter.CollectReports = optIn;
        Logger.LogInformation("cloud.consent.analytics.optin", optIn ? "cloud.word.on" : "cloud.word.off");
        if (optIn)
        {
            return;
        }

        // Opting out clears the owed-but-unsent analytics queue on disk.
        UsageMeter.ClearCollected();
        // The in-memory reports are already cleared; the disk queue is cleared under the usage
        // lock, which waits up to UsageLockWait and cannot be cancelled.
        try
        {
            using var stateLock = TakeUsageLock(UsageLockWait, CancellationToken.None);
            var queue = ReadUsageQueue();
            var cleared = queue.Reports.Count;
            if (cleared == 0)
            {
                // An empty queue is not rewritten, but the dirty flag is still cleared.
                UsageQueueDirty = false;
                return;
            }

            queue.Reports.Clear();
            CloudFiles.WriteJson(UsageQueueFile, queue, Logger);
            UsageQueueDirty = false;
            Logger.LogInformation("cloud.consent.analytics.cleared", cleared);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are swallowed; in that case reports stay on disk while
            // the in-memory ones are gone.
            Logger.LogWarning("cloud.consent.analytics.clear.failed", e.Message);
        }
    }

    /// <summary>
    /// Device is dereferenced with the null-forgiving operator, so callers must have a device.
    /// </summary>
    private IReadOnlyDictionary<string, object> DeactivateRequest(string login, PlanIdentity identity)
        => CloudJson.Fields(
            ("midB64u", (object)Device!.MidB64u),
            ("login", login),
            ("kid", identity.Kid),
            ("nonce", identity.Nonce),
            ("signature", identity.Signature));

    /// <summary>
    /// Blocks on the async fetch; any exception becomes an Unavailable token naming the exception
    /// type and message instead of propagating.
    /// </summary>
    public CloudStickConvexToken ProvideStickConvexToken(GeneralApt apt)
    {
        try
        {
            return GetConvexTokenAsync(apt, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Logger.LogError(e, "cloud.token.provide.failed {N}", e.Message);
            return new CloudStickConvexToken
            {
                Unavailable = "cloud.token.unavailable: " + e.GetType().Name + ": " + e.Message,
            };
        }
    }

    /// <summary>
    /// Tokens produced without a cache or stored refusal are tagged Direct.
    /// </summary>
    private static StickTokenResult Immediate(CloudStickConvexToken token, string? detail = null)
        => new(token, StickTokenSource.Direct, detail);

    /// <summary>
    /// Answers from a held refusal, a stored refusal file or a cached token file, in that order.
    /// </summary>
    private bool TryCachedToken(string key, string aptKey, DeviceIdentity device, out StickTokenResult? result)
    {
        result = null;
        // A held denial answers only while unexpired; an expired one is removed using the pair
        // overload, which removes it only if the entry still equals this denial, so a newer denial
        // stored meanwhile survives.
        if (PrefetchNegative.TryGetValue(key, out var denial))
        {
            if (denial.ExpiresUtc > Now())
            {
                result = Immediate(Unavailable(aptKey, device, denial.Reason));
                return true;
            }

            PrefetchNegative.TryRemove(new KeyValuePair<string, PolicyDenial>(key, denial));
        }

        // Any text in the refusal file is treated as a standing refusal and prefixed with the
        // refusal key.
        var refusal = CloudFiles.ReadText(PrefetchCellPath(key));
        if (refusal != null)
        {
            result = new StickTokenResult(Unavailable(aptKey, device, "cloud.token.refused: " + refusal),
                StickTokenSource.StoredRefusal, null);
            return true;
        }

        var token = CloudFiles.ReadText(HeldCachePath(key));
        if (token == null)
        {
            return false;
        }

        // A cached token reports import results back; a negative status deletes the cached file.
        result = new StickTokenResult(new CloudStickConvexToken
        {
            Token = token,
            MidB64u = device.MidB64u,
            AptKey = aptKey,
            FromCache = true,
            ReportImportStatus = status => ReportTokenImportStatus(key, status, true),
        }, StickTokenSource.Cached, null);
        return true;
    }

    /// <summary>
    /// Transient refusals are returned without being held; others are held for 30 seconds.
    /// </summary>
    private StickTokenResult RefusalResult(string key, string aptKey, DeviceIdentity device, bool transient, string reason, string? detail)
        => Immediate(transient ? Unavailable(aptKey, device, reason) : HoldDenial(key, aptKey, device, reason), detail);

    /// <summary>Remembers a refusal for 30 seconds so repeated requests do not hit the server.</summary>
    private CloudStickConvexToken HoldDenial(string key, string aptKey, DeviceIdentity device, string reason)
    {
        // Example: a refusal at 12:00:00 is held until 12:00:30; it overwrites any earlier denial
        // for the key.
        PrefetchNegative[key] = new PolicyDenial(Now().AddSeconds(30d), reason);
        Logger.LogWarning("cloud.token.denied {Apt} {Seconds} {Reason}", aptKey, 30, reason);
        return Unavailable(aptKey, device, reason);
    }

    private static CloudStickConvexToken Unavailable(string aptKey, DeviceIdentity? device, string reason)
        => new() { AptKey = aptKey, MidB64u = device?.MidB64u, Unavailable = reason };

    private void ReportTokenImportStatus(string key, int status, bool fromCache)
    {
        // Non-negative statuses are successes and change nothing.
        if (status >= 0)
        {
            return;
        }

        // The held token file is deleted in both cases; a failed cached import is only logged,
        // while a failed fresh import is also held as a 30-second denial.
        CloudFiles.TryDelete(HeldCachePath(key), Logger);
        if (fromCache)
        {
            Logger.LogWarning("cloud.token.import.cached.failed {Key} {Status}", key, status);
            return;
        }

        var reason = $"cloud.token.import.failed ({status})";
        PrefetchNegative[key] = new PolicyDenial(Now().AddSeconds(30d), reason);
        Logger.LogWarning("cloud.token.import.denied {Reason} {Seconds}", reason, 30);
    }

    public Func<IReadOnlyList<GeneralApt>>? ShapesToPrefetch
    {
        get => Snapshot;
        set => Snapshot = value;
    }

    public void PrefetchNow()
    {
        WakePrefetch();
    }

    private void WakePrefetch()
    {
        // The counter records every request even when the signal was already completed, since
        // TrySetResult on a completed signal does nothing.
        Interlocked.Increment(ref PrefetchRequests);
        HoursSemaphoreChanged.TrySetResult();
    }

    private void StartBackgroundLoop()
    {
        if (!Options.RunBackgroundLoop || IsShutDown)
        {
            return;
        }

        // The source is kept so CancelAllBackground can stop this loop.
        var cts = new CancellationTokenSource();
        PrefetchStop = cts;
        PrefetchTask = Task.Run(() => RunPrefetchLoopAsync(cts.Token));
    }

    private bool HasValidLease => LeaseToken != null && State == CloudLeaseState.Valid;

    /// <summary>
    /// Continuations run asynchronously so code awaiting the signal does not run inline on the
    /// thread that sets it.
    /// </summary>
    private static TaskCompletionSource CreateWakeSignal()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void ResumeBackgroundWork()
    {
        if (!Options.RunBackgroundLoop || IsShutDown)
        {
            return;
        }

        // A holder schedules a refresh only with a Valid or Expired lease, using fromStart so the
        // lease's age shortens the first wait; a non-holder follows the holder instead.
        if (Holder)
        {
            if (State is CloudLeaseState.Valid or CloudLeaseState.Expired)
            {
                ScheduleRefresh(DelayAfter(LastSyncOk ? CloudSyncOutcome.Ok : CloudSyncOutcome.NetworkError, true));
            }
        }
        else
        {
            RunBackground(FollowHolderAsync);
        }
    }

    private void RequestBackgroundResync(TimeSpan delay)
    {
        if (!Options.RunBackgroundLoop || !Holder || IsShutDown)
        {
            return;
        }

        // A refresh still running is left alone rather than replaced.
        if (RefreshTask != null && !RefreshTask.IsCompleted)
        {
            return;
        }

        ScheduleRefresh(delay);
    }

    private void ScheduleRefresh(TimeSpan delay)
    {
        // The deadline uses the monotonic tick count, so wall-clock changes do not move it.
        var deadline = DeadlineAfter(delay);
        Volatile.Write(ref NextAt, deadline);
        RunBackground(ct => RunRenewLoopAsync(delay, deadline, ct));
    }

    private void RunBackground(Func<CancellationToken, Task> work)
    {
        var cts = new CancellationTokenSource();
        RefreshStop = cts;
        // The new source and task replace the held ones, and those are what
        // CancelBackgroundRefresh cancels.
        RefreshTask = Task.Run(() => work(cts.Token));
    }

    private void StopBackgroundRefresh()
    {
        CancelBackgroundRefresh(TimeSpan.FromSeconds(3));
    }

    /// <summary>Cancels the background refresh and waits for it, bounded by the timeout.</summary>
    private void CancelBackgroundRefresh(TimeSpan timeout)
    {
        // The fields are taken and nulled first; the cancel and bounded wait then run on the local
        // copies.
        var cts = RefreshStop;
        var task = RefreshTask;
        RefreshStop = null;
        RefreshTask = null;
        CancelAndWait(timeout, (cts, task));
    }

    /// <summary>Cancels both the background refresh and the loop, bounded by the timeout.</summary>
    private void CancelAllBackground(TimeSpan timeout)
    {
        var refreshCts = RefreshStop;
        var loopCts = PrefetchStop;
        var refreshTask = RefreshTask;
        var loopTask = PrefetchTask;
        RefreshStop = null;
        RefreshTask = null;
        PrefetchStop = null;
        PrefetchTask = null;
        CancelAndWait(timeout, (refreshCts, refreshTask), (loopCts, loopTask));
    }

    private static void CancelAndWait(TimeSpan timeout, params (CancellationTokenSource? Cts, Task? Task)[] background)
    {
        var pending = new List<Task>(background.Length);
        foreach (var (cts, task) in background)
        {
            // A task is waited on only if it has a source to cancel; entries without a source are
            // skipped.
            if (cts != null)
            {
                cts.Cancel();
                if (task != null)
                {
                    pending.Add(task);
                }
            }
        }

        if (pending.Count == 0)
        {
            return;
        }

        try
        {
            // WaitAll with a timeout returns after the timeout without throwing, and errors from
            // cancelled or faulted tasks are swallowed.
            Task.WaitAll(pending.ToArray(), timeout);
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// The wait before the next sync: about ten minutes (jittered) after success, else a
    /// doubling backoff from 30 seconds bounded by ten minutes and half the lease time left.
    /// </summary>
    public TimeSpan DelayAfter(CloudSyncOutcome outcome, bool fromStart = false)
    {
        if (outcome == CloudSyncOutcome.Ok)
        {
            OfflineRetries = 0;
            double spread;
            if (Jitter != null)
            {
                spread = Jitter();
            }
            else
            {
                lock (JitterRandom)
                {
                    spread = JitterRandom.NextDouble();
                }
            }

            // Example: spread 0.5 gives 600 × 1.0 = 600 s; the range is 540–660 s.
            var seconds = 600d * (0.9 + 0.2 * spread);
            if (fromStart && LeaseRecord != null)
            {
                var age = (Now() - LeaseRecord.ReceivedUtc).TotalSeconds;
                // Example: a lease received 200 s ago turns 600 s into 400 s; a negative age, or
                // an age of at least the delay, leaves the delay unchanged.
                if (age > 0d && age < seconds)
                {
                    seconds -= age;
                }
            }

            return TimeSpan.FromSeconds(seconds);
        }

        var secondsLeft = Installer.SecondsLeft;
        if (secondsLeft <= 0)
        {
            // With no lease time left, the retry is a flat 60 s and the backoff counter is left as
            // is.
            return TimeSpan.FromSeconds(60L);
        }

        // The backoff runs 30, 60, 120, 240, 480, 600 s. With 100 s left, the cap is 50, so a 60 s
        // backoff becomes 50 s; the cap never drops below 1 s.
        OfflineRetries = OfflineRetries <= 0 ? 30 : Math.Min(OfflineRetries * 2, 600);
        var cap = Math.Min(600, Math.Max(1, secondsLeft / 2));
        return TimeSpan.FromSeconds((long)Math.Min(OfflineRetries, cap));
    }

    /// <summary>
    /// Relies on the enum order: every outcome from NoLease through Expired counts as a server
    /// verdict.
    /// </summary>
    private static bool IsServerVerdict(CloudSyncOutcome outcome)
        => outcome is >= CloudSyncOutcome.NoLease and <= CloudSyncOutcome.Expired;

    public void SyncNow()
    {
        // Wakes the sync loop through LoopWake, which is separate from the prefetch wake signal.
        LoopWake.TrySetResult();
    }

    private static long NowTicks => Environment.TickCount64;

    /// <summary>
    /// Example: a delay of 1.5 s adds 1500 ms to the current tick count.
    /// </summary>
    private static long DeadlineAfter(TimeSpan delay) => NowTicks + (long)delay.TotalMilliseconds;

    private void TryRecordTermsState(string version)
    {
        try
        {
            // Failures are logged at debug level and never propagate.
            RecordTermsState(false, version, Now());
        }
        catch (Exception e)
        {
            Logger.LogDebug("cloud.consent.record.failed {N}", e.Message);
        }
    }
}
