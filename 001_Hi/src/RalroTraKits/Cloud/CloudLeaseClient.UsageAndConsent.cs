/*
 * Keeps the lease and usage state of CloudLeaseClient in step with disk and server. It loads a
 * cached or server-issued lease into LeaseRecord and Lease, records sync results, and keeps a
 * high-water time so a clock set back can be caught, persisting through TryWrite. A usage flush
 * takes pending counts from UsageMeter and adds them to the chain file under a machine-wide lock.
 * When analytics is on, it queues closed reports, capped at 200, and then tightens the step grants
 * held by Installer. Consent is cached and reread under SignalGate when its file stamp changes,
 * and the effective analytics choice decides whether UsageMeter collects reports.
 */
using System;
using System.Collections.Generic;
using Hi.Licenses;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

#region 加载进程侧的租约客户端

public sealed partial class CloudLeaseClient : IDisposable
{

#region 启动探针与放行

    /// <summary>
    /// 从磁盘重读租约状态, 并刷新同意与报告收集开关。
    /// </summary>
    private void ReloadLeaseState()
    {
        // A null read returns before anything changes, so the sync fields, step hint, consent
        // cache and collect switch all keep their previous values.
        LeaseStateRecord leaseStateRecord = CloudFiles.ReadJson<LeaseStateRecord>(LeaseStateFile, Logger);
        if (leaseStateRecord == null)
        {
            return;
        }
        LeaseRecord = leaseStateRecord;
        LastSyncUtc = leaseStateRecord.LastSyncUtc;
        LastSyncOk = leaseStateRecord.LastSyncOk;
        StateError = leaseStateRecord.LastError;
        StateErrorUtc = leaseStateRecord.LastErrorUtc;
        // Lease is not reread here, so the hint pairs the freshly read record with whatever
        // payload is already loaded.
        LeaseSource.CloudStepHint = BuildStepHint(leaseStateRecord, Lease);
        // Consent must be refreshed before ApplyCollectReports, because AnalyticsEnabled reads
        // both ConsentCache and LeaseRecord.AnalyticsOptIn.
        RefreshConsent();
        ApplyCollectReports();
    }

#endregion

#region 后台线程

