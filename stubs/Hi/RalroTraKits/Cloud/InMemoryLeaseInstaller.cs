// Stand-in for the in-memory lease installer of the licence engine (not in the repository), the
// installer CloudLeaseClient creates when none is given: it refuses every token, so no lease is
// ever installed and no steps are granted.
using Hi.Licenses;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public sealed class InMemoryLeaseInstaller : ILeaseInstaller
{
    readonly ILogger Logger;

    public InMemoryLeaseInstaller(ILogger logger) => Logger = logger;

    public void Use()
    {
    }

    public LeaseInstallResult Install(string jws, int remainingSeconds, string midB64u)
    {
        Logger?.LogWarning("lease token refused");
        return LeaseInstallResult.Refused;
    }

    public LeaseState State => LeaseState.None;
    public int SecondsLeft => 0;
    public string StopReason { get; set; }
    public AggregateException RaiseLeaseRestored() => null;
    public long LeaseStepsLeft => 0;

    public void TightenLeaseSteps(long left)
    {
    }

    public void NoteFeedbackModeInPlan(bool included)
    {
    }

    public long FeedbackStepsLeft => 0;

    public void NoteFeedbackGrant(long? grant, DateTime? weekResetUtc)
    {
    }

    public void TightenFeedbackSteps(long left)
    {
    }
}
