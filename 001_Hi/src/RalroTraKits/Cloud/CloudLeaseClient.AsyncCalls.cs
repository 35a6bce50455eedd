/*
 * Runs the client's asynchronous lease operations: releasing the lease, reloading the persisted
 * chain record and lease token, fetching a stick token, flushing usage, reloading after file
 * changes and reading consent. They share the in-memory Chain, LeaseToken, State and file stamps,
 * and the Holder flag selects which branch each method takes. ReleaseAsync and FlushUsageAsync
 * both hold SyncSemaphore, so they never run their bodies at the same time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable
{
    /// <summary>
    /// Stops background refresh before taking SyncSemaphore, then flushes usage, reports final
    /// totals and clears local chain and lease state. Returns false only when a server report was
    /// attempted and failed; local cleanup runs either way.
    /// </summary>
    public async Task<bool> ReleaseAsync(CancellationToken cancellationToken)
    {
        StopBackgroundRefresh();
        await SyncSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            FlushUsageCore(false, false, UsageLockWait, cancellationToken);
            // When not Holder, Chain is reread from ChainFile, so the totals reported come from
            // the file rather than the in-memory copy.
            if (!Holder)
            {
                Chain = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
            }
            bool ok = true;
            if (Chain != null && Device != null)
            {
                arw request = BuildUsagePayload(Chain.StepsTotal, Chain.FeedbackStepsTotal, AnalyticsConfirmed);
                (CloudAnswer answer, bool nonceUsed) = await _PostLoginRetryOnceAsync(ala.atx.xn(), request, cancellationToken).ConfigureAwait(false);
                // Both 200 and 401 count as ok. Any other status, or no answer at all, yields
                // false.
                ok = answer.IsAnswer && (answer.Status == 200 || answer.Status == 401);
                bool accepted = AnswerMatches(answer, request);
                RecordUsageSent(ala.atx.xn(), request, answer, accepted, Now(), false, false);
                if (accepted)
                {
                    // Totals only move forward. With Chain.StepsTotal 100, a server value of 120
                    // sets 120, while 80 leaves 100.
                    long? steps = answer.Long(ala.atx.Se());
                    if (steps.HasValue && steps.Value > Chain.StepsTotal)
                    {
                        Chain.StepsTotal = steps.Value;
                    }
                    long? feedbackSteps = answer.Long(ala.atx.SF());
                    if (feedbackSteps.HasValue && feedbackSteps.Value > Chain.FeedbackStepsTotal)
                    {
                        Chain.FeedbackStepsTotal = feedbackSteps.Value;
                    }
                }
                // Rotates the nonce only after a 200 that used it: the next nonce becomes current,
                // and the next nonce and request id are cleared.
                if (nonceUsed && answer.IsAnswer && answer.Status == 200)
                {
                    Chain.NonceB64u = Chain.NextNonceB64u;
                    Chain.NextNonceB64u = null;
                    Chain.ReqIdB64u = null;
                }
                if (ok)
                {
                    Logger.LogInformation(ala.atx.xO(), answer.Server.Key, answer.Status);
                }
                else
                {
                    Logger.LogWarning(ala.atx.xo(), answer.IsAnswer ? string.Concat(answer.Error, ala.atx.Ff(), answer.Message) : answer.Failure);
                }
            }
            // A chain is retired when one exists and cleared otherwise. The lease is then cleared,
            // State reset and file stamps renewed, all while the semaphore is still held.
            if (Chain != null)
            {
                RetireChain(Chain);
            }
            else
            {
                ClearChain();
            }
            ClearLease();
            State = CloudLeaseState.None;
            RestampFiles();
            return ok;
        }
        finally
        {
            // Runs even when the request throws or is cancelled. A cancelled WaitAsync throws
            // before the try, so nothing is released for it.
            SyncSemaphore.Release();
        }
    }

    public async Task<CloudSyncOutcome?> LoadPersistedAsync(CancellationToken cancellationToken)
    {
        ChainRecord record = CloudFiles.ReadJson<ChainRecord>(ChainFile, Logger);
        string token = CloudFiles.ReadText(LeaseFile);
        // Nothing stored at all: drops the chain without touching files.
        if (record == null && token == null)
        {
            return DropChain(false);
        }
        // A missing record or one without Remember keeps the lease only when handed over with a
        // record, or when SessionStillInUse returns true.
        if (record == null || !record.Remember)
        {
            string reason = record == null ? ala.atx.xp() : ala.atx.xP();
            // A Holder with no record clears both files before dropping.
            if (Holder && record == null)
            {
                Logger.LogInformation(ala.atx.xQ());
                ClearChain();
                ClearLease();
                return DropChain(false);
            }
            if (HandedOverFlag && record != null)
            {
                Logger.LogInformation(ala.atx.xq(), reason);
            }
            else
            {
                // SessionStillInUse is three-valued. Null drops with !Holder. False retires the
                // record when Holder, and otherwise drops with true. True falls through and keeps
                // the lease.
                bool? consent = SessionStillInUse();
                if (!consent.HasValue)
                {
                    // Warnings and notices are skipped while LoadPending is set.
                    if (!LoadPending)
                    {
                        Logger.LogWarning(ala.atx.xR(), reason);
                    }
                    return DropChain(!Holder);
                }
                if (consent == false && Holder)
                {
                    Logger.LogInformation(ala.atx.xr());
                    RetireChain(record);
                    ClearLease();
                    return DropChain(false);
                }
                if (consent == false)
                {
                    if (!LoadPending)
                    {
                        Logger.LogInformation(ala.atx.xS(), reason);
                    }
                    return DropChain(true);
                }
                Logger.LogInformation(ala.atx.xs(), Holder ? ala.atx.xt() : ala.atx.xT(), reason);
            }
        }
        // Only reached when the lease is kept: clears LoadPending and adopts the stored record and token
        // together.
        LoadPending = false;
        Chain = record;
        LeaseToken = token;
        if (LeaseToken != null)
        {
            // The cached lease is loaded only when a token file exists.
            LoadCachedLease();
        }
        if (!Holder)
        {
            return null;
        }
        // A just-issued lease skips the server sync and reports the last sync result instead.
        if (IsJustIssued())
        {
            Logger.LogInformation(ala.atx.xU(), (Now() - LeaseRecord.ReceivedUtc).TotalSeconds);
            return LastSyncOk ? CloudSyncOutcome.Ok : CloudSyncOutcome.Refused;
        }
        return await SyncCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts seven mask values with the lease token and turns the answer into a StickTokenResult.
    /// The mask needs at least seven entries. Every failure returns a refusal result instead of
    /// throwing.
    /// </summary>
    private async Task<StickTokenResult> RequestStickAsync(string aptId, string aptKey, double[] mask, DeviceIdentity identity, bool retried, bool renewal, TimeSpan timeout, CancellationToken cancellationToken)
    {
                string token = LeaseToken;
        // Without a lease token no request is sent.
        if (token == null)
        {
            return RefusalResult(aptId, aptKey, identity, renewal, ala.atx.xu(), null);
        }
        IReadOnlyDictionary<string, object> body = CloudJson.Fields(new (string, object)[]
        {
            (ala.atx.xV(), mask[0]),
            (ala.atx.xv(), mask[1]),
            (ala.atx.xW(), mask[2]),
            (ala.atx.xw(), mask[3]),
            (ala.atx.xX(), mask[4]),
            (ala.atx.xx(), mask[5]),
            (ala.atx.xY(), mask[6])
        });
        CloudAnswer answer = await Http.PostAsync(ala.atx.xy(), body, token, timeout, cancellationToken).ConfigureAwait(false);
        if (!answer.IsAnswer)
        {
            return RefusalResult(aptId, aptKey, identity, renewal, string.Concat(ala.atx.xZ(), answer.Failure), null);
        }
        if (answer.Ok)
        {
            string stick = answer.String(ala.atx.xz());
            // A success answer with an empty stick is still a refusal. A non-empty stick is
            // written to HeldCachePath before it is returned.
            if (string.IsNullOrEmpty(stick))
            {
                return RefusalResult(aptId, aptKey, identity, renewal, ala.atx.YA(), null);
            }
            CloudFiles.WriteText(HeldCachePath(aptId), stick, Logger);
            Logger.LogInformation(ala.atx.Ya(), aptKey, answer.Server.Key, renewal ? ala.atx.YB() : ala.atx.Cb(), answer.Long(ala.atx.Yb()), answer.Long(ala.atx.YC()));
            return new StickTokenResult(new Hi.Cbtr.CloudStickConvexToken
            {
                Token = stick,
                MidB64u = identity.MidB64u,
                AptKey = aptKey,
                FromCache = false,
                ReportImportStatus = status => ReportTokenImportStatus(aptId, status, false)
            }, StickTokenSource.Fetched, null);
        }
        // For 400 and 422 the reason is Message, or Error when Message is null. It is written to
        // PrefetchCellPath and returned as Refused.
        if (answer.Status == 400 || answer.Status == 422)
        {
            string reason = answer.Message ?? answer.Error;
            CloudFiles.WriteText(PrefetchCellPath(aptId), reason, Logger);
            Logger.LogWarning(ala.atx.Yc(), aptKey, answer.Server.Key, reason);
            return new StickTokenResult(Unavailable(aptKey, identity, string.Concat(ala.atx.Sz(), reason)), StickTokenSource.Refused, answer.Error);
        }
        // The retried flag allows at most one renewal per call. A Holder renews and calls itself
        // again with retried true. A non-Holder refuses, since it does not renew here.
        if (answer.Status == 401 && answer.Error == ala.atx.YD() && !retried)
        {
            if (!Holder)
            {
                return RefusalResult(aptId, aptKey, identity, renewal, string.Concat(ala.atx.Yd(), answer.Message, ala.atx.YE()), answer.Error);
            }
            Logger.LogInformation(ala.atx.Ye(), answer.Message);
            CloudSyncOutcome outcome = await RenewAsync(cancellationToken).ConfigureAwait(false);
            if (outcome == CloudSyncOutcome.Ok)
            {
                return await RequestStickAsync(aptId, aptKey, mask, identity, true, renewal, timeout, cancellationToken).ConfigureAwait(false);
            }
            return RefusalResult(aptId, aptKey, identity, renewal, $"{ala.atx.Yd()}{answer.Message}{ala.atx.YF()}{outcome}", answer.Error);
        }
        return RefusalResult(aptId, aptKey, identity, renewal, string.Concat(answer.Error, ala.atx.Ff(), answer.Message), answer.Error);
    }

    /// <summary>
    /// Shares SyncSemaphore with ReleaseAsync. Unlike ReleaseAsync, it passes true as the second
    /// flag to FlushUsageCore.
    /// </summary>
    public async Task<CloudUsageFlushReport> FlushUsageAsync(CancellationToken cancellationToken)
    {
        await SyncSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return FlushUsageCore(false, true, UsageLockWait, cancellationToken);
        }
        finally
        {
            SyncSemaphore.Release();
        }
    }

    /// <summary>
    /// Only a non-Holder that is not shut down reloads, and only when it can open an identity.
    /// Returns true when the refresh changed Generation.
    /// </summary>
    public async Task<bool> RefreshIfChangedAsync(CancellationToken cancellationToken)
    {
        if (Holder || IsShutDown)
        {
            return false;
        }
        if (Device == null && !TryOpenIdentity())
        {
            return false;
        }
        DateTime? tokenStamp = CloudFiles.Stamp(LeaseFile);
        DateTime? chainStamp = CloudFiles.Stamp(ChainFile);
        DateTime? consentStamp = CloudFiles.Stamp(LeaseStateFile);
        bool leaseChanged = tokenStamp != LeaseStamp || chainStamp != ChainStamp;
        // The consent file stamp matters only while InSessionFlag is set.
        bool consentChanged = InSessionFlag && consentStamp != LeaseStateStamp;
        // A pending LoadPending forces a reload even when no file stamp changed.
        if (!LoadPending && !leaseChanged && !consentChanged)
        {
            return false;
        }
        // Stamps are saved before refreshing, so the next call compares against these values.
        LeaseStamp = tokenStamp;
        ChainStamp = chainStamp;
        LeaseStateStamp = consentStamp;
        int generation = Generation;
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        // For example, if Generation is 4 before and 5 after, this returns true. If it stays 4, it
        // returns false.
        return Generation != generation;
    }

    public async Task<CloudConsent> GetConsentAsync(CancellationToken cancellationToken)
    {
        DateTime now = Now();
        ConsentRecord record = RefreshConsent();
        // The cached record answers when shut down, or when it was seen within the last 60
        // seconds. A record seen 30 seconds ago is used, while one seen 90 seconds ago or in the
        // future leads to a fetch.
        if (IsShutDown || (record.SeenUtc is DateTime seen && now >= seen && (now - seen).TotalSeconds < 60d))
        {
            return ReadConsent(record, true);
        }
        CloudAnswer answer = await Http.GetAsync(ala.atx.Yf(), RequestTimeout, cancellationToken).ConfigureAwait(false);
        // A failed fetch falls back to the cached record, marked with true.
        if (!answer.Ok)
        {
            Logger.LogInformation(ala.atx.YG(), answer.IsAnswer ? string.Concat(answer.Error, ala.atx.Ff(), answer.Message) : answer.Failure);
            return ReadConsent(record, true);
        }
        // A successful fetch updates the record through ChangeConsent, and the result is returned
        // marked with false.
        ConsentRecord fresh = ChangeConsent(answer.String(ala.atx.RR()), answer.String(ala.atx.Rr()), now);
        return ReadConsent(fresh, false);
    }
}
