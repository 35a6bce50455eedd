/*
 * Runs step-physics recomputes and general operations on the pace player's thread. Each runner
 * first tries to run its job at a pace point under a timeout. If that is refused, it checks why,
 * then tries a one-shot player start, for at most two rounds. The job's completion source carries
 * the result on both paths, and any follow-up the job hands back is awaited before returning.
 * Failures become result objects, or false with a message to the given progress or the shell,
 * rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Hi.Common;
using Hi.Common.Messages;

namespace Hi.MachiningProcs;

public partial class LocalProjectService
{
    public async Task<StepPhysicsRecomputeResult> RecomputeStepPhysicsAsync(
        IProgress<IMessage>? progress = null,
        int? criticalStepIndex = null,
        int? toolId = null)
    {
        // The session is read once so that every later check and the job see the same instance,
        // even if MachiningSession is replaced meanwhile.
        var snapshot = MachiningSession;
        if (snapshot is null)
            return NoSessionResult(progress);

        var failureReason = GetAppClosedFailureReason();
        if (failureReason != null)
            return AppClosedResult(progress ?? ShellProgress, failureReason);

        var job = new StepPhysicsRecomputeJob(
            this,
            snapshot,
            criticalStepIndex,
            progress,
            toolId);
        // The completion is created before any attempt, so the pace-point path and the one-shot
        // path both settle the same task.
        var completion = job.CreateCompletion();

        // A second round is reached only when both the pace-point run and the one-shot start were
        // refused and no exit check returned.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The token limits the wait for a pace point, and it is disposed at the end of each
            // round.
            using var recomputeCts = new CancellationTokenSource(RecomputePacePointTimeout);
            if (PacePlayer.TryRunAtPacePoint(job, recomputeCts.Token, out var recomputeTask, true))
            {
                try
                {
                    // Exceptions are swallowed here; the outcome is judged afterwards from the
                    // completion state and whether the timeout fired.
                    await recomputeTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                }
                // The follow-up is awaited before the result is returned, so the caller resumes
                // only after that work has finished.
                if (completion.Task.IsCompleted)
                {
                    await AwaitFollowUpAsync(job.TakeFollowUp()).ConfigureAwait(false);
                    return completion.Task.Result;
                }

                // If the task ended without completing the job and the timeout did not fire, the
                // job is treated as still in flight.
                if (!recomputeCts.IsCancellationRequested)
                    return InFlightRecoveryResult(progress);

                if (Volatile.Read(ref _shellCloseStarted) != 0)
                    return ShellClosingResult(progress);

                // When a shell close run id has been recorded, the timeout result names it.
                var closeRunId = Volatile.Read(ref _shellCloseRunId);
                return closeRunId is null
                    ? PacePointTimedOutResult(progress, RecomputePacePointTimeout)
                    : PacePointTimedOutResult(progress, closeRunId, RecomputePacePointTimeout);
            }

            // Classify the non-recompute exits while recomputeCts is live.
            if (snapshot.IsRunningNcLines)
                return NcRunningResult(progress);
            if (snapshot.IsPlayingActOffThePlayerThread)
                return ActPlayingOffPlayerThreadResult(progress);
            if (IsHostTeardownInFlight)
                return HostTeardownResult(progress);
            if (IsAppClosing())
                return AppClosingResult(progress ?? ShellProgress);

            TakeOneShotStartingCallback()?.Invoke();
            Task? observedTask = null;
            if (PacePlayer.TryStartOneShot(playee => job.RunOneShot(playee), ref observedTask))
            {
                // If the player task ends before the job completes, the outcome is recorded as
                // TimedOut. TrySetResult leaves an already-set result in place.
                var awaited = await Task.WhenAny(completion.Task, observedTask!).ConfigureAwait(false);
                if (!ReferenceEquals(awaited, completion.Task))
                {
                    completion.TrySetResult(Recompute(
                        StepPhysicsRecomputeOutcome.TimedOut));
                }
                else
                {
                    await AwaitFollowUpAsync(job.TakeFollowUp()).ConfigureAwait(false);
                }
                // This returns whichever result reached the completion first.
                return await completion.Task.ConfigureAwait(false);
            }
        }
        // Reached only after both rounds failed to start the job either way.
        return PacePointUnavailableResult(progress);
    }

    private IEnumerable<Action> EnumerateBrandNcFileSteps(
        string path,
        string startStepName)
    {
        // This is an iterator, so the mirror sync and the read of MachiningSession happen on the
        // first MoveNext, not when the method is called.
        SyncProgramMirror(false);
        foreach (var step in MachiningSession.RunBrandNcFile(path, startStepName))
            yield return step;
    }

    private IEnumerable<Action> EnumerateClFileSteps(
        string path,
        string startStepName)
    {
        SyncProgramMirror(false);
        foreach (var step in MachiningSession.RunClFile(path, startStepName))
            yield return step;
    }

    private IEnumerable<Action> EnumerateCsvFileSteps(
        string path,
        string startStepName)
    {
        SyncProgramMirror(false);
        foreach (var step in MachiningSession.RunCsvFile(path, startStepName))
            yield return step;
    }

    /// <summary>
    /// Returns false when the run is refused or fails to start. Otherwise it returns the run
    /// delegate's result, or the exception set on the completion.
    /// </summary>
    private async Task<bool> RunOnPlayerAsync(
        string operationName,
        Func<IProgress<IMessage>, bool> run,
        IProgress<IMessage>? progress,
        bool sessionBound)
    {
        ArgumentNullException.ThrowIfNull(run, ProjectTexts.Instance.RunArgumentName());
        var effectiveProgress = progress ?? ShellProgress;
        // Calls made on the act runner's pump thread are refused with a system error and return
        // false.
        if (MachiningActRunner?.IsOnPumpThread ?? false)
        {
            if (effectiveProgress != null)
            {
                MessageUtil.SystemErrorFmt(
                    effectiveProgress,
                    ProjectTexts.Instance.PumpThreadErrorTitle(),
                    FormattableStringFactory.Create(
                        ProjectTexts.Instance.PumpThreadErrorFormat(),
                        operationName),
                    null);
            }
            else
            {
                ReportSystemError(ProjectTexts.Instance.PumpThreadErrorTitle(), operationName, false);
            }
            return false;
        }

        var session = MachiningSession;
        // A caller already on the player thread, or running NC lines on this thread, runs the job
        // inline with the player's token instead of queueing it.
        if (PacePlayer.IsOnPlayerThread || session?.IsRunningNcLinesOnThisThread == true)
            return RunOnPlayerThread(
                operationName,
                run,
                effectiveProgress,
                session,
                PacePlayer.CancellationToken,
                sessionBound);

        var job = new PlayerRunJob(
            this,
            operationName,
            run,
            effectiveProgress,
            session,
            sessionBound);
        var completion = job.CreateCompletion();

        for (int attempt = 0; attempt < 2; attempt++)
        {
            using var runCts = new CancellationTokenSource(RecomputePacePointTimeout);
            // This uses the same pace-point pattern as the recompute above, but passes false as
            // the last flag.
            if (PacePlayer.TryRunAtPacePoint(job, runCts.Token, out var pacedTask, false))
            {
                try
                {
                    await pacedTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                }
                if (completion.Task.IsCompleted)
                {
                    await AwaitFollowUpAsync(job.TakeFollowUp()).ConfigureAwait(false);
                    return await completion.Task.ConfigureAwait(false);
                }

                // Token not cancelled means the job is still pending; cancelled means the
                // pace-point wait timed out.
                if (!runCts.IsCancellationRequested)
                    return RunPendingFailure(operationName, effectiveProgress);
                return RunTimedOutFailure(operationName, effectiveProgress);
            }

            // A session-bound run fails if there was no session to begin with, or if
            // MachiningSession has been swapped since it was captured.
            if (sessionBound
                && (session is null || !ReferenceEquals(MachiningSession, session)))
                return SessionChangedFailure(operationName, effectiveProgress);

            // A session-bound run checks its captured session; any other run checks the current
            // one.
            var currentSession = sessionBound ? session : MachiningSession;
            if (currentSession?.IsRunningNcLines == true)
                return NcRunningFailure(operationName, effectiveProgress);
            if (IsHostTeardownInFlight)
                return HostTeardownFailure(operationName, effectiveProgress);
            if (IsAppClosing())
                return AppClosingFailure(operationName, effectiveProgress);

            TakeRunStartingCallback()?.Invoke();
            Task? observedTask = null;
            if (PacePlayer.TryStartOneShot(playee => job.RunOneShot(playee), ref observedTask))
            {
                var awaited = await Task.WhenAny(completion.Task, observedTask!).ConfigureAwait(false);
                if (!ReferenceEquals(awaited, completion.Task))
                {
                    // Setting an exception makes the await below rethrow it, so the caller sees an
                    // abandoned one-shot as an exception rather than as false.
                    completion.TrySetException(new InvalidOperationException(
                        string.Concat(operationName, ProjectTexts.Instance.OneShotAbandonedSuffix())));
                }
                else
                {
                    await AwaitFollowUpAsync(job.TakeFollowUp()).ConfigureAwait(false);
                }
                return await completion.Task.ConfigureAwait(false);
            }
        }

        // Both rounds were refused, so the player is reported as unavailable.
        if (effectiveProgress != null)
        {
            MessageUtil.SystemErrorFmt(
                effectiveProgress,
                ProjectTexts.Instance.PlayerUnavailableTitle(),
                FormattableStringFactory.Create(
                    ProjectTexts.Instance.PlayerUnavailableFormat(),
                    operationName),
                null);
        }
        else
        {
            ReportSystemError(ProjectTexts.Instance.PlayerUnavailableTitle(), operationName, false);
        }
        return false;
    }
}
