using Hi.Licenses;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The seam through which <see cref="CloudLeaseClient"/> installs lease tokens and reads and
/// tightens the step allowances.
/// </summary>
public interface ILeaseInstaller
{
    void Use();
    LeaseInstallResult Install(string jws, int remainingSeconds, string midB64u);
    LeaseState State { get; }
    int SecondsLeft { get; }
    string StopReason { get; set; }
    AggregateException RaiseLeaseRestored();
    long LeaseStepsLeft { get; }
    void TightenLeaseSteps(long left);
    void NoteFeedbackModeInPlan(bool included);
    long FeedbackStepsLeft { get; }
    void NoteFeedbackGrant(long? grant, DateTime? weekResetUtc);
    void TightenFeedbackSteps(long left);
}
