/*
 * Opens and closes a read-only review of a recorded NC result directory, guarding each change with
 * a counted hold and a set of refusal checks. OpenNcResultReview and CloseNcResultReview first
 * refuse when NC lines are running on the calling thread or paced play is blocked. They then run
 * the core step directly on the player or pump thread, or take the hold first when called from the
 * shell. The open core, under ncResultReviewLock, finishes any active recording, closes the
 * previous review, opens the result database, replays it and reports its counts and states. A
 * failed or cancelled open tears the partial review down, and the change event is combined without
 * a lock.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.SqliteUtils;
using Microsoft.Extensions.Logging;
namespace Hi.MachiningProcs;

public partial class LocalProjectService : IProjectService, IMachiningProjectGetter {
  /// <summary>
  /// Reports a list of result items left over after an operation.
  /// </summary>
  private void WarnNcResultItemsLeft(IReadOnlyCollection<string> items, string context) {
    // ShellProgress is read once, so a concurrent change cannot make it null between the check and
    // the use.
    var shellProgress = ShellProgress;
    if (shellProgress == null) {
      return;
    }
    // The format receives the item count, the context and the items joined by the separator; for
    // example two items "a" and "b" give 2, the context and "a", separator, "b".
    MessageUtil.SystemWarningFmt(shellProgress, Localize.NcResult_ItemsLeft,
      FormattableStringFactory.Create(Localize.NcResult_ItemsLeft_Fmt,
        items.Count, context, string.Join(Localize.NcResult_ItemsLeft_Separator, items)),
      null);
  }

  /// <summary>
  /// Optional callback run on the acquiring thread just before the hold lock is entered.
  /// </summary>
  internal Action? BeforeNcResultReviewHoldLock {
    get => beforeNcResultReviewHoldLock;
    set => beforeNcResultReviewHoldLock = value;
  }

  /// <summary>
  /// Optional callback run after the hold count is raised and before the refusal is checked again;
  /// if it throws, the finally block in TryAcquireNcResultReviewHold lowers the count again.
  /// </summary>
  internal Action? AfterNcResultReviewHoldIncrement {
    get => afterNcResultReviewHoldIncrement;
    set => afterNcResultReviewHoldIncrement = value;
  }

  internal int NcResultReviewHookCounter {
    get => ncResultReviewHookCounter;
    set => ncResultReviewHookCounter = value;
  }

  /// <summary>
  /// Plain read of the field without a lock; it is null while no review is open.
  /// </summary>
  public NcResultReview? NcResultReview => ncResultReview;

  /// <summary>
  /// Raised when a review has been opened or closed.
  /// </summary>
  public event Action? NcResultReviewChanged {
    // Lock-free subscribe: combine with the list that was read, then publish with CompareExchange.
    // If another thread swapped the list in between, the returned value differs from the observed
    // one and the loop retries, so no concurrent subscriber is lost.
    add {
      Action? current = ncResultReviewChanged;
      Action? observed;
      do {
        observed = current;
        var combined = (Action?)Delegate.Combine(observed, value);
        current = Interlocked.CompareExchange(ref ncResultReviewChanged, combined, observed);
      } while (!ReferenceEquals(current, observed));
    }
    // Unsubscribing uses the same compare-and-retry loop, with Delegate.Remove in place of
    // Combine.
    remove {
      Action? current = ncResultReviewChanged;
      Action? observed;
      do {
        observed = current;
        var reduced = (Action?)Delegate.Remove(observed, value);
        current = Interlocked.CompareExchange(ref ncResultReviewChanged, reduced, observed);
      } while (!ReferenceEquals(current, observed));
    }
  }

  /// <summary>
  /// Returns true only when the core opened a review, and raises NcResultReviewChanged only then.
  /// It throws when the project has no base directory, and it passes on any non-cancellation
  /// exception from the core.
  /// </summary>
  public bool OpenNcResultReview(
    string relResultDirectory,
    IProgress<IMessage>? messageProgress = null) {
    var session = MachiningSession;
    // An explicit progress wins over the session shell progress; when both are null, messages here
    // are dropped.
    var progress = messageProgress ?? session?.ShellProgress;
    // The running-lines refusal lands before the BaseDirectory check.
    if (session?.IsRunningNcLinesOnThisThread == true) {
      if (progress != null) {
        MessageUtil.SystemError(
          progress, Localize.Open_NcResultReview,
          Localize.OpenNcResultReview_Refused_MultipleThread);
      }
      return false;
    }
    // Refuses only for the PlayerLocked and OtherThreadRunning paced-play refusals, which are
    // reported inside the call.
    if (BlockIfNcResultReviewOpen(session, progress)) {
      return false;
    }
    if (MachiningProject?.BaseDirectory == null) {
      throw new InvalidOperationException(Localize.Project_NotSet);
    }
    // A blank argument becomes null, which means the current result, resolved later inside the
    // core. Otherwise the trimmed path must already contain the result database, or
    // FileNotFoundException is thrown before any hold is taken.
    var resolved = string.IsNullOrWhiteSpace(relResultDirectory)
      ? null
      : ResolveNcResultRoot(relResultDirectory.Trim());
    // On the player thread or the pump thread the body runs inline.
    bool result;
    // On these threads the core runs directly, with no hold taken.
    if (PacePlayer.IsOnPlayerThread
        || (MachiningActRunner?.IsOnPumpThread ?? false)) {
      result = TryOpenNcResultReviewCore(
        resolved, messageProgress, progress);
    } else {
      // Shell path: take the hold first; a refusal is already reported.
      if (!TryAcquireNcResultReviewHold(progress)) {
        return false;
      }
      try {
        result = TryOpenNcResultReviewCore(
          resolved, messageProgress, progress);
      } finally {
        // The hold is released whether the core returned or threw.
        ReleaseNcResultReviewHold();
      }
    }
    if (result) {
      ncResultReviewChanged?.Invoke();
    }
    return result;
  }

  /// <summary>
  /// Try-acquire the review hold: true and +1 if nothing refuses it.
  /// The refusal is re-checked after the count is raised.
  /// </summary>
  private bool TryAcquireNcResultReviewHold(IProgress<IMessage>? progress) {
    // A cheap check outside the lock; if it already refuses, the count is never touched.
    var refusal = CurrentHoldRefusal();
    if (refusal == NcResultReviewHoldRefusal.None) {
      BeforeNcResultReviewHoldLock?.Invoke();
      // The lock makes acquirers run one at a time. The count is raised before the second check,
      // so a refusal that appears in between is still caught.
      lock (ncResultReviewHoldLock) {
        Interlocked.Increment(ref ncResultReviewHoldCount);
        var owned = false;
        try {
          AfterNcResultReviewHoldIncrement?.Invoke();
          refusal = CurrentHoldRefusal();
          // The count is kept only when the second check passes. The finally block lowers it again
          // on a refusal or if the hook throws.
          owned = refusal == NcResultReviewHoldRefusal.None;
        } finally {
          if (!owned) {
            Interlocked.Decrement(ref ncResultReviewHoldCount);
          }
        }
      }
    }
    if (refusal == NcResultReviewHoldRefusal.None) {
      return true;
    }
    // Both the early refusal and the late refusal reach the same report.
    ReportHoldRefusal(refusal, progress);
    return false;
  }

  /// <summary>
  /// The order decides which refusal is reported when several apply: player locked, then host
  /// teardown, then the session's other-thread running, off-thread playing and session teardown.
  /// </summary>
  private NcResultReviewHoldRefusal CurrentHoldRefusal() {
    if (PacePlayer.IsLocked) {
      return NcResultReviewHoldRefusal.PlayerLocked;
    }
    // Host teardown is signalled by either the property or the flag read with Volatile.Read; any
    // nonzero flag counts.
    if (IsHostTeardownInFlight || Volatile.Read(ref hostTeardownInFlight) != 0) {
      return NcResultReviewHoldRefusal.TeardownInFlight;
    }
    var session = MachiningSession;
    if (session != null) {
      if (session.IsRunningNcLinesOnOtherThreads) {
        return NcResultReviewHoldRefusal.OtherThreadRunning;
      }
      if (session.IsPlayingActOffThePlayerThread) {
        return NcResultReviewHoldRefusal.PlayingActOffPlayerThread;
      }
      if (session.IsSessionTeardownInFlight) {
        return NcResultReviewHoldRefusal.TeardownInFlight;
      }
    }
    return NcResultReviewHoldRefusal.None;
  }

  /// <summary>
  /// Release a prior successful acquire.
  /// </summary>
  private void ReleaseNcResultReviewHold() {
    // Callers must pair this with a successful acquire; an unpaired call lets the count drift.
    Interlocked.Decrement(ref ncResultReviewHoldCount);
  }

  /// <summary>
  /// A nonzero count means at least one acquirer currently owns the hold.
  /// </summary>
  internal bool IsNcResultReviewHeld => Volatile.Read(ref ncResultReviewHoldCount) != 0;

  private bool TryOpenNcResultReviewCore(
    string? resultDirectory,
    IProgress<IMessage>? messageProgress,
    IProgress<IMessage>? progress) {
    // The whole open runs under ncResultReviewLock, so opens and closes that take this lock run
    // one at a time.
    lock (ncResultReviewLock) {
      string? recordingDirectory;
      // The recording lock is taken inside the review lock, so the order is review lock first,
      // then recording lock.
      lock (ncResultRecordingLock) {
        recordingDirectory = ncResultRecorder?.ResultDirectory;
      }
      if (recordingDirectory != null) {
        recordingDirectory = NormalizeDirectory(recordingDirectory);
      }
      // An explicit directory that is still being recorded is refused. Both sides are normalized
      // and compared with NcResultFolders.PathComparison.
      if (resultDirectory != null && recordingDirectory != null
          && string.Equals(recordingDirectory, resultDirectory, NcResultFolders.PathComparison)) {
        if (progress != null) {
          MessageUtil.SystemErrorFmt(progress,
            Localize.Open_NcResultReview_StillRecording,
            FormattableStringFactory.Create(
              Localize.Open_NcResultReview_StillRecording_Fmt, resultDirectory),
            null);
        }
        return false;
      }
      // Shows what is loading. Before the real directory is known it falls back to the recording
      // directory, then to a pending placeholder; the finally block clears it.
      loadingReviewDirectory = resultDirectory ?? recordingDirectory ?? Localize.NcResultReview_PendingCurrent;
      try {
        NcResultCompletion? completion = null;
        if (IsNcResultRecording) {
          // On the pump thread, queued acts are waited for before the recording is finished.
          if (MachiningActRunner?.IsOnPumpThread ?? false) {
            MachiningActRunner.WaitAll();
          }
          var before = LastNcResultCompletion;
          FinishNcResultRecording(false, false, true, true, PlayerCancellationToken);
          var after = LastNcResultCompletion;
          // A completion counts only if finishing produced a new LastNcResultCompletion object;
          // the same reference means nothing new completed.
          completion = ReferenceEquals(before, after) ? null : after;
        }
        var directory = resultDirectory ?? ResolveCurrentNcResultDirectory(completion);
        loadingReviewDirectory = directory;
        // The resolved path is discarded here. The call is made before the previous review is
        // closed, so anything it raises happens while that review is still open.
        PathPolicy.Current.Resolve(directory, NcResultRecorder.DatabaseFileName, PathAccess.Read);
        // The previous directory is captured before closing, for the switch message.
        var previousDirectory = ncResultReview?.Directory;
        CloseNcResultReviewCore(messageProgress);
        if (completion?.ResultDirectory != null) {
          // Summary of the luggage archive outcome; for example Archived with 1200 rows gives the
          // prefix, 1200 in the row-count format, and the suffix.
          var luggageText = completion.Luggage switch {
            NcLuggageArchiveOutcome.Archived =>
              $"{Localize.NcResultLuggage_Archived_Prefix}{completion.LuggageRows.ToString(Localize.NcResult_RowCountFormat)}{Localize.NcResult_RowCountSuffix}",
            NcLuggageArchiveOutcome.Skipped => Localize.NcResultLuggage_Skipped,
            NcLuggageArchiveOutcome.Failed => Localize.NcResultLuggage_ArchiveFailed,
            _ => Localize.NcResultLuggage_Unknown,
          };
          if (progress != null) {
            MessageUtil.SystemProgressFmt(progress,
              Localize.NcResultRecording_Stopped,
              FormattableStringFactory.Create(Localize.NcResultRecording_Stopped_Fmt,
                completion.ResultDirectory, completion.Counts.Steps,
                completion.IsFinalized ? Localize.NcResult_Finalized : Localize.NcResult_NotFinalized,
                luggageText),
              null);
          }
        }
        if (previousDirectory != null && progress != null) {
          MessageUtil.SystemProgressFmt(progress,
            Localize.NcResultReview_Switch,
            FormattableStringFactory.Create(Localize.NcResultReview_Switch_Fmt,
              previousDirectory, directory),
            null);
        }
        var stopwatch = Stopwatch.StartNew();
        try {
          var dbPath = PathPolicy.Current.Resolve(directory, NcResultRecorder.DatabaseFileName, PathAccess.Read);
          // Migration can change the database location, so the path is resolved again.
          if (NcResultFolders.MigrateIfLegacy(dbPath)) {
            dbPath = PathPolicy.Current.Resolve(directory, NcResultRecorder.DatabaseFileName, PathAccess.Read);
          }
          var review = new NcResultReview(directory, SqliteNcResultStorage.OpenRead(dbPath));
          // The review is stored before prepare and replay run. If a later step fails,
          // AbortNcResultReviewOpen takes it down again.
          ncResultReview = review;
          WarnIfIncomplete(review, progress);
          PrepareNcResultReview(review, progress);
          // Replay stops when either the review token or the background-amends token is cancelled;
          // the linked source is disposed afterwards.
          using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                   GetNcResultReviewCancellationToken(), backgroundAmendsCancellation.Token)) {
            ReplayNcResultReview(review, cancellation.Token, progress);
          }
          FinishNcResultReviewLoad(review, progress);
          // The duration covers the span from database resolution to the end of the load, not the
          // message formatting that follows.
          review.OpenDuration = stopwatch.Elapsed;
          OnNcResultReviewLoaded();
          RefreshDrawing();
          // Not finalized gives NotFinalized. Finalized with PlayCompleted explicitly false gives
          // PlayIncomplete. Finalized with PlayCompleted true or null gives Finalized.
          var completionText = review.Meta.Finalized
            ? (review.Meta.PlayCompleted == false
              ? Localize.NcResult_PlayIncomplete
              : Localize.NcResult_Finalized)
            : Localize.NcResult_NotFinalized;
          // The coloured wording applies only to the Loaded state with WctColoured set.
          var wctText = review.WctState switch {
            NcResultWctState.Loaded => review.WctColoured
              ? Localize.NcResultWct_LoadedColoured
              : Localize.NcResultWct_Loaded,
            NcResultWctState.Missing => Localize.NcResultWct_Missing,
            NcResultWctState.Mismatch => Localize.NcResultWct_Mismatch,
            NcResultWctState.Failed => Localize.NcResult_LoadFailed,
            _ => Localize.NcResult_StateNone,
          };
          // A missing LuggageMeta or RowCount reads as 0 rows.
          var luggageStateText = review.LuggageState switch {
            NcResultLuggageState.Loaded =>
              $"{Localize.NcResultLuggage_Loaded_Prefix}{(review.LuggageMeta?.RowCount).GetValueOrDefault().ToString(Localize.NcResult_RowCountFormat)}{Localize.NcResult_RowCountSuffix}",
            NcResultLuggageState.Incomplete => Localize.NcResultLuggage_Incomplete,
            NcResultLuggageState.Mismatch => Localize.NcResultLuggage_Mismatch,
            NcResultLuggageState.Failed => Localize.NcResult_LoadFailed,
            _ => Localize.NcResult_StateNone,
          };
          if (progress != null) {
            MessageUtil.SystemSuccessFmt(progress,
              Localize.NcResultReview_Opened,
              FormattableStringFactory.Create(Localize.NcResultReview_Opened_Fmt,
                directory, review.StepCount, review.PositionCount, review.PieceCount,
                review.BriefCount, completionText, wctText, luggageStateText,
                review.OpenDuration.TotalSeconds),
              null);
          }
          return true;
        } catch (OperationCanceledException) {
          AbortNcResultReviewOpen(progress);
          if (progress != null) {
            MessageUtil.SystemWarningFmt(progress,
              Localize.NcResultReview_OpenCanceled,
              FormattableStringFactory.Create(Localize.NcResultReview_OpenCanceled_Fmt, directory),
              null);
          }
          return false;
        } catch (Exception ex) {
          AbortNcResultReviewOpen(progress);
          if (progress != null) {
            MessageUtil.SystemErrorFmt(progress,
              Localize.NcResultReview_OpenFailed,
              FormattableStringFactory.Create(Localize.NcResultReview_OpenFailed_Fmt,
                directory, ex.Message),
              ex);
          }
          throw;
        }
      } finally {
        // Cleared on every path: success, cancellation or exception.
        loadingReviewDirectory = null;
      }
    }
  }

  public bool CloseNcResultReview(IProgress<IMessage>? messageProgress = null) {
    var session = MachiningSession;
    var progress = messageProgress ?? session?.ShellProgress;
    // With nothing open, this warns and returns false before any thread or refusal check.
    if (PeekOpenNcResultReview() == null) {
      if (progress != null) {
        MessageUtil.SystemWarning(progress,
          Localize.Close_NcResultReview,
          Localize.CloseNcResultReview_NothingOpen);
      }
      return false;
    }
    if (session?.IsRunningNcLinesOnThisThread == true) {
      if (progress != null) {
        MessageUtil.SystemError(
          progress, Localize.Close_NcResultReview,
          Localize.OpenNcResultReview_Refused_MultipleThread);
      }
      return false;
    }
    if (BlockIfNcResultReviewOpen(session, progress)) {
      return false;
    }
    // The direct path calls the close core without taking ncResultReviewLock in this method,
    // unlike the shell path below.
    if (PacePlayer.IsOnPlayerThread
        || (MachiningActRunner?.IsOnPumpThread ?? false)) {
      CloseNcResultReviewCore(messageProgress);
      return true;
    }
    if (!TryAcquireNcResultReviewHold(progress)) {
      return false;
    }
    try {
      lock (ncResultReviewLock) {
        CloseNcResultReviewCore(messageProgress);
      }
    } finally {
      ReleaseNcResultReviewHold();
    }
    return true;
  }

  private bool BlockIfNcResultReviewOpen(MachiningSession? session, IProgress<IMessage>? progress) {
    // Only PlayerLocked and OtherThreadRunning map to a refusal; every other paced-play value lets
    // the call proceed.
    var refusal = GetPacedPlayRefusal(session) switch {
      MachiningSession.PacedPlayRefusal.PlayerLocked => NcResultReviewHoldRefusal.PlayerLocked,
      MachiningSession.PacedPlayRefusal.OtherThreadRunning => NcResultReviewHoldRefusal.OtherThreadRunning,
      _ => NcResultReviewHoldRefusal.None,
    };
    if (refusal == NcResultReviewHoldRefusal.None) {
      return false;
    }
    ReportHoldRefusal(refusal, progress);
    return true;
  }

  private void ReportHoldRefusal(
    NcResultReviewHoldRefusal refusal, IProgress<IMessage>? progress) {
    // Each refusal goes to the progress when one is given, otherwise to Logger as a log template
    // with the reason as its argument. None and unknown values report nothing.
    switch (refusal) {
      case NcResultReviewHoldRefusal.PlayerLocked:
        if (progress != null) {
          MessageUtil.SystemError(progress,
            Localize.NcResultReviewHold_PlayerLocked,
            Localize.OpenNcResultReview_Refused_SubPlayerLocked);
          return;
        }
        Logger?.LogError(Localize.NcResultReviewHold_PlayerLocked_Log,
          Localize.OpenNcResultReview_Refused_SubPlayerLocked);
        return;
      case NcResultReviewHoldRefusal.OtherThreadRunning:
        if (progress != null) {
          MessageUtil.SystemError(progress,
            Localize.NcResultReviewHold_OtherThreadRunning,
            Localize.OpenNcResultReview_Refused_OtherThreadRunning);
          return;
        }
        Logger?.LogError(Localize.NcResultReviewHold_OtherThreadRunning_Log,
          Localize.OpenNcResultReview_Refused_OtherThreadRunning);
        return;
      case NcResultReviewHoldRefusal.PlayingActOffPlayerThread:
        if (progress != null) {
          MessageUtil.SystemError(progress,
            Localize.NcResultReviewHold_PlayingOffPlayerThread,
            Localize.OpenNcResultReview_Refused_PlayingOffPlayerThread);
          return;
        }
        Logger?.LogError(Localize.NcResultReviewHold_PlayingOffPlayerThread_Log,
          Localize.OpenNcResultReview_Refused_PlayingOffPlayerThread);
        return;
      case NcResultReviewHoldRefusal.TeardownInFlight:
        if (progress != null) {
          MessageUtil.SystemError(progress,
            Localize.NcResultReviewHold_Teardown,
            Localize.OpenNcResultReview_Refused_Teardown);
          return;
        }
        Logger?.LogError(Localize.NcResultReviewHold_Teardown_Log,
          Localize.OpenNcResultReview_Refused_Teardown);
        return;
      default:
        return;
    }
  }

  /// <summary>
  /// Take the open review away, dispose it and raise the change event.
  /// </summary>
  private void TeardownNcResultReviewCore() {
    NcResultReview? toDispose;
    // The review is swapped out under the lock. Dispose and the event run after the lock is
    // released, so handlers do not run while it is held.
    lock (ncResultReviewLock) {
      toDispose = ncResultReview;
      ncResultReview = null;
      // The per-review step-variable warnings are forgotten, so the next review can warn again.
      reviewWarnedStepVariableKeys.Clear();
    }
    // With no review open there is no dispose, no count increment and no event.
    if (toDispose == null) {
      return;
    }
    toDispose.Dispose();
    Interlocked.Increment(ref ncResultReviewCloseCount);
    // Kept for ReportNcResultReviewClosed to report later.
    closedReviewDirectory = toDispose.Directory;
    ncResultReviewChanged?.Invoke();
  }

  private void ReportNcResultReviewClosed(IProgress<IMessage>? progress) {
    var closedDirectory = closedReviewDirectory;
    // Read-and-clear, so each close is reported at most once.
    closedReviewDirectory = null;
    if (closedDirectory != null && progress != null) {
      MessageUtil.SystemProgressFmt(progress,
        Localize.NcResultReview_Closed,
        FormattableStringFactory.Create(Localize.NcResultReview_Closed_Fmt, closedDirectory),
        null);
    }
  }

  private void AbortNcResultReviewOpen(IProgress<IMessage>? progress) {
    // Waits for queued acts, then resets the meshed geometry and the runner state before dropping
    // the half-loaded review.
    MachiningActRunner?.WaitAll();
    WorkpieceService?.ResetMeshedGeom();
    MachiningActRunner?.ResetStateAndClStrip(StepDiagnosticProgress, progress);
    TeardownNcResultReviewCore();
    // Cleared so that a failed open is not later reported as a normal close.
    closedReviewDirectory = null;
  }

  /// <summary>
  /// Resolve an explicit result directory against the project and require
  /// its result database to exist.
  /// </summary>
  private string ResolveNcResultRoot(string relResultDirectory) {
    var directory = NormalizeDirectory(ResolvePath(relResultDirectory, PathAccess.Read));
    // A path the policy cannot resolve, or a database file that does not exist, both give
    // FileNotFoundException carrying the combined path.
    if (!PathPolicy.Current.TryResolve(directory, NcResultRecorder.DatabaseFileName,
          PathAccess.Read, out var dbPath, out _)
        || !File.Exists(dbPath)) {
      throw new FileNotFoundException(
        $"{Localize.NcResultReview_NotFound_Prefix}{directory}{Localize.NcResultReview_NotFound_Middle}{NcResultRecorder.DatabaseFileName}{Localize.NcResultReview_NotFound_Suffix}",
        Path.Combine(directory, NcResultRecorder.DatabaseFileName));
    }
    return directory;
  }

  /// <summary>
  /// The just-finalized recording when its database exists, else the first
  /// entry of the project's result list.
  /// </summary>
  private string ResolveCurrentNcResultDirectory(NcResultCompletion? completion) {
    // A finalized completion whose database exists is preferred. Otherwise the first
    // ListNcResults(null) entry that has a database is used, and with none there is
    // InvalidOperationException. These existence checks use Path.Combine, not the path policy.
    if (completion != null && completion.IsFinalized) {
      var directory = completion.ResultDirectory;
      if (directory != null
          && File.Exists(Path.Combine(directory, NcResultRecorder.DatabaseFileName))) {
        return NormalizeDirectory(directory);
      }
    }
    var entry = ListNcResults(null).FirstOrDefault(
      candidate => File.Exists(Path.Combine(candidate.Directory, NcResultRecorder.DatabaseFileName)));
    if (entry is null) {
      throw new InvalidOperationException(Localize.NcResultReview_NoResult);
    }
    return NormalizeDirectory(entry.Directory);
  }

  /// <summary>
  /// Gives a full path without trailing separators, so "run1\" and "run1" resolve to the same
  /// string for comparison.
  /// </summary>
  private static string NormalizeDirectory(string directory) {
    return Path.GetFullPath(directory).TrimEnd(
      Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
  }

  /// <summary>
  /// Not finalized warns NotFinalized. Finalized with PlayCompleted false warns PlayIncomplete. A
  /// null PlayCompleted warns nothing.
  /// </summary>
  private static void WarnIfIncomplete(NcResultReview review, IProgress<IMessage>? progress) {
    var meta = review.Meta;
    if (!meta.Finalized) {
      if (progress != null) {
        MessageUtil.SystemWarningFmt(progress,
          Localize.NcResultReview_NotFinalized,
          FormattableStringFactory.Create(Localize.NcResultReview_NotFinalized_Fmt, review.Directory),
          null);
      }
    } else if (meta.PlayCompleted == false && progress != null) {
      MessageUtil.SystemWarningFmt(progress,
        Localize.NcResultReview_PlayIncomplete,
        FormattableStringFactory.Create(Localize.NcResultReview_PlayIncomplete_Fmt, review.Directory),
        null);
    }
  }
}
