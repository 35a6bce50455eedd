namespace Hi.MachiningProcs;

/// <summary>How a recompute of step physics ended.</summary>
public enum StepPhysicsRecomputeOutcome
{
    FullyValid,
    VisualOnlyMissing,
    Failed,
    Threw,
    TimedOut,
    NoProject,
    NoSession,
    CyclePeriodUnavailable,
    NcRunning,
    ActPlayingOffPlayerThread,
    HostTeardown,
    AppClosing,
    AppClosed,
    ShellClosing,
    InFlight,
    PacePointUnavailable,
}

/// <summary>The outcome of a recompute of step physics and the steps it covered.</summary>
public sealed record StepPhysicsRecomputeResult(
    StepPhysicsRecomputeOutcome Outcome,
    int BeginStepIndex = -1,
    int EndStepIndex = -1,
    int ForceStepCount = 0,
    string Note = null);