    /// <summary>
    /// 载入缓存的租约: 读状态 → 算剩余秒数 → 装入。
    /// </summary>
    private void LoadCachedLease()
    {
        // Unlike ReloadLeaseState, a null read is stored here, so LeaseRecord may be null from
        // this point while the token is still parsed on its own.
        LeaseRecord = CloudFiles.ReadJson<LeaseStateRecord>(LeaseStateFile, Logger);
        Lease = LeasePayload.TryRead(LeaseToken);
        // An unparsable token clears the lease and skips every later step, including the consent
        // refresh and InstallPayload.
        if (Lease == null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ala.atx.Sb());
            ClearLease();
            return;
        }
        System.DateTime now = Now();
        // With a record, RemainingAtRestart works from receipt time, seconds left at receipt,
        // high-water time and now. Without one, expiry minus the current Unix time is clamped; for
        // example, an expiry 900 s after now gives 900.
        int remaining = ((LeaseRecord != null) ? LeaseTiming.RemainingAtRestart(LeaseRecord.ReceivedUtc, LeaseRecord.RemainingAtReceipt, LeaseRecord.HighWaterUtc, now) : LeaseTiming.ClampSeconds(Lease.Expires - LeaseTiming.ToUnix(now)));
        if (LeaseRecord != null)
        {
            LastSyncUtc = LeaseRecord.LastSyncUtc;
            LastSyncOk = LeaseRecord.LastSyncOk;
            StateError = LeaseRecord.LastError;
            StateErrorUtc = LeaseRecord.LastErrorUtc;
        }
        // A null record passes a null high-water time. The minute count only drives the error text
        // and warning here, since the remaining time above already took HighWaterUtc.
        ClockBackMinutes = LeaseTiming.ClockMovedBackMinutes(LeaseRecord?.HighWaterUtc, now);
        if (ClockBackMinutes > 0)
        {
            StateError = $"{ala.atx.SC()}{ClockBackMinutes}{ala.atx.Sc()}";
            StateErrorUtc = now;
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ala.atx.SD(), ClockBackMinutes, remaining);
        }
        LeaseSource.CloudStepHint = BuildStepHint(LeaseRecord, Lease);
        RefreshConsent();
        ApplyCollectReports();
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.Sd(), Lease.Tier, Lease.Issuer, remaining);
        // The payload is installed last, after the sync fields, hint, consent and collect switch
        // are in place.
        InstallPayload(LeaseToken, remaining);
    }

    /// <summary>
    /// Returns null and changes nothing when the token does not parse. Otherwise it replaces
    /// LeaseRecord with a new record built from the answer, installs the payload and persists both
    /// the state and the raw token.
    /// </summary>
    private System.Nullable<LeaseInstallResult> ApplyServerLease(string token, CloudAnswer answer, System.DateTime now)
    {
        LeasePayload leasePayload = LeasePayload.TryRead(token);
        if (leasePayload == null)
        {
            return default(System.Nullable<LeaseInstallResult>);
        }
        // Remaining seconds come from the payload's expiry and issue time together with the
        // answer's Date, not from Now().
        int remaining = LeaseTiming.RemainingFromServer(leasePayload.Expires, answer.Date, leasePayload.IssuedAt);
        // The high-water time never moves back: a stored 10:05 stays when now is 10:00, while a
        // stored 09:55 becomes 10:00.
        System.DateTime highWater = (LeaseRecord?.HighWaterUtc is System.DateTime previous && previous > now) ? previous : now;
        LeaseStateRecord leaseStateRecord = LeaseRecord;
        System.Nullable<bool> verified = answer.Bool(ala.atx.SE());
        // If the answer lacks the flag read here, keepPrevious copies verification, quotas, tier,
        // terms and analytics from the old record. If the flag is present they all come from the
        // answer, so a field it omits becomes null.
        bool keepPrevious = !verified.HasValue;
        // The step totals at receipt fall back to the current chain's totals and are the baselines
        // TightenGrants subtracts from. Both issue times are set to the payload's IssuedAt, which
        // the tightening methods compare with Lease.IssuedAt. LegalBaseUrl and Extra ignore
        // keepPrevious.
        LeaseRecord = new LeaseStateRecord
        {
            ReceivedUtc = now,
            RemainingAtReceipt = remaining,
            HighWaterUtc = highWater,
            ServedBy = leasePayload.Issuer,
            LastSyncUtc = now,
            LastSyncOk = true,
            StepsTotalAtReceipt = (answer.Long(ala.atx.Se()) ?? Chain?.StepsTotal),
            FeedbackStepsTotalAtReceipt = (answer.Long(ala.atx.SF()) ?? Chain?.FeedbackStepsTotal),
            FeedbackTokenIssuedAt = leasePayload?.IssuedAt,
            TokenIssuedAt = leasePayload.IssuedAt,
            Verified = (keepPrevious ? leaseStateRecord?.Verified : answer.Bool(ala.atx.SE())),
            StepQuota = (keepPrevious ? leaseStateRecord?.StepQuota : CloudStepQuota.TryRead(answer.Element(ala.atx.Sf()))),
            FeedbackQuota = (keepPrevious ? leaseStateRecord?.FeedbackQuota : CloudFeedbackQuota.TryRead(answer.Element(ala.atx.SG()))),
            Tier = (keepPrevious ? leaseStateRecord?.Tier : (answer.String(ala.atx.Sg()) ?? leasePayload.Tier)),
            TermsVersion = (keepPrevious ? leaseStateRecord?.TermsVersion : answer.String(ala.atx.RR())),
            TermsAcceptedVersion = (keepPrevious ? leaseStateRecord?.TermsAcceptedVersion : answer.String(ala.atx.SH())),
            AnalyticsOptIn = (keepPrevious ? leaseStateRecord?.AnalyticsOptIn : answer.Bool(ala.atx.RS())),
            LegalBaseUrl = (answer.String(ala.atx.Rr()) ?? leaseStateRecord?.LegalBaseUrl ?? ConsentCache?.LegalBaseUrl),
            Extra = leaseStateRecord?.Extra
        };
        // Token and payload are swapped in before the hint is rebuilt and the payload installed,
        // so both see the new lease.
        LeaseToken = token;
        Lease = leasePayload;
        LeaseSource.CloudStepHint = BuildStepHint(LeaseRecord, leasePayload);
        ApplyCollectReports();
        LeaseInstallResult result = InstallPayload(token, remaining);
        // Persistence comes after installation, and TryWrite handles write failures, so the
        // install result is returned even when nothing reaches disk.
        TryWrite(WriteLeaseState, ala.atx.rG());
        TryWrite(() => CloudFiles.WriteText(LeaseFile, token, Logger), ala.atx.rf());
        return result;
    }

#endregion

#region 上一次租约事

    /// <summary>
    /// 登记一次同步的成败, 并推进高水位。
    /// </summary>
    private void RecordSync(bool ok, string error, System.DateTime now)
    {
        // The in-memory status updates even without a record; a success clears the stored error
        // and its time.
        LastSyncUtc = now;
        LastSyncOk = ok;
        StateError = (ok ? null : error);
        StateErrorUtc = (ok ? ((System.DateTime?)null) : new System.DateTime?(now));
        if (LeaseRecord == null)
        {
            return;
        }
        // The high-water time only ever advances.
        if (now > LeaseRecord.HighWaterUtc)
        {
            LeaseRecord.HighWaterUtc = now;
        }
        LeaseRecord.LastSyncUtc = now;
        LeaseRecord.LastSyncOk = ok;
        LeaseRecord.LastError = ok ? null : error;
        LeaseRecord.LastErrorUtc = ((!ok) ? new System.DateTime?(now) : null);
        // State is written on every call that has a record, successful or not.
        TryWrite(WriteLeaseState, ala.atx.rG());
    }

