using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable
{
    /// <summary>
    /// Releases the lease under the shared gate and always ends with the state set to None, even
    /// when the server call fails or is skipped.
    /// </summary>
    public async Task<bool> ReleaseAsync(CancellationToken cancellationToken)
    {
        aB();
        await js.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            A(false, false, jx, cancellationToken);
            if (!Kb)
            {
                // When this instance does not own the chain, the stored chain record is reread so
                // the totals sent are the latest written to disk.
                KC = CloudFiles.ReadJson<ChainRecord>(a(), jN);
            }
            bool ok = true;
            if (KC != null && jy != null)
            {
                arw request = A(KC.StepsTotal, KC.FeedbackStepsTotal, X());
                (CloudAnswer answer, bool nonceUsed) = await A(ala.atx.xn(), request, cancellationToken).ConfigureAwait(false);
                // A 401 still counts as a successful release, so a lease the server already
                // dropped does not report failure.
                ok = answer.IsAnswer && (answer.Status == 200 || answer.Status == 401);
                bool accepted = A(answer, request);
                A(ala.atx.xn(), request, answer, accepted, jo(), false, false);
                if (accepted)
                {
                    long? steps = answer.Long(ala.atx.Se());
                    // Server totals only ever raise the local counters; a lower or missing value
                    // leaves them unchanged, so totals never move backwards.
                    if (steps.HasValue && steps.Value > KC.StepsTotal)
                    {
                        KC.StepsTotal = steps.Value;
                    }
                    long? feedbackSteps = answer.Long(ala.atx.SF());
                    if (feedbackSteps.HasValue && feedbackSteps.Value > KC.FeedbackStepsTotal)
                    {
                        KC.FeedbackStepsTotal = feedbackSteps.Value;
                    }
                }
                // The nonce chain advances only on a 200 that used the nonce; otherwise the
                // current nonce and request id are kept for a later attempt.
                if (nonceUsed && answer.IsAnswer && answer.Status == 200)
                {
                    KC.NonceB64u = KC.NextNonceB64u;
                    KC.NextNonceB64u = null;
                    KC.ReqIdB64u = null;
                }
                if (ok)
                {
                    jN.LogInformation(ala.atx.xO(), answer.Server.Key, answer.Status);
                }
                else
                {
                    jN.LogWarning(ala.atx.xo(), answer.IsAnswer ? string.Concat(answer.Error, ala.atx.Ff(), answer.Message) : answer.Failure);
                }
            }
            // A surviving chain record is written back with its updated totals; without one the
            // stored lease files are cleared instead.
            if (KC != null)
            {
                a(KC);
            }
            else
            {
                O();
            }
            o();
            KE = CloudLeaseState.None;
            K();
            return ok;
        }
        finally
        {
            js.Release();
        }
    }

    public async Task<CloudSyncOutcome?> LoadPersistedAsync(CancellationToken cancellationToken)
    {
        ChainRecord record = CloudFiles.ReadJson<ChainRecord>(a(), jN);
        string token = CloudFiles.ReadText(B());
        // Nothing stored at all yields the outcome for an empty lease rather than null.
        if (record == null && token == null)
        {
            return a(false);
        }
        // A lease without a record or without Remember set is reloaded only as far as consent
        // allows; with consent true it falls through and loads normally.
        if (record == null || !record.Remember)
        {
            string reason = record == null ? ala.atx.xp() : ala.atx.xP();
            if (Kb && record == null)
            {
                jN.LogInformation(ala.atx.xQ());
                O();
                o();
                return a(false);
            }
            if (KO && record != null)
            {
                jN.LogInformation(ala.atx.xq(), reason);
            }
            else
            {
                bool? consent = L();
                // Unknown consent means no decision can be made yet, so nothing is loaded and the
                // result depends on ownership.
                if (!consent.HasValue)
                {
                    if (!KP)
                    {
                        jN.LogWarning(ala.atx.xR(), reason);
                    }
                    return a(!Kb);
                }
                if (consent == false && Kb)
                {
                    jN.LogInformation(ala.atx.xr());
                    a(record);
                    o();
                    return a(false);
                }
                if (consent == false)
                {
                    if (!KP)
                    {
                        jN.LogInformation(ala.atx.xS(), reason);
                    }
                    return a(true);
                }
                jN.LogInformation(ala.atx.xs(), Kb ? ala.atx.xt() : ala.atx.xT(), reason);
            }
        }
        // Only reached when the lease is kept: clears KP and adopts the stored record and token
        // together.
        KP = false;
        KC = record;
        Kc = token;
        if (Kc != null)
        {
            Q();
        }
        if (!Kb)
        {
            // Instances that do not own the chain return null and leave renewal to the owner.
            return null;
        }
        // A cached result that G accepts is reused instead of contacting the server, and its age
        // in seconds is logged.
        if (G())
        {
            jN.LogInformation(ala.atx.xU(), (jo() - Kd.ReceivedUtc).TotalSeconds);
            return KG ? CloudSyncOutcome.Success : CloudSyncOutcome.Refused;
        }
        return await B(cancellationToken).ConfigureAwait(false);
    }

    private async Task<ary> RequestStickAsync(string aptId, string aptKey, double[] mask, DeviceIdentity identity, bool retried, bool renewal, TimeSpan timeout, CancellationToken cancellationToken)
    {
        asn importReporter = new asn { zR = this, zr = aptId };
        string token = Kc;
        // Without a lease token no request is sent; a fallback result is built with the reason.
        if (token == null)
        {
            return A(aptId, aptKey, identity, renewal, ala.atx.xu(), null);
        }
        // The body carries the first seven mask entries, so mask must hold at least seven values.
        IReadOnlyDictionary<string, object> body = CloudJson.A(new (string, object)[]
        {
            (ala.atx.xV(), mask[0]),
            (ala.atx.xv(), mask[1]),
            (ala.atx.xW(), mask[2]),
            (ala.atx.xw(), mask[3]),
            (ala.atx.xX(), mask[4]),
            (ala.atx.xx(), mask[5]),
            (ala.atx.xY(), mask[6])
        });
        CloudAnswer answer = await jQ.PostAsync(ala.atx.xy(), body, token, timeout, cancellationToken).ConfigureAwait(false);
        if (!answer.IsAnswer)
        {
            return A(aptId, aptKey, identity, renewal, string.Concat(ala.atx.xZ(), answer.Failure), null);
        }
        if (answer.Ok)
        {
            string stick = answer.String(ala.atx.xz());
            // A successful answer with no token is handled like a failure rather than stored.
            if (string.IsNullOrEmpty(stick))
            {
                return A(aptId, aptKey, identity, renewal, ala.atx.YA(), null);
            }
            CloudFiles.WriteText(A(aptId), stick, jN);
            jN.LogInformation(ala.atx.Ya(), aptKey, answer.Server.Key, renewal ? ala.atx.YB() : ala.atx.Cb(), answer.Long(ala.atx.Yb()), answer.Long(ala.atx.YC()));
            return new ary(new Hi.Cbtr.CloudStickConvexToken
            {
                Token = stick,
                MidB64u = identity.MidB64u,
                AptKey = aptKey,
                FromCache = false,
                ReportImportStatus = importReporter.A
            }, arx.Zv, null);
        }
        // 400 and 422 are treated as a definite refusal: the reason is stored per apt id and
        // returned with the error code.
        if (answer.Status == 400 || answer.Status == 422)
        {
            string reason = answer.Message ?? answer.Error;
            CloudFiles.WriteText(a(aptId), reason, jN);
            jN.LogWarning(ala.atx.Yc(), aptKey, answer.Server.Key, reason);
            return new ary(A(aptKey, identity, string.Concat(ala.atx.Sz(), reason)), arx.ZW, answer.Error);
        }
        // An expired lease is renewed at most once: the recursive call passes retried as true, so
        // a second 401 falls to the generic failure.
        if (answer.Status == 401 && answer.Error == ala.atx.YD() && !retried)
        {
            // Only the chain owner may renew; other instances report the error without renewing.
            if (!Kb)
            {
                return A(aptId, aptKey, identity, renewal, string.Concat(ala.atx.Yd(), answer.Message, ala.atx.YE()), answer.Error);
            }
            jN.LogInformation(ala.atx.Ye(), answer.Message);
            CloudSyncOutcome outcome = await RenewAsync(cancellationToken).ConfigureAwait(false);
            if (outcome == CloudSyncOutcome.Success)
            {
                return await RequestStickAsync(aptId, aptKey, mask, identity, true, renewal, timeout, cancellationToken).ConfigureAwait(false);
            }
            return A(aptId, aptKey, identity, renewal, $"{ala.atx.Yd()}{answer.Message}{ala.atx.YF()}{outcome}", answer.Error);
        }
        return A(aptId, aptKey, identity, renewal, string.Concat(answer.Error, ala.atx.Ff(), answer.Message), answer.Error);
    }

    public async Task<CloudUsageFlushReport> FlushUsageAsync(CancellationToken cancellationToken)
    {
        await js.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return A(false, true, jx, cancellationToken);
        }
        finally
        {
            js.Release();
        }
    }

    public async Task<bool> RefreshIfChangedAsync(CancellationToken cancellationToken)
    {
        if (Kb || IsShutDown)
        {
            return false;
        }
        if (jy == null && !i())
        {
            return false;
        }
        DateTime? tokenStamp = CloudFiles.Stamp(B());
        DateTime? chainStamp = CloudFiles.Stamp(a());
        DateTime? consentStamp = CloudFiles.Stamp(b());
        bool leaseChanged = tokenStamp != Kp || chainStamp != KQ;
        bool consentChanged = Ko && consentStamp != Kq;
        // A pending KP forces a reload even when no file stamp changed.
        if (!KP && !leaseChanged && !consentChanged)
        {
            return false;
        }
        // Stamps are recorded before reloading so the same change is not picked up twice.
        Kp = tokenStamp;
        KQ = chainStamp;
        Kq = consentStamp;
        int generation = Kr;
        await a(cancellationToken).ConfigureAwait(false);
        // True only when the reload bumped the generation counter, not merely because files
        // changed.
        return Kr != generation;
    }

    public async Task<CloudConsent> GetConsentAsync(CancellationToken cancellationToken)
    {
        DateTime now = jo();
        ConsentRecord record = u();
        // A consent status seen under 60 seconds ago is reused; a stamp in the future is ignored
        // so a clock change cannot pin the cache.
        if (IsShutDown || (record.SeenUtc is DateTime seen && now >= seen && (now - seen).TotalSeconds < 60d))
        {
            return A(record, true);
        }
        CloudAnswer answer = await jQ.GetAsync(ala.atx.Yf(), F(), cancellationToken).ConfigureAwait(false);
        // A failed fetch falls back to the stored record, marked as cached, instead of failing the
        // call.
        if (!answer.Ok)
        {
            jN.LogInformation(ala.atx.YG(), answer.IsAnswer ? string.Concat(answer.Error, ala.atx.Ff(), answer.Message) : answer.Failure);
            return A(record, true);
        }
        ConsentRecord fresh = A(answer.String(ala.atx.RR()), answer.String(ala.atx.Rr()), now);
        return A(fresh, false);
    }
}
