// Stand-in for the lease part of the licence engine Hi.Licenses (not in the repository): it
// refuses every lease token, so no state turns Ready or Valid and no steps are ever granted.
using Hi.RalroTraKits.Cloud;

namespace Hi.Licenses;

public enum LeaseState
{
    None,
    Ready,
    Valid,
    Expired,
    Stopped,
}

public enum LeaseInstallResult
{
    Ok,
    Unchanged,
    ValidPeriodOver,
    HitsDidNotMatch,
    StepsDidNotMatch,
    NoBlocksLeft,
    Refused,
}

public static class LeaseSource
{
    public static LeaseState State => LeaseState.None;

    public static int SecondsLeft => 0;

    public static string StopReason { get; set; }

    public static CloudStepHint? CloudStepHint { get; set; }

    public static long FeedbackStepsLeft => 0;

    public static void Use()
    {
    }

    /// <summary>Refuses every token.</summary>
    public static LeaseInstallResult Install(string jws, int remainingSeconds, string midB64u) =>
        LeaseInstallResult.Refused;

    public static string Message(LeaseInstallResult result) => "lease refused: " + result;

    public static AggregateException RaiseLeaseRestored() => null;

    public static AggregateException RaiseTierChanged(LeaseTierChange change) => null;

    public static void NoteFeedbackModeInPlan(bool included)
    {
    }

    public static void NoteFeedbackGrant(long? grant, DateTime? weekResetUtc)
    {
    }

    public static void TightenFeedbackSteps(long left)
    {
    }
}

public static class LicenseCaps
{
    public static long LeaseStepsLeft => 0;

    public static void TightenLeaseSteps(long left)
    {
    }
}

/// <summary>Counts used steps; the stand-in never counts any, since nothing is granted.</summary>
public static class UsageMeter
{
    public static bool CollectReports { get; set; }

    public static long PendingFeedbackSteps => 0;

    public static UsagePending TakePending(bool force) => null;

    public static void ReopenOnFailure(UsagePending pending)
    {
    }

    public static void ClearCollected()
    {
    }
}