#endregion

#region 高水位

    /// <summary>
    /// 把高水位推到当前时间。
    /// </summary>
    private void AdvanceHighWater()
    {
        // Without a loaded record there is nothing to advance or persist. The state is written
        // even when the high-water time did not change.
        if (LeaseRecord == null)
        {
            return;
        }
        System.DateTime now = Now();
        if (now > LeaseRecord.HighWaterUtc)
        {
            LeaseRecord.HighWaterUtc = now;
        }
        TryWrite(WriteLeaseState, ala.atx.Sh());
    }

#endregion

#region 使用单机串行

    /// <summary>
    /// 取用量文件的整机锁(<see cref="UsageLock.Take"/>)。
    /// </summary>
    /// <param name="timeout">最多等多久。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    private System.IO.FileStream TakeUsageLock(System.TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
    {
        // The returned stream holds the lock until disposed, so callers wrap it in using, as
        // CommitPending and RecordUsageSent do.
        return UsageLock.Take(Path.Combine(DataDirectory, UsageLockFileName), timeout, cancellationToken);
    }

#endregion

#region 两条基线的隔离

    /// <summary>
    /// <paramref name="baseline"/> 是否就是 <paramref name="chain"/> 的基线或其链条延展。
    /// </summary>
    private static bool IsSameChain(ChainRecord baseline, ChainRecord chain)
    {
        // Either argument being null gives false. Otherwise logins must match ordinally, and chain
        // must carry baseline's nonce either as its own or as its next nonce. For example,
        // baseline nonce n1 and chain next nonce n1 match.
        return baseline != null && chain != null && string.Equals(baseline.Login, chain.Login, System.StringComparison.Ordinal) && (chain.NonceB64u == baseline.NonceB64u || (chain.NextNonceB64u != null && chain.NextNonceB64u == baseline.NonceB64u));
    }

#endregion

#region 排队的审计记录

    /// <summary>
    /// A missing file yields an empty queue. Drafts that are null or lack a ReportId are dropped so
    /// later matching by id always has a key.
    /// </summary>
    private UsageQueueRecord ReadUsageQueue()
    {
        UsageQueueRecord queue = CloudFiles.ReadJson<UsageQueueRecord>(UsageQueueFile, Logger) ?? new UsageQueueRecord();
        if (queue.Reports == null)
        {
            queue.Reports = new List<UsageReportDraft>();
        }
        queue.Reports.RemoveAll(draft => draft == null || string.IsNullOrWhiteSpace(draft.ReportId));
        return queue;
    }

    /// <summary>
    /// Writers call this under the usage lock, so a pending drop is applied before they append or
    /// save. BuildUsagePayload reads the queue directly instead and sends nothing while it is
    /// dirty.
    /// </summary>
    private UsageQueueRecord LoadUsageQueue()
    {
        UsageQueueRecord queue = ReadUsageQueue();
        // When UsageQueueDirty is set, queued reports are discarded on load, since the last request asked to
        // drop them but that write failed.
        if (UsageQueueDirty && queue.Reports.Count > 0)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.SI(), queue.Reports.Count);
            queue.Reports = new List<UsageReportDraft>();
        }
        return queue;
    }

    /// <summary>
    /// Returns the number of drafts appended, even when the cap trims some. The oldest entries at
    /// the front go first: 190 queued plus 15 new gives 205, so the first 5 are removed.
    /// </summary>
    private int AppendReports(UsageQueueRecord queue, List<UsageReportDraft> reports)
    {
        if (reports == null || reports.Count == 0)
        {
            return 0;
        }
        queue.Reports.AddRange(reports);
        int excess = queue.Reports.Count - 200;
        if (excess > 0)
        {
            queue.Reports.RemoveRange(0, excess);
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ala.atx.Si(), 200, excess);
        }
        return reports.Count;
    }

#endregion

