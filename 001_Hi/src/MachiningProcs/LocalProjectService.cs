/*
 * Records NC run results into per-run result folders and later amends the finished result
 * databases when step data changes. BeginNcResultRecording sets recordingTemplate and attaches an
 * NcResultRecorder to the ClStrip pose event, the syntax-piece and NC-file events, and the act
 * runner's result sink. FinishNcResultRecording detaches that recorder, waits for act results,
 * completes it, and queues a PendingNcResultAmend covering the recorded step span.
 * MarkStepsChanged and NoteNcResultTrackingChanged mark those pendings dirty, and
 * AmendPendingResultsCore writes the dirty parts into the SQLite step and luggage stores.
 * ncResultRecordingLock guards the recorder fields, and starts and ends are moved to the player or
 * running thread after act results are drained.
 */
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.CutterLocations.ClStrips;
using Hi.MachiningSteps;
using Hi.NcMech.Workpieces;
using Hi.NcParsers.Syntaxs;
using Hi.SqliteUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Hi.MachiningProcs
{
    public partial class LocalProjectService : IProjectService, IMachiningProjectGetter, IMachiningService,
        Hi.Machining.MachiningEquipmentUtils.IGetMachiningEquipment, IStepPropertyAccessHost, IDisposable {
        /// <summary>
        /// Returns true only when no checked condition blocks the run. The session must not be
        /// running NC lines or playing acts off the player thread, no session or host teardown may
        /// be in flight, and no one-shot play may run while a session is open. Otherwise it returns
        /// false through the matching Report helper. The other-thread check comes first, so it wins
        /// when a teardown is also in flight.
        /// </summary>
        private bool ValidateCanRun(string operation, IProgress<IMessage> progress) {
            MachiningSession session = MachiningSession;
            if (session != null) {
                if (session.IsRunningNcLinesOnOtherThreads || session.IsPlayingActOffThePlayerThread)
                    return ReportRunningOnOtherThread(operation, progress);
                if (session.IsSessionTeardownInFlight)
                    return ReportTeardownInFlight(operation, progress);
            }
            if (IsHostTeardownInFlight)
                return ReportTeardownInFlight(operation, progress);
            // Rejects only while a one-shot play runs and IsSessionOpen() is true.
            return !PacePlayer.IsRunningOneShot || !IsSessionOpen() || ReportOneShotRunning(operation, progress);
        }

        /// <summary>
        /// Each Report helper sends its message to the given progress and falls back to
        /// ReportSystemError when progress is null. Each returns false, so callers such as
        /// ValidateCanRun can return the call directly as their refusal.
        /// </summary>
        private bool ReportRunningOnOtherThread(string operation, IProgress<IMessage> progress) {
            if (progress != null)
                MessageUtil.SystemErrorFmt(progress, ala.atx.act(), FormattableStringFactory.Create(ala.atx.acU(), operation), null);
            else
                ReportSystemError(ala.atx.act(), operation, false);
            return false;
        }

        private bool ReportTeardownInFlight(string operation, IProgress<IMessage> progress) {
            if (progress != null)
                MessageUtil.SystemErrorFmt(progress, ala.atx.acu(), FormattableStringFactory.Create(ala.atx.acV(), operation), null);
            else
                ReportSystemError(ala.atx.acu(), operation, false);
            return false;
        }

        private bool ReportOneShotRunning(string operation, IProgress<IMessage> progress) {
            if (progress != null)
                MessageUtil.SystemErrorFmt(progress, ala.atx.acv(), FormattableStringFactory.Create(ala.atx.acW(), operation), null);
            else
                ReportSystemError(ala.atx.acv(), operation, false);
            return false;
        }

        private bool ReportRejected(string operation, IProgress<IMessage> progress) {
            if (progress != null)
                MessageUtil.SystemErrorFmt(progress, ala.atx.acw(), FormattableStringFactory.Create(ala.atx.acX(), operation), null);
            else
                ReportSystemError(ala.atx.acw(), operation, false);
            return false;
        }

        /// <summary>
        /// Unlike the error helpers, this one sends a warning to progress and passes true to
        /// ReportSystemError on the fallback path. It still returns false.
        /// </summary>
        private bool WarnSkipped(string operation, IProgress<IMessage> progress) {
            if (progress != null)
                MessageUtil.SystemWarningFmt(progress, ala.atx.acx(), FormattableStringFactory.Create(ala.atx.acY(), operation), null);
            else
                ReportSystemError(ala.atx.acx(), operation, true);
            return false;
        }

        /// <summary>
        /// Picks one of three messages. A stored recomputeFailure comes first, then a nonzero aEm,
        /// then a plain timeout. Only the progress path puts the timeout seconds and failure text
        /// into the message.
        /// </summary>
        private bool ReportRecomputeTimeout(string operation, IProgress<IMessage> progress) {
            double timeoutSeconds = RecomputePacePointTimeout.TotalSeconds;
            // Read once with Volatile.Read so both branches below use the same latest value, even
            // if another thread writes recomputeFailure in between.
            string failure = Volatile.Read(ref recomputeFailure);
            if (progress == null) {
                ReportSystemError(failure != null ? ala.atx.acz() : Volatile.Read(ref aEm) != 0 ? ala.atx.acZ() : ala.atx.acy(), operation, false);
                return false;
            }
            if (failure != null)
                MessageUtil.SystemErrorFmt(progress, ala.atx.acz(), FormattableStringFactory.Create(ala.atx.aDA(), operation, timeoutSeconds, failure), null);
            else if (Volatile.Read(ref aEm) != 0)
                MessageUtil.SystemErrorFmt(progress, ala.atx.acZ(), FormattableStringFactory.Create(ala.atx.aDa(), operation, timeoutSeconds), null);
            else
                MessageUtil.SystemErrorFmt(progress, ala.atx.acy(), FormattableStringFactory.Create(ala.atx.aDB(), operation, timeoutSeconds), null);
            return false;
        }

        /// <summary>
        /// Called by WriteMeshedGeom with the target path just before the workpiece geometry is
        /// written.
        /// </summary>
        internal Action<string> MeshedGeomWriting {
            get { return meshedGeomWriting; }
            set { meshedGeomWriting = value; }
        }

        /// <summary>
        /// Called before act results are awaited: with false from RunWithRecordingQuiesced and with
        /// true from CompleteRecorderCore.
        /// </summary>
        internal Action<bool> WaitingForActs {
            get { return waitingForActs; }
            set { waitingForActs = value; }
        }

        /// <summary>
        /// Tests recordingTemplate, not the recorder. It therefore stays true during a restart,
        /// when FinishNcResultRecording runs with keepTemplate and the recorder is briefly null.
        /// </summary>
        public bool IsNcResultRecording {
            get {
                lock (ncResultRecordingLock) {
                    return recordingTemplate != null;
                }
            }
        }

        /// <summary>
        /// Null when no recording is active. It is also null while a recorder is being completed,
        /// because FinishNcResultRecording clears this field before completion starts.
        /// </summary>
        public NcResultRecorder NcResultRecorder {
            get {
                lock (ncResultRecordingLock) {
                    return ncResultRecorder;
                }
            }
        }

        /// <summary>
        /// Set by CompleteRecorderCore after a recorder completes. A recorder discarded as empty
        /// returns early and leaves the previous value in place.
        /// </summary>
        public NcResultCompletion LastNcResultCompletion {
            get {
                lock (ncResultRecordingLock) {
                    return lastNcResultCompletion;
                }
            }
        }

        /// <summary>
        /// On the player thread, or on a thread running NC lines, the start runs in place once acts
        /// are drained. From other threads it either takes the locked fast path or moves to the
        /// player thread.
        /// </summary>
        public void BeginNcResultRecording(string relDirectoryTemplate) {
            if (!IsOnRunningThread) {
                // Fast path: with no recording active, the start happens directly under ncResultRecordingLock
                // without a thread hop. The check is repeated inside the lock because another
                // caller may have started recording meanwhile.
                if (Volatile.Read(ref recordingTemplate) == null) {
                    lock (ncResultRecordingLock) {
                        if (recordingTemplate == null) {
                            StartNcResultRecording(relDirectoryTemplate);
                            return;
                        }
                    }
                }
                // Reached when a recording is already active, so starting means finishing the old
                // one first. That work moves to the player thread, and this call blocks until it
                // is done.
                InvokeOnPlayerThread(ala.atx.aDb(), () => RunWithRecordingQuiesced(() => StartNcResultRecording(relDirectoryTemplate)));
                return;
            }
            RunWithRecordingQuiesced(() => StartNcResultRecording(relDirectoryTemplate));
        }

        /// <summary>
        /// Throws before any state changes when the project has no base directory or when an NC
        /// result review is open on the relevant folder.
        /// </summary>
        private void StartNcResultRecording(string relDirectoryTemplate) {
            if (MachiningProject?.BaseDirectory == null)
                throw new InvalidOperationException(ala.atx.aDC());
            ThrowIfNcResultReviewOpen(ala.atx.aDc());
            // A blank template falls back to the recorder's default; any other template is
            // trimmed, so "  runs/x  " becomes "runs/x".
            string template = string.IsNullOrWhiteSpace(relDirectoryTemplate) ? NcResultRecorder.DefaultRelDirectoryTemplate : relDirectoryTemplate.Trim();
            // ParentOfNcResultTemplate throws for a parent that contains a template token, so a
            // bad template fails before the current recording is touched.
            string parent = ParentOfNcResultTemplate(template);
            bool started = false;
            // If finishing the old recording or the checks throw, the finally leaves recordingTemplate null, so
            // a failed start ends up "not recording", not half-started.
            try {
                if (recordingTemplate != null)
                    FinishNcResultRecording(false, false, true, true, PlayerCancellationToken, true);
                // Only reports unfinished result folders already present in the parent directory;
                // it catches its own failures and does not stop the start.
                ReportExistingResults(AdjustRootedParent(template, parent));
                recordingTemplate = template;
                started = true;
            } finally {
                if (!started)
                    recordingTemplate = null;
            }
            // Cleared for each new recording so the first completion in it may keep an empty
            // result again.
            recordingProducedResult = false;
            // Must follow the recordingTemplate assignment because the new recorder is built from recordingTemplate.
            AttachRecorder();
            ShellProgress shellProgress = ShellProgress;
            if (shellProgress == null)
                return;
            // Announces the template that is now being recorded, when a shell progress sink
            // exists.
            MessageUtil.SystemProgressFmt(shellProgress, ala.atx.aDD(), FormattableStringFactory.Create(ala.atx.aDd(), template), null);
        }

        /// <summary>
        /// Off the running thread, this warns and returns when nothing is recording; otherwise the
        /// end moves to the player thread. On the running thread the core always runs, recording or
        /// not.
        /// </summary>
        public void EndNcResultRecording() {
            if (IsOnRunningThread) {
                EndNcResultRecordingOnRunningThread();
                return;
            }
            if (Volatile.Read(ref recordingTemplate) == null) {
                WarnNotRecording();
                return;
            }
            InvokeOnPlayerThread(ala.atx.aDE(), EndNcResultRecordingOnRunningThread);
        }

        /// <summary>
        /// Silent when no shell progress sink is attached.
        /// </summary>
        private void WarnNotRecording() {
            ShellProgress shellProgress = ShellProgress;
            if (shellProgress == null)
                return;
            MessageUtil.SystemWarning(shellProgress, ala.atx.aDe(), ala.atx.aDF(), null);
        }

        /// <summary>
        /// True on the player thread, or on a thread where the current session is running NC lines.
        /// It is false when there is no session.
        /// </summary>
        private bool IsOnRunningThread {
            get {
                if (!PacePlayer.IsOnPlayerThread)
                    return MachiningSession?.IsRunningNcLinesOnThisThread ?? false;
                return true;
            }
        }

        private void EndNcResultRecordingOnRunningThread() {
            RunWithRecordingQuiesced(EndNcResultRecordingCore);
        }

        /// <summary>
        /// Runs the action under ncResultRecordingLock only once act results are drained. Whether recording is on is
        /// sampled outside the lock, and the wait also happens outside it, so waiting never holds
        /// ncResultRecordingLock. If recording starts between the sample and the lock, the loop goes round again and
        /// waits first. A failing WaitAll is swallowed so the action still runs.
        /// </summary>
        private void RunWithRecordingQuiesced(Action action) {
            while (true) {
                bool recording = Volatile.Read(ref recordingTemplate) != null;
                if (recording) {
                    WaitingForActs?.Invoke(false);
                    try {
                        MachiningActRunner?.WaitAll();
                    } catch (Exception) {
                    }
                }
                lock (ncResultRecordingLock) {
                    if (recording || recordingTemplate == null) {
                        action();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks on RunOnPlayerAsync with GetAwaiter().GetResult, so the caller waits for the
        /// action. An exception from the action is rethrown to the caller unwrapped.
        /// </summary>
        private void InvokeOnPlayerThread(string operation, Action action) {
            RunOnPlayerAsync(operation, progress => { action(); return true; }, null, false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// With no directory given, this lists the parent of the default template. An unresolvable
        /// directory gives an empty list. The live recording directory is passed so Enumerate can
        /// tell that folder apart.
        /// </summary>
        public IReadOnlyList<NcResultEntry> ListNcResults(string relResultsDirectory = null) {
            string recordingDirectory;
            lock (ncResultRecordingLock) {
                recordingDirectory = ncResultRecorder?.ResultDirectory;
            }
            if (!TryResolvePath(relResultsDirectory ?? ParentOfNcResultTemplate(NcResultRecorder.DefaultRelDirectoryTemplate), PathAccess.Read, ShellProgress, out string resultsDirectory))
                return new List<NcResultEntry>();
            return NcResultFolders.Enumerate(resultsDirectory, recordingDirectory);
        }

        /// <summary>
        /// Blank names throw. The resolved path is trimmed of a trailing separator before
        /// comparison, so "r/run1/" and "r/run1" match.
        /// </summary>
        public NcResultFolderState ReadNcResult(string relResultDirectory) {
            if (string.IsNullOrWhiteSpace(relResultDirectory))
                throw new ArgumentException(ala.atx.aDG(), ala.atx.aDg());
            string directory = Path.TrimEndingDirectorySeparator(ResolvePath(relResultDirectory.Trim(), PathAccess.Read));
            // Read without the lock; Volatile.Read makes the latest recorder reference visible.
            string recordingDirectory = Volatile.Read(ref ncResultRecorder)?.ResultDirectory;
            string finishingDirectory = finishingNcResultRecorder?.ResultDirectory;
            // A folder whose recorder is still being completed through finishingNcResultRecorder
            // also counts as recording.
            bool isRecording = NcResultFolders.IsSameFolder(recordingDirectory, directory) || NcResultFolders.IsSameFolder(finishingDirectory, directory);
            bool isReviewing = NcResultFolders.IsSameFolder(ncResultReview?.Directory, directory);
            bool exists = System.IO.Directory.Exists(directory);
            // The entry is read only for an existing folder that is not being recorded, so a
            // folder still being written is not parsed.
            NcResultEntry entry = exists && !isRecording ? NcResultFolders.ReadEntry(directory, false) : null;
            return new NcResultFolderState(directory, exists, isRecording, isReviewing, entry);
        }

        /// <summary>
        /// Refuses to delete the folder being recorded or reviewed, and drops pending amends for
        /// the deleted database. Null throws; the return value is whatever NcResultFolders.Delete
        /// reports.
        /// </summary>
        public bool DeleteNcResult(string relResultDirectory) {
            if (relResultDirectory == null)
                throw new ArgumentNullException(ala.atx.aDg());
            // Trailing separators are dropped so the comparisons below match paths written with or
            // without a final slash.
            string directory = ResolvePath(relResultDirectory, PathAccess.Write).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string databasePath = Path.Combine(directory, NcResultRecorder.DatabaseFileName);
            string resolvedDatabasePath = null;
            PathRefusal refusal = default;
            // Checked and deleted under ncResultRecordingLock so a recording cannot start on this folder between the
            // check and the delete.
            lock (ncResultRecordingLock) {
                string recordingDirectory = ncResultRecorder?.ResultDirectory;
                if (recordingDirectory != null && string.Equals(Path.GetFullPath(recordingDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), directory, NcResultFolders.PathComparison))
                    throw new InvalidOperationException(string.Concat(ala.atx.mD(), directory, ala.atx.aDH()));
                string reviewingDirectory = ncResultReview?.Directory;
                if (reviewingDirectory != null && string.Equals(Path.GetFullPath(reviewingDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), directory, NcResultFolders.PathComparison))
                    throw new InvalidOperationException(string.Concat(ala.atx.mD(), directory, ala.atx.aDh()));
                try {
                    bool deleted = NcResultFolders.Delete(directory);
                    // Amends queued for this database would otherwise try to open a file that no
                    // longer exists.
                    ForgetPendingAmends(databasePath);
                    return deleted;
                } catch {
                    // After a failed delete, pending amends are dropped only when the database
                    // file cannot be resolved or no longer exists. If it survived, its amends stay
                    // queued. The original exception is then rethrown.
                    if (!PathPolicy.Current.TryResolve(directory, NcResultRecorder.DatabaseFileName, PathAccess.Read, out resolvedDatabasePath, out refusal) || !File.Exists(resolvedDatabasePath))
                        ForgetPendingAmends(databasePath);
                    throw;
                }
            }
        }

        /// <summary>
        /// Compares full paths with NcResultFolders.PathComparison, so relative and absolute forms
        /// of the same database match.
        /// </summary>
        private void ForgetPendingAmends(string databasePath) {
            string fullPath = Path.GetFullPath(databasePath);
            pendingAmends.RemoveAll(pending => string.Equals(Path.GetFullPath(pending.DatabasePath), fullPath, NcResultFolders.PathComparison));
        }

        /// <summary>
        /// Returns 0 when the directory cannot be resolved for writing. Otherwise it returns the
        /// DeleteOrphans count, and the live recording directory is passed along to it.
        /// </summary>
        public int DeleteOrphanNcResults(string relResultsDirectory = null) {
            string recordingDirectory;
            lock (ncResultRecordingLock) {
                recordingDirectory = ncResultRecorder?.ResultDirectory;
            }
            if (!TryResolvePath(relResultsDirectory ?? ParentOfNcResultTemplate(NcResultRecorder.DefaultRelDirectoryTemplate), PathAccess.Write, ShellProgress, out string resultsDirectory))
                return 0;
            return NcResultFolders.DeleteOrphans(resultsDirectory, ShellProgress, recordingDirectory);
        }

        /// <summary>
        /// Finishes with keepIfEmpty and writeOutputs both true and with recordingTemplate cleared.
        /// Failures become shell warnings through RunGuarded.
        /// </summary>
        internal void StopNcResultRecording(bool interrupted, bool cancelled, CancellationToken cancellationToken) {
            RunGuarded(ala.atx.aDI(), () => FinishNcResultRecording(interrupted, cancelled, true, true, cancellationToken));
        }

        /// <summary>
        /// The wrappers below run their work through RunGuarded, so a failure in tracking upkeep is
        /// shown as a warning instead of reaching the caller.
        /// </summary>
        internal void ResetNcResultTracking() {
            RunGuarded(ala.atx.aDi(), RestartNcResultRecording);
        }

        internal void ReleaseNcResultTracking() {
            RunGuarded(ala.atx.aDJ(), StopAmendsAndInterruptRecording);
        }

        private void RefreshNcResultTracking() {
            RunGuarded(ala.atx.aDj(), NoteNcResultPlayEnded);
        }

        /// <summary>
        /// The flag makes later FinishNcResultRecording calls skip their amend pass. Cancel stops a
        /// pass already running through the linked token. Nothing in this file resets either of
        /// them.
        /// </summary>
        private void CancelBackgroundAmends() {
            backgroundAmendsCancelled = true;
            backgroundAmendsCancellation.Cancel();
        }

        private void FlushNcResultTracking() {
            RunGuarded(ala.atx.aDK(), AmendPendingResultsNow);
        }

        /// <summary>
        /// Swallows the action's exception after warning about it. A failure while warning is
        /// swallowed too, so this method does not throw.
        /// </summary>
        private void RunGuarded(string operation, Action action) {
            try {
                action();
            } catch (Exception ex) {
                try {
                    ShellProgress shellProgress = ShellProgress;
                    if (shellProgress != null)
                        MessageUtil.SystemWarningFmt(shellProgress, ala.atx.aDk(), FormattableStringFactory.Create(ala.atx.aDL(), operation, ex.Message), ex);
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// finishingNcResultRecorder takes the recorder before ncResultRecorder is cleared, so ReadNcResult still treats the folder as
        /// recording while it is being completed. keepTemplate leaves recordingTemplate set so a restart does not
        /// report "not recording" in between.
        /// </summary>
        private void FinishNcResultRecording(bool interrupted, bool cancelled, bool keepIfEmpty, bool writeOutputs, CancellationToken cancellationToken, bool keepTemplate = false) {
            // The recorder is copied into finishingNcResultRecorder before the field is cleared,
            // so readers see it in at least one of the two fields throughout.
            NcResultRecorder recorder = ncResultRecorder;
            if (recorder != null)
                finishingNcResultRecorder = recorder;
            Volatile.Write(ref ncResultRecorder, null);
            if (!keepTemplate)
                recordingTemplate = null;
            // Once a completion in this recording has produced a result directory (recordingProducedResult), later
            // empty recorders are discarded even when keepIfEmpty is asked for.
            if (recorder != null)
                CompleteRecorder(recorder, interrupted, cancelled, keepIfEmpty && !recordingProducedResult, writeOutputs);
            // After CancelBackgroundAmends, no amend pass starts and no pending notice is shown.
            if (backgroundAmendsCancelled)
                return;
            // An interrupted finish skips amending. It only tells the shell that some amends are
            // still queued.
            if (interrupted) {
                if (pendingAmends.Exists(HasPendingAmends)) {
                    ShellProgress shellProgress = ShellProgress;
                    if (shellProgress == null)
                        return;
                    MessageUtil.SystemProgress(shellProgress, ala.atx.aDl(), ala.atx.aDM(), null);
                }
                return;
            }
            AmendPendingResults(cancellationToken);
        }

        /// <summary>
        /// A pending has work when actual times are due or when any step-brief or luggage range is
        /// still queued.
        /// </summary>
        private static bool HasPendingAmends(PendingNcResultAmend pending) {
            return pending.ActualTimesDue || pending.StepBriefRanges.Count > 0 || pending.LuggageRanges.Count > 0;
        }

        /// <summary>
        /// Falls back to CancellationToken.None when there is no PacePlayer.
        /// </summary>
        private CancellationToken PlayerCancellationToken {
            get { return PacePlayer?.CancellationToken ?? CancellationToken.None; }
        }

        /// <summary>
        /// The finally clears finishingNcResultRecorder even when completion throws, so
        /// ReadNcResult stops treating that folder as recording.
        /// </summary>
        private NcResultCompletion CompleteRecorder(NcResultRecorder recorder, bool interrupted, bool cancelled, bool keepIfEmpty, bool writeOutputs) {
            try {
                return CompleteRecorderCore(recorder, interrupted, cancelled, keepIfEmpty, writeOutputs);
            } finally {
                finishingNcResultRecorder = null;
            }
        }

        private NcResultCompletion CompleteRecorderCore(NcResultRecorder recorder, bool interrupted, bool cancelled, bool keepIfEmpty, bool writeOutputs) {
            // Acts are drained first so every result already produced reaches the recorder before
            // it is detached. A WaitAll failure becomes a warning, and completion goes on.
            WaitingForActs?.Invoke(true);
            try {
                MachiningActRunner?.WaitAll();
            } catch (Exception ex) {
                ShellProgress shellProgress = ShellProgress;
                if (shellProgress != null)
                    MessageUtil.SystemWarningFmt(shellProgress, ala.atx.aDm(), FormattableStringFactory.Create(ala.atx.aDN(), ex.Message), ex);
            }
            // Detaching before Complete stops new pose, syntax and play-end events from reaching a
            // recorder that is being closed.
            DetachRecorder(recorder);
            // An empty recorder that is not kept is disposed and null is returned. This happens
            // before the resets below, so actualTimesChanged and changedStepRanges carry over to
            // the next recorder.
            if (recorder.IsEmpty && !keepIfEmpty) {
                recorder.Dispose();
                return null;
            }
            bool finalize;
            // A result is finalized only when the run was neither interrupted nor cancelled, no
            // step was recorded after play ended, and play was not cut short. The act pipeline
            // must also be alive, or absent.
            if (!interrupted && !cancelled && !recorder.StepRecordedSincePlayEnd && !recorder.PlayCutShort) {
                MachiningActRunner actRunner = MachiningActRunner;
                finalize = actRunner == null || !actRunner.IsPipelineDead;
            } else {
                finalize = false;
            }
            // With writeOutputs false, no geometry writer, handle collector or luggage path is
            // passed, so Complete gets only the finalize flag.
            NcResultCompletion completion = recorder.Complete(finalize,
                writeOutputs ? new Action<string>(WriteMeshedGeom) : null,
                writeOutputs ? new Func<long[]>(CollectNativeAttachmentHandles) : null,
                writeOutputs ? GetLuggageStore().DatabasePath : null);
            recorder.Dispose();
            lastNcResultCompletion = completion;
            if (completion.ResultDirectory != null)
                recordingProducedResult = true;
            // An amend is queued only for a finalized or NotFinalized completion that recorded
            // steps; FirstStepIndex below zero means no steps. Ranges changed during recording are
            // copied with includeLuggage false, so only step briefs are redone for them.
            if (completion.IsFinalized || completion.Outcome == NcResultCompletionOutcome.NotFinalized) {
                if (completion.FirstStepIndex >= 0) {
                    PendingNcResultAmend pending = new PendingNcResultAmend { DatabasePath = completion.DatabasePath, FirstStepIndex = completion.FirstStepIndex, LastStepIndex = completion.LastStepIndex, ActualTimesDue = actualTimesChanged };
                    foreach ((int begin, int end) in changedStepRanges)
                        AddDirtyRange(pending, begin, end, false);
                    pendingAmends.Add(pending);
                }
            }
            // These are consumed by this completion and reset for the next recorder.
            actualTimesChanged = false;
            changedStepRanges.Clear();
            return completion;
        }

        /// <summary>
        /// Writes nothing when there is no workpiece service or its meshed geometry is not
        /// initialized. The path is made relative to the project base directory, or to the current
        /// directory when there is no project.
        /// </summary>
        private void WriteMeshedGeom(string path) {
            WorkpieceService workpieceService = WorkpieceService;
            if (workpieceService == null || !workpieceService.IsMeshedGeomInit)
                return;
            MeshedGeomWriting?.Invoke(path);
            string baseDirectory = MachiningProject?.BaseDirectory ?? System.IO.Directory.GetCurrentDirectory();
            workpieceService.WriteMeshedGeom(Path.GetRelativePath(baseDirectory, path), CancellationToken.None, ShellProgress);
        }

        /// <summary>
        /// Returns one native handle per strip pose, in pose order. It holds the strip's clear lock
        /// for reading so poses cannot be cleared mid-copy. Returns null when there is no ClStrip.
        /// </summary>
        private long[] CollectNativeAttachmentHandles() {
            ClStrip clStrip = ClStrip;
            if (clStrip == null)
                return null;
            clStrip.StripPosesClearLock.EnterReadLock();
            try {
                int count = clStrip.StripPoses.Count;
                long[] handles = new long[count];
                for (int i = 0; i < count; i++)
                    handles[i] = clStrip.GetStripPos(i, true).NativeAttachmentHandle;
                return handles;
            } finally {
                clStrip.StripPosesClearLock.ExitReadLock();
            }
        }

        private void AttachRecorder() {
            // Built from the current recordingTemplate. The project file name without extension is
            // passed, and the default queue capacity is used.
            NcResultRecorder recorder = new NcResultRecorder(MachiningProject?.BaseDirectory, recordingTemplate, Path.GetFileNameWithoutExtension(MachiningProjectPath), ShellProgress, NcResultRecorder.DefaultQueueCapacity);
            ncResultRecorder = recorder;
            ClStrip clStrip = ClStrip;
            if (clStrip != null) {
                // The handlers are kept in recorderPosAdded and recorderPlayEnded so the same delegate instances can be
                // unsubscribed in DetachRecorder.
                recorderPosAdded = pos => recorder.NotePosAdded(pos);
                clStrip.PosAdded += recorderPosAdded;
            }
            OnSyntaxPieceRan += recorder.NoteSyntaxPieceRan;
            recorderPlayEnded = () => recorder.NotePlayEnded();
            OnNcFileRan += recorderPlayEnded;
            // Routes act results to this recorder; DetachRecorder clears it only if it still
            // points here.
            if (MachiningActRunner != null)
                MachiningActRunner.ResultSink = recorder;
        }

        /// <summary>
        /// Reverses AttachRecorder using the stored delegates. It leaves the act runner's sink
        /// alone when another recorder has replaced it.
        /// </summary>
        private void DetachRecorder(NcResultRecorder recorder) {
            if (MachiningActRunner != null && ReferenceEquals(MachiningActRunner.ResultSink, recorder))
                MachiningActRunner.ResultSink = null;
            ClStrip clStrip = ClStrip;
            if (clStrip != null && recorderPosAdded != null)
                clStrip.PosAdded -= recorderPosAdded;
            recorderPosAdded = null;
            OnSyntaxPieceRan -= recorder.NoteSyntaxPieceRan;
            if (recorderPlayEnded != null)
                OnNcFileRan -= recorderPlayEnded;
            recorderPlayEnded = null;
        }

        public static string ParentOfNcResultTemplate(string template) {
            // Backslashes are turned into slashes and trailing slashes dropped: "a\b/c/" gives
            // parent "a/b". The parent is rejected if it contains a token of the recorder's template.
            string normalized = template.Replace('\\', '/').TrimEnd('/');
            int slash = normalized.LastIndexOf('/');
            string parent = slash < 0 ? ala.atx.Cb() : normalized.Substring(0, slash);
            if (parent.Contains(NcResultRecorder.NcNameToken, StringComparison.Ordinal) || parent.Contains(NcResultRecorder.TimestampToken, StringComparison.Ordinal))
                throw new ArgumentException(ala.atx.aDn() + template + ala.atx.aDO());
            return parent;
        }

        /// <summary>
        /// Changes the parent only under a restricted PathPolicy. For template "/runs", the parent
        /// is "", and that rooted empty parent is replaced by ala.atx.JP(). For "C:/runs", the
        /// parent is "C:", and ala.atx.JP() is appended to it. Any other parent is returned
        /// unchanged.
        /// </summary>
        private static string AdjustRootedParent(string template, string parent) {
            if (!PathPolicy.Current.IsRestricted)
                return parent;
            if (parent.Length == 0) {
                if (!template.Replace('\\', '/').TrimEnd('/').StartsWith('/'))
                    return parent;
                return ala.atx.JP();
            }
            if (parent.Length != 2 || parent[1] != ':' || !char.IsAsciiLetter(parent[0]))
                return parent;
            return parent + ala.atx.JP();
        }

        /// <summary>
        /// Lists only result folders that are not finalized. Any exception, including one from path
        /// resolution, becomes a warning so the recording start goes on.
        /// </summary>
        private void ReportExistingResults(string relDirectory) {
            if (string.IsNullOrEmpty(relDirectory))
                return;
            try {
                if (!TryResolvePath(relDirectory, PathAccess.Write, ShellProgress, out string directory))
                    return;
                // Null is passed as the recording directory because the new recording has not been
                // attached yet.
                List<NcResultEntry> entries = NcResultFolders.Enumerate(directory, null).Where(entry => !entry.IsFinalized).ToList();
                if (entries.Count > 0) {
                    ShellProgress shellProgress = ShellProgress;
                    if (shellProgress != null)
                        MessageUtil.SystemProgressFmt(shellProgress, ala.atx.aDo(), FormattableStringFactory.Create(ala.atx.aDP(), entries.Count, relDirectory, string.Join(ala.atx.EZ(), entries.Select(entry => entry.NcName))), null);
                }
            } catch (Exception ex) {
                ShellProgress shellProgress = ShellProgress;
                if (shellProgress != null)
                    MessageUtil.SystemWarningFmt(shellProgress, ala.atx.aDp(), FormattableStringFactory.Create(ala.atx.aDQ(), ex.Message), ex);
            }
        }

        /// <summary>
        /// Backslashes become slashes before resolution against the project base directory.
        /// Failures are left to PathPolicy.Resolve, while TryResolvePath reports them through
        /// progress and returns false.
        /// </summary>
        internal string ResolvePath(string relPath, PathAccess access) {
            return PathPolicy.Current.Resolve(MachiningProject?.BaseDirectory, relPath.Replace('\\', '/'), access);
        }

        private bool TryResolvePath(string relPath, PathAccess access, IProgress<IMessage> progress, out string path) {
            return PathPolicy.Current.TryResolve(MachiningProject?.BaseDirectory, relPath.Replace('\\', '/'), access, progress, out path);
        }

        /// <summary>
        /// Sets the actual-times change mark under RunGuarded, so a failure only warns.
        /// </summary>
        internal void NoteNcResultTrackingChanged() {
            RunGuarded(ala.atx.aDq(), MarkActualTimesChanged);
        }

        private void MarkStepsChanged(int begin, int end) {
            // Empty or reversed ranges are ignored. The range also goes into changedStepRanges so a recorder
            // completed later gets it.
            if (end <= begin)
                return;
            // Live pendings get the range with luggage included. changedStepRanges keeps the raw
            // range for the recorder still running.
            RunGuarded(ala.atx.aDR(), () => {
                foreach (PendingNcResultAmend pending in pendingAmends)
                    AddDirtyRange(pending, begin, end);
                changedStepRanges.Add((begin, end));
            });
        }

        /// <summary>
        /// begin/end is half-open and is clipped to the pending's inclusive step span FirstStepIndex..LastStepIndex. For
        /// span 10..19, (5,12) becomes (10,12) and (25,30) is dropped.
        /// </summary>
        private static void AddDirtyRange(PendingNcResultAmend pending, int begin, int end, bool includeLuggage = true) {
            int from = Math.Max(begin, pending.FirstStepIndex);
            // LastStepIndex + 1 turns the inclusive last step into a half-open end. Span 10..19
            // therefore caps ranges at 20.
            int to = Math.Min(end, pending.LastStepIndex + 1);
            if (to <= from)
                return;
            MergeRange(pending.StepBriefRanges, from, to);
            if (includeLuggage)
                MergeRange(pending.LuggageRanges, from, to);
        }

        /// <summary>
        /// The new range is kept at index 0 and absorbs every overlapping or touching range met in
        /// order; the rest keep their order behind it. Adding (3,8) to [(0,3),(8,10)] first gives
        /// (0,8), then (0,10), so the list becomes [(0,10)].
        /// </summary>
        private static void MergeRange(List<(int, int)> ranges, int begin, int end) {
            List<(int, int)> merged = new List<(int, int)> { (begin, end) };
            foreach ((int rangeBegin, int rangeEnd) in ranges) {
                (int mergedBegin, int mergedEnd) = merged[0];
                if (rangeEnd < mergedBegin || rangeBegin > mergedEnd)
                    merged.Add((rangeBegin, rangeEnd));
                else
                    merged[0] = (Math.Min(mergedBegin, rangeBegin), Math.Max(mergedEnd, rangeEnd));
            }
            ranges.Clear();
            ranges.AddRange(merged);
        }

        /// <summary>
        /// Works through every pending in turn and stops between pendings once cancellation is
        /// requested. Pendings stay in the list even when done. Returns the number of pendings
        /// whose pass failed.
        /// </summary>
        private int AmendPendingResultsCore(CancellationToken cancellationToken, bool reportFailures = true) {
            int failures = 0;
            foreach (PendingNcResultAmend pending in pendingAmends) {
                if (!HasPendingAmends(pending))
                    continue;
                if (cancellationToken.IsCancellationRequested)
                    break;
                Stopwatch stopwatch = Stopwatch.StartNew();
                try {
                    // The step database is opened only when times or briefs are due. A
                    // luggage-only pending leaves amender null and does not touch it.
                    using (SqliteNcResultAmender amender = pending.ActualTimesDue || pending.StepBriefRanges.Count > 0 ? SqliteNcResultStorage.OpenWrite(PathPolicy.Current.Resolve(null, pending.DatabasePath, PathAccess.Write)) : null) {
                        NcResultAmendResult timesResult = default;
                        if (pending.ActualTimesDue) {
                            timesResult = amender.AmendActualTimes(ActualTimesInRange(pending.FirstStepIndex, pending.LastStepIndex), cancellationToken);
                            // ActualTimesDue stays set after a cancelled pass so the times are redone next
                            // time.
                            if (!timesResult.Cancelled)
                                pending.ActualTimesDue = false;
                        }
                        int briefSteps = 0;
                        int briefBins = 0;
                        bool briefsCancelled = false;
                        while (pending.StepBriefRanges.Count > 0) {
                            if (cancellationToken.IsCancellationRequested) {
                                briefsCancelled = true;
                                break;
                            }
                            (int begin, int end) = pending.StepBriefRanges[0];
                            // Ranges are taken from the front and removed only after a pass that
                            // was not cancelled. A cancelled range stays queued and is retried
                            // whole next time.
                            NcResultAmendResult briefResult = amender.AmendStepBriefs(StepBriefsInRange(begin, end), cancellationToken);
                            briefSteps += briefResult.Steps;
                            briefBins += briefResult.Bins;
                            if (briefResult.Cancelled) {
                                briefsCancelled = true;
                                break;
                            }
                            pending.StepBriefRanges.RemoveAt(0);
                        }
                        long luggageRows = 0L;
                        bool luggageCancelled = false;
                        Exception luggageError = null;
                        if (pending.LuggageRanges.Count > 0 && !cancellationToken.IsCancellationRequested) {
                            // The luggage file sits next to the step database. The database's
                            // creation time is read and passed to the luggage amend.
                            string luggagePath = Path.Combine(Path.GetDirectoryName(pending.DatabasePath) ?? ala.atx.Cb(), NcResultRecorder.LuggageFileName);
                            try {
                                DateTime createdUtc = SqliteNcResultStorage.ReadMeta(PathPolicy.Current.Resolve(null, pending.DatabasePath, PathAccess.Read)).CreatedUtc;
                                NcLuggageAmendResult luggageResult = SqliteNcLuggageStorage.Amend(PathPolicy.Current.Resolve(null, luggagePath, PathAccess.Write), GetLuggageStore().DatabasePath, createdUtc, pending.LuggageRanges, cancellationToken, null);
                                // When the luggage amend reports nothing found, all luggage ranges
                                // are dropped. Otherwise only as many leading ranges as it
                                // finished are removed.
                                if (!luggageResult.Found) {
                                    pending.LuggageRanges.Clear();
                                } else {
                                    pending.LuggageRanges.RemoveRange(0, luggageResult.Ranges);
                                    luggageRows = luggageResult.Rows;
                                    luggageCancelled = luggageResult.Cancelled;
                                }
                            } catch (Exception ex) {
                                // A luggage failure is kept so the step work done above is still
                                // reported and the next pending is still processed.
                                luggageError = ex;
                            }
                        }
                        // LastError keeps the last error text, and a successful pass clears it.
                        pending.LastError = luggageError != null ? luggageError.Message : null;
                        // Progress is shown only when something was written. A suffix marks the
                        // pass as cut short when any part was cancelled.
                        if (timesResult.Steps > 0 || briefSteps > 0 || luggageRows > 0L) {
                            string suffix = timesResult.Cancelled | briefsCancelled | luggageCancelled ? ala.atx.aDr() : ala.atx.Cb();
                            ShellProgress shellProgress = ShellProgress;
                            if (shellProgress != null)
                                MessageUtil.SystemProgressFmt(shellProgress, ala.atx.aDS(), FormattableStringFactory.Create(ala.atx.aDs(), pending.DatabasePath, timesResult.Steps, briefSteps, timesResult.Bins + briefBins, luggageRows, stopwatch.Elapsed.TotalSeconds, suffix), null);
                        }
                        if (luggageError != null) {
                            failures++;
                            if (reportFailures) {
                                ShellProgress shellProgress = ShellProgress;
                                if (shellProgress != null)
                                    MessageUtil.SystemWarningFmt(shellProgress, ala.atx.aDT(), FormattableStringFactory.Create(ala.atx.aDt(), pending.DatabasePath, luggageError.Message), luggageError);
                            }
                        }
                    }
                } catch (Exception ex) {
                    // Any other failure, such as opening the database, counts once for this
                    // pending and is stored in LastError. The loop then moves on.
                    failures++;
                    pending.LastError = ex.Message;
                    if (reportFailures) {
                        ShellProgress shellProgress = ShellProgress;
                        if (shellProgress != null)
                            MessageUtil.SystemWarningFmt(shellProgress, ala.atx.aDU(), FormattableStringFactory.Create(ala.atx.aDu(), pending.DatabasePath, ex.Message), ex);
                    }
                }
            }
            return failures;
        }

        private int AmendPendingResults(CancellationToken cancellationToken) {
            // Linking with backgroundAmendsCancellation lets CancelBackgroundAmends stop a pass already under way.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, backgroundAmendsCancellation.Token)) {
                // Failures are reported as shell warnings, and the failure count is returned to
                // the caller.
                return AmendPendingResultsCore(linked.Token, true);
            }
        }
    }
}
