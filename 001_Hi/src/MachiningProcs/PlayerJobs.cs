using Hi.Common.Messages;
using Hi.MillingForces.Training;

namespace Hi.MachiningProcs;

/// <summary>
/// A recompute of step physics handed to the player: run at a pace point of a live play, or as a
/// one-shot play when none is live.
/// </summary>
internal sealed class StepPhysicsRecomputeJob(
    LocalProjectService service, MachiningSession session, int? criticalStepIndex, IProgress<IMessage> progress, int? toolId) : IPacePointJob
{
    private TaskCompletionSource<StepPhysicsRecomputeResult> completion;
    private Task followUp;

    public TaskCompletionSource<StepPhysicsRecomputeResult> CreateCompletion()
        => completion = new TaskCompletionSource<StepPhysicsRecomputeResult>(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The work left after the job completed (the amends of recorded results); taken once.</summary>
    public Task TakeFollowUp() => Interlocked.Exchange(ref followUp, null);

    public void RunAtPacePoint(PacePlayer player, CancellationToken cancellationToken) => Run(cancellationToken);

    public void RunOneShot(PacePlayer player) => Run(player.CancellationToken);

    private void Run(CancellationToken cancellationToken)
    {
        try
        {
            var result = service.RecomputeStepPhysicsCore(session, criticalStepIndex, progress, cancellationToken, out followUp, toolId);
            completion.TrySetResult(result);
        }
        catch (OperationCanceledException)
        {
            completion.TrySetResult(new StepPhysicsRecomputeResult(StepPhysicsRecomputeOutcome.TimedOut));
        }
        catch (Exception ex)
        {
            progress?.SystemError(nameof(LocalProjectService.RecomputeStepPhysicsAsync), ex.Message, ex);
            completion.TrySetResult(new StepPhysicsRecomputeResult(StepPhysicsRecomputeOutcome.Threw, Note: ex.Message));
        }
    }
}

/// <summary>Work of the project service that must run on the player thread.</summary>
internal sealed class PlayerRunJob(
    LocalProjectService service, string operationName, Func<IProgress<IMessage>, bool> run,
    IProgress<IMessage> progress, MachiningSession session, bool sessionBound) : IPacePointJob
{
    private TaskCompletionSource<bool> completion;

    public TaskCompletionSource<bool> CreateCompletion()
        => completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>No work follows a player run.</summary>
    public Task TakeFollowUp() => null;

    public void RunAtPacePoint(PacePlayer player, CancellationToken cancellationToken) => Run(player, cancellationToken);

    public void RunOneShot(PacePlayer player) => Run(player, player.CancellationToken);

    private void Run(PacePlayer player, CancellationToken cancellationToken)
    {
        try
        {
            completion.TrySetResult(service.RunOnPlayerThread(operationName, run, progress, session, cancellationToken, sessionBound));
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
    }
}

/// <summary>The estimate of an armed setup angle, run at the pace point after its first contact.</summary>
internal sealed class SetupAngleEstimationJob(LocalProjectService service, SetupAngleArming armed) : IPacePointJob
{
    public void RunAtPacePoint(PacePlayer player, CancellationToken cancellationToken)
        => service.EstimateArmedSetupAngle(armed, cancellationToken);
}

/// <summary>A setup-angle estimate armed to run once the tool has cut long enough.</summary>
internal sealed class SetupAngleArming(
    SetupAngleOnlineRequest request, int toolId, int poseCount, IProgress<IMessage> progress, long runCount, bool isRunLive)
{
    public SetupAngleOnlineRequest Request { get; } = request;
    /// <summary>Accumulates the contact of the tool from the pose it was armed at.</summary>
    public FirstContactWindow Tracker { get; } = new(toolId, TimeSpan.FromSeconds(request.ContactSeconds), poseCount);
    public IProgress<IMessage> Progress { get; } = progress;
    public long RunCount { get; } = runCount;
    public bool IsRunLive { get; } = isRunLive;
}

/// <summary>A recompute of step physics due after a setup angle was applied.</summary>
internal sealed class PendingStepPhysicsRecompute(
    LocalProjectService service, int? criticalStepIndex, IProgress<IMessage> progress, CancellationToken cancellationToken)
{
    /// <summary>The recompute's result once it ran.</summary>
    public StepPhysicsRecomputeResult Outcome { get; private set; }

    /// <summary>On the player thread the recompute runs in place; elsewhere it is handed to the player.</summary>
    public void Run()
        => Outcome = service.PacePlayer.IsOnPlayerThread
            ? service.RecomputeStepPhysicsCore(service.MachiningSession, criticalStepIndex, progress, cancellationToken, out _)
            : service.RecomputeStepPhysicsAsync(progress, criticalStepIndex).WaitAsync(cancellationToken).GetAwaiter().GetResult();
}