#region 把用量在本地算账一遍, 并取得一份报告

    /// <summary>
    /// 把用量在本地算账一遍(合帐、链帐、排队审计记录), 汇总成一份报告。
    /// </summary>
    private CloudUsageFlushReport FlushUsageCore(bool force, bool requestEarlySync, System.TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
    {
        // The order matters: retry the chain write, refresh consent and possibly lease state, set
        // the collect switch, take pending usage, commit or catch up, tighten grants, then
        // optionally ask for an early sync.
        CloudUsageFlushReport cloudUsageFlushReport = new CloudUsageFlushReport();
        if (ChainWritePending && Chain != null)
        {
            // The pending flag stays set whenever TryWrite reports failure, so the next flush
            // tries again.
            ChainWritePending = !TryWrite(() => WriteChain(false, timeout, cancellationToken), ala.atx.Rv());
        }
        ConsentRecord consentRecord = ConsentCache;
        RefreshConsent();
        // RefreshConsent assigns a new ConsentCache object only when it actually rereads the file.
        // A changed reference therefore means a fresh consent read, which for a non-holder in
        // session also triggers a lease state reread.
        if (!Holder && InSessionFlag && !ReferenceEquals(consentRecord, ConsentCache))
        {
            ReloadLeaseState();
        }
        // This runs before TakePending, so collection follows the consent just read.
        ApplyCollectReports();
        UsagePending usagePending = UsageMeter.TakePending(force);
        // Only nonzero step or feedback counts or closed reports need the lock; otherwise the
        // larger on-disk totals are just pulled in.
        if (usagePending != null && (usagePending.Steps > 0 || usagePending.FeedbackSteps > 0 || usagePending.Closed?.Count > 0))
        {
            CommitPending(usagePending, cloudUsageFlushReport, timeout, cancellationToken);
        }
        else
        {
            CatchUpChainTotals();
        }
        // Grants are tightened after the chain totals are updated, since both tightening formulas
        // read Chain.
        TightenGrants();
        if (requestEarlySync)
        {
            // The report records whether an early sync was actually started.
            cloudUsageFlushReport.EarlySyncRequested = RequestEarlySync();
        }
        return cloudUsageFlushReport;
    }

    /// <summary>
    /// Adds pending counts to the chain file, or to the in-memory chain for a holder without one,
    /// and queues closed reports. When the lock or the disk fails, it hands the work back to
    /// UsageMeter.
    /// </summary>
    private void CommitPending(UsagePending pending, CloudUsageFlushReport report, System.TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
    {
        long steps = pending.Steps;
        long feedbackSteps = pending.FeedbackSteps;
        List<UsageReportDraft> closed = pending.Closed ?? new List<UsageReportDraft>();
        System.IO.FileStream fileStream;
        try
        {
            // Cancellation hands the counts back and rethrows. IO or access errors hand them back,
            // mark the report deferred and still catch up the totals.
            fileStream = TakeUsageLock(timeout, cancellationToken);
        }
        catch (System.OperationCanceledException)
        {
            UsageMeter.ReopenOnFailure(new UsagePending
            {
                Steps = steps,
                FeedbackSteps = feedbackSteps,
                Closed = closed
            });
            throw;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
        {
            UsageMeter.ReopenOnFailure(new UsagePending
            {
                Steps = steps,
                FeedbackSteps = feedbackSteps,
                Closed = closed
            });
            report.Deferred = true;
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.SJ(), ex.Message, steps, closed.Count);
            CatchUpChainTotals();
            return;
        }
        bool committed = false;
        UsagePending retry = null;
        using (fileStream)
        {
            try
            {
                // The stamp is taken before the read so it can be compared with ChainStamp after
                // the write.
                System.Nullable<System.DateTime> stampBefore = CloudFiles.Stamp(ChainFile);
                ChainRecord onDisk = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
                ChainRecord baseline = Chain;
                // With no chain file and no holder-owned baseline there is nowhere to add the
                // counts. Stuck makes the warning appear only on the first such flush in a row.
                if (onDisk == null && (!Holder || baseline == null))
                {
                    if (!Stuck)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ala.atx.Sj(), steps, closed.Count);
                    }
                    Stuck = true;
                    return;
                }
                Stuck = false;
                // A holder without a chain file adds the counts only to its in-memory chain.
                if (onDisk == null)
                {
                    baseline.StepsTotal += steps;
                    baseline.FeedbackStepsTotal += feedbackSteps;
                }
                else
                {
                    // The file is rewritten only for nonzero counts, so report-only flushes leave
                    // it and its stamp alone.
                    if (steps > 0 || feedbackSteps > 0)
                    {
                        onDisk.StepsTotal += steps;
                        onDisk.FeedbackStepsTotal += feedbackSteps;
                        CloudFiles.WriteJson(ChainFile, onDisk, Logger);
                        // The stamp is refreshed only if it matched ChainStamp before the write. A change
                        // made by someone else since then stays visible as a stamp mismatch.
                        if (stampBefore == ChainStamp)
                        {
                            ChainStamp = CloudFiles.Stamp(ChainFile);
                        }
                    }
                    // The baseline is only raised, and only for the same chain: baseline 100 with
                    // 130 on disk becomes 130, while a different login leaves it at 100.
                    if (IsSameChain(baseline, onDisk) && onDisk.StepsTotal > baseline.StepsTotal)
                    {
                        baseline.StepsTotal = onDisk.StepsTotal;
                    }
                    if (IsSameChain(baseline, onDisk) && onDisk.FeedbackStepsTotal > baseline.FeedbackStepsTotal)
                    {
                        baseline.FeedbackStepsTotal = onDisk.FeedbackStepsTotal;
                    }
                }
                // Once set, a failure further on retries only the reports, with zero counts, so
                // steps already added to the file are not added twice.
                committed = true;
                report.StepsFlushed = steps;
                if (closed.Count > 0)
                {
                    // Consent is reread just before queueing, so reports collected before an
                    // opt-out are discarded.
                    RefreshConsent();
                    if (!AnalyticsEnabled)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.SK(), closed.Count);
                        closed = new List<UsageReportDraft>();
                    }
                }
                if (closed.Count > 0)
                {
                    UsageQueueRecord usageQueueRecord = LoadUsageQueue();
                    int queued = AppendReports(usageQueueRecord, closed);
                    CloudFiles.WriteJson(UsageQueueFile, usageQueueRecord, Logger);
                    report.ReportsQueued = queued;
                    // A successful write of a loaded queue means any pending drop has been
                    // applied.
                    UsageQueueDirty = false;
                }
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                retry = new UsagePending
                {
                    Steps = (committed ? 0 : steps),
                    FeedbackSteps = (committed ? 0 : feedbackSteps),
                    Closed = closed
                };
                report.Deferred = true;
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ala.atx.Sk(), ex.Message);
            }
        }
        // The handback happens after the using block, so the lock is released first.
        if (retry != null)
        {
            UsageMeter.ReopenOnFailure(retry);
        }
    }

