using System.Runtime.Versioning;
using Hi.Cbtr;
using Hi.Licenses;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable {
  internal async Task<CloudStickConvexToken> GetConvexTokenAsync(GeneralApt apt, CancellationToken cancellationToken) {
    return (await A(apt, false, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).A();
  }

  private async Task RunRenewLoopAsync(TimeSpan delay, CancellationToken cancellationToken) {
    await RunRenewLoopAsync(delay, C(delay), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
  }

  private async Task RunRenewLoopAsync(TimeSpan delay, long dueAt, CancellationToken cancellationToken) {
    long published = dueAt;
    Volatile.Write(ref KR, published);
    jN.LogInformation(ala.atx.Yg(), delay.TotalSeconds);
    // Caps each sleep slice at jX, with a floor of 1 ms so a zero or negative jX cannot make a
    // zero-length cap.
    long maxWait = Math.Max(1L, (long)jX.TotalMilliseconds);
    long nextHousekeeping = ab() + 60000L;
    try {
      while (!cancellationToken.IsCancellationRequested) {
        try {
          long remaining = dueAt - ab();
          // An overdue time gives a zero wait. Otherwise the wait is the time left up to the cap:
          // 90,000 ms left with a 30,000 ms cap sleeps 30,000 ms.
          TimeSpan wait = remaining <= 0L ? TimeSpan.Zero : TimeSpan.FromMilliseconds(Math.Min(remaining, maxWait));
          // The wake task is taken before waiting so that a signal arriving during the delay
          // completes this wait.
          Task wake = KI.Task;
          // WhenAny does not throw when the delay is cancelled, so cancellation is checked again
          // after it.
          await Task.WhenAny(Task.Delay(wait, cancellationToken), wake).ConfigureAwait(continueOnCapturedContext: false);
          if (cancellationToken.IsCancellationRequested)
            break;
          bool woken = wake.IsCompleted;
          if (woken)
            KI = aA();
          if (ab() >= nextHousekeeping) {
            nextHousekeeping = ab() + 60000L;
            q();
          }
          // If the slice ended early with no wake signal, c runs and the loop waits again without
          // renewing.
          if (!woken && ab() < dueAt) {
            await c(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            continue;
          }
          CloudSyncOutcome outcome = await RenewAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
          // Some outcomes end the loop for good instead of rescheduling.
          if (A(outcome)) {
            jN.LogWarning(ala.atx.YH(), outcome);
            return;
          }
          dueAt = C(DelayAfter(outcome, false));
          Volatile.Write(ref KR, published = dueAt);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
          break;
        } catch (Exception ex) {
          jN.LogError(ex, ala.atx.Yh(), ex.Message);
          dueAt = C(DelayAfter(CloudSyncOutcome.Offline, false));
          Volatile.Write(ref KR, published = dueAt);
          b(ala.atx.YI() + ex.Message);
        }
      }
    } finally {
      // Clears the published due time only if it still holds the value this loop wrote, so a due
      // time written by a later loop is left in place.
      Interlocked.CompareExchange(ref KR, 0L, published);
    }
  }

  public async Task<CloudLoginResult> LoginAsync(string login, string password, bool remember = false, bool force = false, string? acceptedTermsVersion = null, bool? analyticsOptIn = null, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(login, ala.atx.Yi());
    ArgumentNullException.ThrowIfNull(password, ala.atx.YJ());
    // Logins run one at a time; the finally block always releases the lock.
    await js.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    try {
      if (jy == null)
        return A(0, ala.atx.Yj(), jZ);
      A(false, false, jx, cancellationToken);
      string normalizedLogin = login.Trim().ToLowerInvariant();
      // A retry for the same normalized login reuses the pending client nonce.
      string clientNonce = jR != null && jr == normalizedLogin ? jR : CloudBase64Url.NewRandom(16);
      jR = clientNonce;
      jr = normalizedLogin;
      string nonce = CloudBase64Url.NewRandom(16);
      (long wallNow, long monoNow, string? previousLogin, ChainRecord? previousChain) = U();
      arw report = A(wallNow, monoNow, analyticsOptIn ?? X());
      IReadOnlyDictionary<string, object?> body = CloudJson.A(new (string, object?)[] {
        new(ala.atx.Yi(), login.Trim()), new(ala.atx.YJ(), password), new(ala.atx.YK(), jy.SpkiB64u), new(ala.atx.Yk(), clientNonce), new(ala.atx.Sx(), nonce), new(ala.atx.YL(), jq), new(ala.atx.Yl(), force), new(ala.atx.Se(), report.A()), new(ala.atx.SF(), report.a()), new(ala.atx.SY(), report.B()), new(ala.atx.RR(), acceptedTermsVersion), new(ala.atx.RS(), analyticsOptIn)
      });
      CloudAnswer answer = await jQ.PostAsync(ala.atx.YM(), body, null, F(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
      DateTime now = jo();
      if (!answer.IsAnswer) {
        A(ala.atx.YM(), report, answer, false, now, false, false);
        A(false, answer.Failure, now);
        return A(0, ala.atx.Ym(), ala.atx.xZ() + answer.Failure);
      }
      // The client nonce is kept only after a 429, so a rate-limited login retries with the same
      // value.
      if (answer.Status != 429)
        jR = null;
      if (!answer.Ok) {
        A(ala.atx.YM(), report, answer, answer.Long(ala.atx.Se()).HasValue, now, false, false);
        if (answer.Error == ala.atx.YN())
          KE = CloudLeaseState.NoLicense;
        bool termsRequired = answer.Error == ala.atx.Yn();
        if (termsRequired && answer.TermsVersion != null)
          A(answer.TermsVersion, answer.LegalBaseUrl, now);
        A(false, answer.Error + ala.atx.Ff() + answer.Message, now);
        jN.LogWarning(ala.atx.YO(), answer.Server.Key, answer.Error, answer.Message);
        return new CloudLoginResult {
          Ok = false,
          Status = answer.Status,
          Error = answer.Error,
          Message = answer.Message,
          LastSeenUtc = answer.LastSeenUtc,
          TermsVersion = termsRequired ? answer.TermsVersion : null,
          LegalBaseUrl = termsRequired ? answer.LegalBaseUrl : null,
          AnalyticsOptIn = termsRequired ? answer.AnalyticsOptIn : null
        };
      }
      string? leaseToken = answer.String(ala.atx.Yo());
      KC = new ChainRecord {
        Login = login.Trim().ToLowerInvariant(),
        LicenseId = answer.Long(ala.atx.YP()),
        NonceB64u = nonce,
        Remember = remember,
        StepsTotal = answer.Long(ala.atx.Se()).GetValueOrDefault(),
        FeedbackStepsTotal = answer.Long(ala.atx.SF()).GetValueOrDefault()
      };
      Kx = previousChain;
      KX = !A(new Action(aE), ala.atx.Rv());
      if (KX)
        N();
      bool sameLogin = string.Equals(previousLogin, KC.Login, StringComparison.Ordinal);
      A(ala.atx.YM(), report, answer, true, now, true, !sameLogin);
      A(KC.Login, acceptedTermsVersion, analyticsOptIn, answer, now);
      LeaseInstallResult? installResult = A(leaseToken, answer, now);
      if (!installResult.HasValue) {
        A(false, ala.atx.Yp(), now);
        return A(answer.Status, ala.atx.YQ(), ala.atx.Yq());
      }
      // Unchanged counts as success, the same as Installed.
      bool installed = installResult.Value is LeaseInstallResult.Installed or LeaseInstallResult.Unchanged;
      A(installed, installed ? null : Ke, now);
      jN.LogInformation(ala.atx.YR(), KC.Login, answer.Server.Key, KD?.Tier, installResult.Value, remember);
      if (!installed)
        return new CloudLoginResult { Ok = false, Status = answer.Status, Error = ala.atx.Yr(), Message = Ke, InstallResult = installResult };
      Kl = 0;
      A(DelayAfter(CloudSyncOutcome.Renewed, false));
      return new CloudLoginResult { Ok = true, Status = answer.Status, InstallResult = installResult, Info = Info };
    } finally {
      js.Release();
    }
  }

  private async Task<(CloudAnswer Answer, bool Retried)> _PostLoginRetryOnceAsync(string endpoint, arw report, CancellationToken cancellationToken) {
    CloudAnswer answer = await jQ.PostAsync(endpoint, A(KC.NonceB64u, report), null, F(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    // Retries only on a real 401 answer when a next nonce is held, and at most once. The second
    // answer is returned whatever it is.
    if (!answer.IsAnswer || answer.Status != 401 || KC.NextNonceB64u == null)
      return (answer, false);
    jN.LogInformation(ala.atx.YS(), endpoint);
    CloudAnswer retried = await jQ.PostAsync(endpoint, A(KC.NextNonceB64u, report), null, F(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    return (retried, true);
  }
}
