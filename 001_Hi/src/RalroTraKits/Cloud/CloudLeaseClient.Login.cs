/*
 * Handles the lease client's sign-in and its background renewal loop. LoginAsync runs under
 * SyncSemaphore: it flushes usage, posts the credentials with the device key, a client nonce and a
 * usage report, then on success stores a new ChainRecord, installs the returned lease and
 * schedules a background resync. RunRenewLoopAsync publishes its next due time in NextAt and
 * sleeps in short slices. It flushes usage between slices and renews when the due time passes or
 * LoopWake fires. _PostLoginRetryOnceAsync posts usage with the chain nonce and retries once with
 * the next nonce after a 401.
 */
using System.Runtime.Versioning;
using Hi.Cbtr;
using Hi.Licenses;
using Hi.Milling.Apts;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed partial class CloudLeaseClient : IDisposable {
  /// <summary>
  /// Requests a token with the second argument false and returns only its Token; any exception from
  /// RequestTokenAsync reaches the caller.
  /// </summary>
  internal async Task<CloudStickConvexToken> GetConvexTokenAsync(GeneralApt apt, CancellationToken cancellationToken) {
    return (await RequestTokenAsync(apt, false, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Token;
  }

  /// <summary>
  /// Turns a relative delay into an absolute due time with DeadlineAfter before entering the loop.
  /// </summary>
  private async Task RunRenewLoopAsync(TimeSpan delay, CancellationToken cancellationToken) {
    await RunRenewLoopAsync(delay, DeadlineAfter(delay), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
  }

  /// <summary>
  /// published holds the last value this loop wrote to NextAt, so the finally block clears NextAt
  /// only if no other writer has replaced it since.
  /// </summary>
  private async Task RunRenewLoopAsync(TimeSpan delay, long dueAt, CancellationToken cancellationToken) {
    long published = dueAt;
    Volatile.Write(ref NextAt, published);
    Logger.LogInformation(ala.atx.Yg(), delay.TotalSeconds);
    // Caps each sleep slice at UsageFlushInterval, with a floor of 1 ms so a zero or negative UsageFlushInterval cannot make a
    // zero-length cap.
    long maxWait = Math.Max(1L, (long)UsageFlushInterval.TotalMilliseconds);
    // AdvanceHighWater runs at most once per 60000 NowTicks units, checked only when a wait
    // returns.
    long nextHousekeeping = NowTicks + 60000L;
    try {
      while (!cancellationToken.IsCancellationRequested) {
        try {
          long remaining = dueAt - NowTicks;
          // Example: with dueAt 5000 ahead and maxWait 1000, the loop waits 1000, flushes usage
          // and repeats until remaining reaches 0 or less, then waits zero and renews.
          TimeSpan wait = remaining <= 0L ? TimeSpan.Zero : TimeSpan.FromMilliseconds(Math.Min(remaining, maxWait));
          Task wake = LoopWake.Task;
          // WhenAny does not throw when the delay is cancelled, so the token is checked again
          // right after.
          await Task.WhenAny(Task.Delay(wait, cancellationToken), wake).ConfigureAwait(continueOnCapturedContext: false);
          if (cancellationToken.IsCancellationRequested)
            break;
          bool woken = wake.IsCompleted;
          // A completed wake task would make every later WhenAny return at once, so it is replaced
          // before the next wait.
          if (woken)
            LoopWake = CreateWakeSignal();
          if (NowTicks >= nextHousekeeping) {
            nextHousekeeping = NowTicks + 60000L;
            AdvanceHighWater();
          }
          // The slice ended on the timer before the due time, so only usage is flushed.
          if (!woken && NowTicks < dueAt) {
            await FlushUsageAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            continue;
          }
          CloudSyncOutcome outcome = await RenewAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
          // A server verdict ends the loop with no new due time; the finally block then clears
          // NextAt.
          if (IsServerVerdict(outcome)) {
            Logger.LogWarning(ala.atx.YH(), outcome);
            return;
          }
          dueAt = DeadlineAfter(DelayAfter(outcome, false));
          Volatile.Write(ref NextAt, published = dueAt);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
          break;
        } catch (Exception ex) {
          Logger.LogError(ex, ala.atx.Yh(), ex.Message);
          // Any other failure is rescheduled with the NetworkError backoff and recorded as a
          // failed sync, and the loop keeps running.
          dueAt = DeadlineAfter(DelayAfter(CloudSyncOutcome.NetworkError, false));
          Volatile.Write(ref NextAt, published = dueAt);
          RecordSync(false, ala.atx.YI() + ex.Message, Now());
        }
      }
    } finally {
      Interlocked.CompareExchange(ref NextAt, 0L, published);
    }
  }

  public async Task<CloudLoginResult> LoginAsync(string login, string password, bool remember = false, bool force = false, string? acceptedTermsVersion = null, bool? analyticsOptIn = null, CancellationToken cancellationToken = default) {
    ArgumentNullException.ThrowIfNull(login, ala.atx.Yi());
    ArgumentNullException.ThrowIfNull(password, ala.atx.YJ());
    // All login state changes happen while SyncSemaphore is held, and the finally block releases
    // it.
    await SyncSemaphore.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    try {
      if (Device == null)
        return LoginFailure(0, ala.atx.Yj(), DeviceKeyNote);
      FlushUsageCore(false, false, UsageLockWait, cancellationToken);
      string normalizedLogin = login.Trim().ToLowerInvariant();
      // The pending client nonce is reused only when the same trimmed, lowercased login tries
      // again. A 429 leaves it pending, so a retry after rate limiting sends the same client
      // nonce.
      string clientNonce = PendingClientNonce != null && PendingLogin == normalizedLogin ? PendingClientNonce : CloudBase64Url.NewRandom(16);
      PendingClientNonce = clientNonce;
      PendingLogin = normalizedLogin;
      // A fresh nonce is made on each call and becomes the chain's NonceB64u on success.
      string nonce = CloudBase64Url.NewRandom(16);
      (long wallNow, long monoNow, string? previousLogin, ChainRecord? previousChain) = ReadChainBaseline();
      arw report = BuildUsagePayload(wallNow, monoNow, analyticsOptIn ?? AnalyticsConfirmed);
      IReadOnlyDictionary<string, object?> body = CloudJson.Fields(new (string, object?)[] {
        new(ala.atx.Yi(), login.Trim()), new(ala.atx.YJ(), password), new(ala.atx.YK(), Device.SpkiB64u), new(ala.atx.Yk(), clientNonce), new(ala.atx.Sx(), nonce), new(ala.atx.YL(), Version), new(ala.atx.Yl(), force), new(ala.atx.Se(), report.A()), new(ala.atx.SF(), report.a()), new(ala.atx.SY(), report.B()), new(ala.atx.RR(), acceptedTermsVersion), new(ala.atx.RS(), analyticsOptIn)
      });
      CloudAnswer answer = await Http.PostAsync(ala.atx.YM(), body, null, RequestTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
      DateTime now = Now();
      if (!answer.IsAnswer) {
        RecordUsageSent(ala.atx.YM(), report, answer, false, now, false, false);
        RecordSync(false, answer.Failure, now);
        return LoginFailure(0, ala.atx.Ym(), ala.atx.xZ() + answer.Failure);
      }
      // Any answer other than 429 clears the pending client nonce, so the next attempt draws a new
      // one.
      if (answer.Status != 429)
        PendingClientNonce = null;
      if (!answer.Ok) {
        RecordUsageSent(ala.atx.YM(), report, answer, answer.Long(ala.atx.Se()).HasValue, now, false, false);
        if (answer.Error == ala.atx.YN())
          State = CloudLeaseState.NoLicense;
        // Terms data goes into ChangeConsent and the result only when the error matches the
        // terms-required code.
        bool termsRequired = answer.Error == ala.atx.Yn();
        if (termsRequired && answer.TermsVersion != null)
          ChangeConsent(answer.TermsVersion, answer.LegalBaseUrl, now);
        RecordSync(false, answer.Error + ala.atx.Ff() + answer.Message, now);
        Logger.LogWarning(ala.atx.YO(), answer.Server.Key, answer.Error, answer.Message);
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
      // The lease token is read before Chain is replaced and installed afterwards.
      string? leaseToken = answer.String(ala.atx.Yo());
      Chain = new ChainRecord {
        Login = login.Trim().ToLowerInvariant(),
        LicenseId = answer.Long(ala.atx.YP()),
        NonceB64u = nonce,
        Remember = remember,
        StepsTotal = answer.Long(ala.atx.Se()).GetValueOrDefault(),
        FeedbackStepsTotal = answer.Long(ala.atx.SF()).GetValueOrDefault()
      };
      // If saving the new chain fails, ChainWritePending stays set and RefreshBaseline runs with
      // the previous chain as baseline.
      ChainBaseline = previousChain;
      ChainWritePending = !TryWrite(SaveChain, ala.atx.Rv());
      if (ChainWritePending)
        RefreshBaseline();
      // Compares the previous login with the new one ordinally; the negation goes to
      // RecordUsageSent.
      bool sameLogin = string.Equals(previousLogin, Chain.Login, StringComparison.Ordinal);
      RecordUsageSent(ala.atx.YM(), report, answer, true, now, true, !sameLogin);
      RecordLoginConsent(Chain.Login, acceptedTermsVersion, analyticsOptIn, answer, now);
      LeaseInstallResult? installResult = ApplyServerLease(leaseToken, answer, now);
      // A null install result means no lease could be applied, and it is reported as a login
      // failure.
      if (!installResult.HasValue) {
        RecordSync(false, ala.atx.Yp(), now);
        return LoginFailure(answer.Status, ala.atx.YQ(), ala.atx.Yq());
      }
      // Unchanged counts as success, the same as Ok.
      bool installed = installResult.Value is LeaseInstallResult.Ok or LeaseInstallResult.Unchanged;
      RecordSync(installed, installed ? null : StateError, now);
      Logger.LogInformation(ala.atx.YR(), Chain.Login, answer.Server.Key, Lease?.Tier, installResult.Value, remember);
      if (!installed)
        return new CloudLoginResult { Ok = false, Status = answer.Status, Error = ala.atx.Yr(), Message = StateError, InstallResult = installResult };
      // On success the offline retry count resets, and a resync is queued after the Ok delay.
      OfflineRetries = 0;
      RequestBackgroundResync(DelayAfter(CloudSyncOutcome.Ok, false));
      return new CloudLoginResult { Ok = true, Status = answer.Status, InstallResult = installResult, Info = Info };
    } finally {
      SyncSemaphore.Release();
    }
  }

  /// <summary>
  /// Retries only when a real answer has status 401 and the chain holds a next nonce; Retried tells
  /// the caller which nonce was used.
  /// </summary>
  private async Task<(CloudAnswer Answer, bool Retried)> _PostLoginRetryOnceAsync(string endpoint, arw report, CancellationToken cancellationToken) {
    CloudAnswer answer = await Http.PostAsync(endpoint, UsageBody(Chain.NonceB64u, report), null, RequestTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    if (!answer.IsAnswer || answer.Status != 401 || Chain.NextNonceB64u == null)
      return (answer, false);
    Logger.LogInformation(ala.atx.YS(), endpoint);
    CloudAnswer retried = await Http.PostAsync(endpoint, UsageBody(Chain.NextNonceB64u, report), null, RequestTimeout, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    return (retried, true);
  }
}