#endregion

#region 基线简语

    /// <summary>
    /// 同一链条上, 从链文件取回较大的合计。
    /// </summary>
    private void CatchUpChainTotals()
    {
        // Only a holder with an in-memory chain catches up. Read failures are logged and ignored,
        // and a null file read fails IsSameChain.
        ChainRecord baseline = Chain;
        if (Holder && baseline != null)
        {
            ChainRecord onDisk;
            try
            {
                onDisk = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Logger, ala.atx.SL(), ex.Message);
                return;
            }
            if (IsSameChain(baseline, onDisk) && onDisk.StepsTotal > baseline.StepsTotal)
            {
                baseline.StepsTotal = onDisk.StepsTotal;
            }
            if (IsSameChain(baseline, onDisk) && onDisk.FeedbackStepsTotal > baseline.FeedbackStepsTotal)
            {
                baseline.FeedbackStepsTotal = onDisk.FeedbackStepsTotal;
            }
        }
    }

#endregion

#region 支配续期

    /// <summary>
    /// Applies only when the lease has a feedback grant, a receipt total exists and the stored
    /// feedback issue time equals the current lease's. Example: grant 500, receipt total 1000,
    /// chain 1120, pending 30 gives 500 − 120 − 30 = 350, floored at 0.
    /// </summary>
    private void TightenFeedbackGrant()
    {
        if (Lease?.FeedbackGrant is long grant && LeaseRecord?.FeedbackStepsTotalAtReceipt is long totalAtReceipt)
        {
            ChainRecord chain = Chain;
            if (chain != null)
            {
                System.Nullable<long> feedbackTokenIssuedAt = LeaseRecord.FeedbackTokenIssuedAt;
                long issuedAt = Lease.IssuedAt;
                if (feedbackTokenIssuedAt.GetValueOrDefault() == issuedAt && feedbackTokenIssuedAt.HasValue)
                {
                    Installer.TightenFeedbackSteps(System.Math.Max(0L, grant - System.Math.Max(0L, chain.FeedbackStepsTotal - totalAtReceipt) - UsageMeter.PendingFeedbackSteps));
                }
            }
        }
    }

    /// <summary>
    /// A null stored issue time does not block here, only a mismatching one. Usage is not floored
    /// at 0 and pending steps are not subtracted. Example: grant 1000, receipt total 4000, chain
    /// 4250 gives 750.
    /// </summary>
    private void TightenGrants()
    {
        TightenFeedbackGrant();
        ChainRecord chain = Chain;
        if (Lease?.StepGrant is long grant && LeaseRecord?.StepsTotalAtReceipt is long totalAtReceipt && chain != null)
        {
            long? tokenIssuedAt = LeaseRecord.TokenIssuedAt;
            if (tokenIssuedAt.HasValue)
            {
                long valueOrDefault = tokenIssuedAt.GetValueOrDefault();
                if (valueOrDefault != Lease.IssuedAt)
                {
                    return;
                }
            }
            Installer.TightenLeaseSteps(System.Math.Max(0L, grant - (chain.StepsTotal - totalAtReceipt)));
        }
    }

    /// <summary>
    /// Requires a holder with a positive step grant, a successful last sync and a leftover from 0
    /// up to below a fifth of the grant. With grant 1000 the limit is 200, so 199 triggers. Calls
    /// are spaced at least 60 s apart, but a negative gap after a clock change does not block.
    /// </summary>
    private bool RequestEarlySync()
    {
        long leftover;
        System.DateTime now;
        if (!Holder || Lease?.StepGrant is not long grant || grant <= 0)
        {
            return false;
        }
        if (!LastSyncOk || (leftover = Installer.LeaseStepsLeft) < 0 || leftover >= grant / 5)
        {
            return false;
        }
        now = Now();
        System.Nullable<System.DateTime> lastRequest = LastPull;
        if (lastRequest.HasValue)
        {
            System.TimeSpan timeSpan = now - lastRequest.GetValueOrDefault();
            if (timeSpan.TotalSeconds >= 0.0 && timeSpan.TotalSeconds < 60.0)
            {
                return false;
            }
        }
        // LastPull is set before SyncNow, so a sync that throws still counts for the spacing.
        LastPull = now;
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.Sl(), leftover, grant);
        SyncNow();
        return true;
    }

    /// <summary>
    /// Reports go along only when asked and the queue is not dirty, at most MaxReportsPerRequest
    /// taken from the front, which holds the oldest. With none, the list stays null.
    /// </summary>
    private arw BuildUsagePayload(long stepsTotal, long feedbackStepsTotal, bool includeReports)
    {
        List<UsageReportDraft> reports = null;
        if (includeReports && !UsageQueueDirty)
        {
            List<UsageReportDraft> queued = ReadUsageQueue().Reports;
            if (queued.Count > 0)
            {
                reports = queued.GetRange(0, System.Math.Min(queued.Count, MaxReportsPerRequest));
            }
        }
        return new arw(stepsTotal, feedbackStepsTotal, reports);
    }

    /// <summary>
    /// Sources are tried in order: the chain file, then the retired fields, then the queue's
    /// last-chain fields. Only the first source returns a ChainRecord, and when none has a step
    /// total the result is zeros with a null login.
    /// </summary>
    private System.ValueTuple<long, long, string, ChainRecord> ReadChainBaseline()
    {
        ChainRecord chain = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
        if (chain != null)
        {
            return new System.ValueTuple<long, long, string, ChainRecord>(chain.StepsTotal, chain.FeedbackStepsTotal, chain.Login, chain);
        }
        string login = RetiredLogin;
        long? stepsTotal = RetiredStepsTotal;
        long feedbackStepsTotal = RetiredFeedbackStepsTotal;
        if (!stepsTotal.HasValue)
        {
            UsageQueueRecord usageQueueRecord = ReadUsageQueue();
            login = usageQueueRecord.LastChainLogin;
            stepsTotal = usageQueueRecord.LastChainStepsTotal;
            // The queued feedback total is used only when its nonce equals the queued chain nonce;
            // otherwise feedback starts from 0.
            feedbackStepsTotal = ((usageQueueRecord.LastChainFeedbackNonceB64u != null && usageQueueRecord.LastChainFeedbackNonceB64u == usageQueueRecord.LastChainNonceB64u) ? (usageQueueRecord.LastChainFeedbackStepsTotal ?? 0L) : 0L);
        }
        if (!stepsTotal.HasValue)
        {
            return new System.ValueTuple<long, long, string, ChainRecord>(0L, 0L, null, null);
        }
        long steps = stepsTotal.Value;
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.SM(), login, steps);
        return new System.ValueTuple<long, long, string, ChainRecord>(steps, feedbackStepsTotal, login, null);
    }

    /// <summary>
    /// The answer must carry a step total. A non-ok answer qualifies on that alone, while an ok one
    /// must also carry the flag ApplyServerLease reads as Verified.
    /// </summary>
    private static bool IsUsageAnswer(CloudAnswer answer)
    {
        if (answer.IsAnswer && answer.Long(ala.atx.Se()).HasValue)
        {
            if (!answer.Ok)
            {
                return true;
            }
            return answer.Bool(ala.atx.SE()).HasValue;
        }
        return false;
    }

    /// <summary>
    /// True only when the answer has a step total equal to payload.A(), the value RecordUsageSent
    /// stores as StepsTotal.
    /// </summary>
    private static bool AnswerMatches(CloudAnswer answer, arw payload)
    {
        if (answer.IsAnswer)
        {
            long? stepsTotal = answer.Long(ala.atx.Se());
            bool result;
            if (stepsTotal.HasValue)
            {
                result = stepsTotal.Value == payload.A();
            }
            else
            {
                result = false;
            }
            return result;
        }
        return false;
    }

    /// <summary>
    /// Stores the send result in UsageSent, then under the usage lock removes delivered reports,
    /// optionally drops or resets queue fields, and saves the queue.
    /// </summary>
    private void RecordUsageSent(string path, arw payload, CloudAnswer answer, bool delivered, System.DateTime now, bool resetChain = false, bool dropQueue = false)
    {
        CloudUsageSent cloudUsageSent = new CloudUsageSent
        {
            StepsTotal = payload.A(),
            FeedbackStepsTotal = payload.a(),
            SentUtc = now,
            Path = path,
            Reports = payload.B()
        };
        cloudUsageSent.Status = (answer.IsAnswer ? answer.Status : 0);
        CloudUsageSent sent;
        // Counts are clamped into int range, so a missing or negative value gives 0 and 5000000000
        // gives 2147483647.
        cloudUsageSent.ReportsStored = ((int)System.Math.Clamp(answer.Long(ala.atx.Sm()) ?? 0, 0L, 2147483647L));
        cloudUsageSent.ReportsRejected = ((int)System.Math.Clamp(answer.Long(ala.atx.SN()) ?? 0, 0L, 2147483647L));
        sent = (UsageSent = cloudUsageSent);
        if (sent.ReportsStored > 0 || sent.ReportsRejected > 0)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.Sn(), path, sent.ReportsStored, sent.ReportsRejected, answer.Server?.Key);
        }
        // Retired fields are cleared in memory before the lock, so they stay cleared even if the
        // queue write fails.
        if (resetChain)
        {
            RetiredStepsTotal = null;
            RetiredFeedbackStepsTotal = 0L;
            RetiredLogin = null;
        }
        try
        {
            // The wait is bounded by UsageLockWait and cannot be cancelled.
            using (TakeUsageLock(UsageLockWait, System.Threading.CancellationToken.None))
            {
                UsageQueueRecord usageQueueRecord = LoadUsageQueue();
                // Only ids that were sent are removed, so reports queued after the payload was
                // built remain.
                if (delivered)
                {
                    List<UsageReportDraft> list = payload.B();
                    if (list != null && list.Count > 0)
                    {
                        HashSet<string> sentIds = new HashSet<string>(StringComparer.Ordinal);
                        foreach (UsageReportDraft usageReportDraft in list)
                        {
                            if (usageReportDraft.ReportId != null)
                            {
                                sentIds.Add(usageReportDraft.ReportId);
                            }
                        }
                        usageQueueRecord.Reports.RemoveAll((UsageReportDraft draft) => draft != null && sentIds.Contains(draft.ReportId));
                    }
                }
                if (dropQueue && usageQueueRecord.Reports.Count > 0)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(Logger, ala.atx.SO(), path, usageQueueRecord.Reports.Count);
                    usageQueueRecord.Reports = new List<UsageReportDraft>();
                }
                // Clearing these stops ReadChainBaseline from falling back to the last chain
                // stored in the queue.
                if (resetChain)
                {
                    usageQueueRecord.LastChainStepsTotal = null;
                    usageQueueRecord.LastChainLogin = null;
                    usageQueueRecord.LastChainNonceB64u = null;
                    usageQueueRecord.LastChainFeedbackStepsTotal = null;
                    usageQueueRecord.LastChainFeedbackNonceB64u = null;
                }
                usageQueueRecord.LastSent = sent;
                CloudFiles.WriteJson(UsageQueueFile, usageQueueRecord, Logger);
                UsageQueueDirty = false;
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ala.atx.So(), path, ex.Message);
            // The drop could not be written, so UsageQueueDirty makes the next load discard the queue instead.
            if (dropQueue)
            {
                UsageQueueDirty = true;
            }
        }
    }

#endregion

#region 同意/ 变更管理器

    /// <summary>
    /// Rereads unconditionally under SignalGate, recording the time and stamp first. Unlike
    /// RefreshConsent it has no catch, so read errors reach the caller.
    /// </summary>
    private ConsentRecord ReloadConsent()
    {
        ConsentRecord result;
        lock (SignalGate)
        {
            ConsentReadUtc = System.DateTime.UtcNow;
            ConsentStamp = CloudFiles.Stamp(ConsentFile);
            result = (ConsentCache = ReadConsent());
        }
        return result;
    }

    private ConsentRecord RefreshConsent()
    {
        lock (SignalGate)
        {
            System.DateTime utcNow = System.DateTime.UtcNow;
            System.Nullable<System.DateTime> stamp = CloudFiles.Stamp(ConsentFile);
            ConsentRecord current = ConsentCache;
            // Rereads when nothing is cached, the stamp changed, or the last read came no more
            // than 3 s after the stamp. For example, stamp 12:00:00 and read 12:00:02 keeps
            // rereading until a read lands past 12:00:03; a stamp later than the read time also
            // rereads.
            if (current == null || stamp != ConsentStamp || (stamp.HasValue && (ConsentReadUtc - stamp.GetValueOrDefault()).TotalSeconds <= 3.0))
            {
                ConsentRecord result;
                try
                {
                    ConsentRecord loaded = ReadConsent();
                    ConsentStamp = stamp;
                    ConsentReadUtc = utcNow;
                    result = (ConsentCache = loaded);
                }
                catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(Logger, ala.atx.SP(), ex.Message);
                    // On failure the stamp is left alone, so the next call retries. With no cache,
                    // an empty record is returned but ConsentCache stays null.
                    result = (current ?? new ConsentRecord());
                }
                return result;
            }
            return current;
        }
    }

    /// <summary>
    /// A missing file never yields null, only an empty record.
    /// </summary>
    private ConsentRecord ReadConsent()
    {
        return CloudFiles.ReadJson<ConsentRecord>(ConsentFile, Logger) ?? new ConsentRecord();
    }

    /// <summary>
    /// Read, change and write all happen under SignalGate. The stamp is taken before a possible
    /// write, so that write changes the stamp and the next RefreshConsent rereads. The cache takes
    /// the changed record even if the write failed.
    /// </summary>
    private ConsentRecord UpdateConsent(System.Func<ConsentRecord, bool> change)
    {
        lock (SignalGate)
        {
            ConsentReadUtc = System.DateTime.UtcNow;
            ConsentStamp = CloudFiles.Stamp(ConsentFile);
            ConsentRecord record = ReadConsent();
            if (change(record))
            {
                TryWrite(() => CloudFiles.WriteJson(ConsentFile, record, Logger), ala.atx.rh());
            }
            ConsentCache = record;
            return record;
        }
    }

#endregion

#region 次数设置

    /// <summary>
    /// 有效的分析许可值: 本账号待定的选择, 否则租约状态里的选择, 否则同意记录里的选择。
    /// </summary>
    private System.Nullable<bool> EffectiveAnalytics
    {
        // The pending choice for this login wins, then the lease state's opt-in, then the stored
        // consent choice; null means no choice anywhere.
        get
        {
            ConsentRecord consent = ConsentCache;
            bool? pending = PendingAnalyticsFor(consent, Chain);
            if (!pending.HasValue)
            {
                bool? optIn = LeaseRecord?.AnalyticsOptIn;
                if (!optIn.HasValue)
                {
                    return consent?.AnalyticsChoice;
                }
                return optIn;
            }
            return pending;
        }
    }

    private bool AnalyticsEnabled => EffectiveAnalytics ?? false;

    /// <summary>
    /// A pending choice counts only when its login equals the chain's login ordinally; a null chain
    /// gives null.
    /// </summary>
    private static System.Nullable<bool> PendingAnalyticsFor(ConsentRecord consent, ChainRecord chain)
    {
        bool? pending = consent?.AnalyticsPending;
        if (pending.HasValue && chain != null && string.Equals(consent.AnalyticsPendingLogin, chain.Login, System.StringComparison.Ordinal))
        {
            return pending.GetValueOrDefault();
        }
        return null;
    }

    /// <summary>
    /// Any pending choice, even one for another login, keeps this false.
    /// </summary>
    private bool AnalyticsConfirmed
    {
        get
        {
            ConsentRecord consent = ConsentCache;
            return (consent == null || !consent.AnalyticsPending.HasValue) && AnalyticsEnabled;
        }
    }

    /// <summary>
    /// 按有效的分析许可设置 <see cref="UsageMeter.CollectReports"/>; 关掉时清空已收集的报告。
    /// </summary>
    private void ApplyCollectReports()
    {
        // Turning collection off discards what was gathered; turning it on clears nothing.
        bool enabled = AnalyticsEnabled;
        bool collectReports = UsageMeter.CollectReports;
        UsageMeter.CollectReports = enabled;
        if (collectReports && !enabled)
        {
            UsageMeter.ClearCollected();
        }
    }

    /// <summary>
    /// The write always happens, because the change callback returns true.
    /// </summary>
    private ConsentRecord ChangeConsent(string first, string second, System.DateTime now)
    {
        return UpdateConsent(record =>
        {
            record.TermsVersionSeen = first;
            record.LegalBaseUrl = second;
            record.SeenUtc = now;
            return true;
        });
    }

#endregion

#region CloudStepHint 字词

    /// <summary>
    /// Returns null when there is neither a verified flag nor a quota. Tier prefers the payload;
    /// state is non-null there because one of its fields was. Missing quota numbers become 0.
    /// </summary>
    private static CloudStepHint? BuildStepHint(LeaseStateRecord? state, LeasePayload? payload)
    {
        var verified = state?.Verified;
        var quota = state?.StepQuota;
        return (verified == null && quota == null) ? null
            : new CloudStepHint(verified,
                payload?.Tier ?? state!.Tier,
                quota?.Kind,
                quota?.Cap ?? 0L,
                quota?.Balance ?? 0L,
                quota?.Reserved ?? 0L,
                quota?.SessionCap ?? 0u,
                quota?.RefillNextSteps ?? 0L,
                quota?.RefillNextUtc,
                quota?.VerifiedSessionCap ?? 0u,
                quota?.VerifiedWeekCap ?? 0L);
    }

#endregion

}

#endregion
