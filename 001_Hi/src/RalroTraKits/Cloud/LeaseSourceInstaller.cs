/*
 * Routes every member straight to the static LeaseSource and LicenseCaps, so code written against
 * ILeaseInstaller shares their single process-wide lease and step-allowance state.
 */
using Hi.Licenses;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// Façade onto Hi.Licenses.LeaseSource and Hi.Licenses.LicenseCaps behind
/// <see cref="ILeaseInstaller"/>.
/// </summary>
public sealed class LeaseSourceInstaller : ILeaseInstaller
{
    public static readonly LeaseSourceInstaller Instance = new();

    /// <summary>
    /// Private so that Instance is the only object; holding no fields, a second one would add
    /// nothing.
    /// </summary>
    private LeaseSourceInstaller() { }

    public void Use() => LeaseSource.Use();

    public LeaseInstallResult Install(string jws, int remainingSeconds, string midB64u) =>
        LeaseSource.Install(jws, remainingSeconds, midB64u);

    public LeaseState State => LeaseSource.State;
    public int SecondsLeft => LeaseSource.SecondsLeft;
    public string StopReason
    {
        get => LeaseSource.StopReason;
        // Writes through to the static LeaseSource.StopReason, so the change is seen by any code
        // reading LeaseSource directly.
        set => LeaseSource.StopReason = value;
    }

    public System.AggregateException RaiseLeaseRestored() => LeaseSource.RaiseLeaseRestored();

    // The grant-managed step-allowance caps.
    public long LeaseStepsLeft => LicenseCaps.LeaseStepsLeft;
    public void TightenLeaseSteps(long left) => LicenseCaps.TightenLeaseSteps(left);

    // Feedback step allowance.
    public void NoteFeedbackModeInPlan(bool included) => LeaseSource.NoteFeedbackModeInPlan(included);
    public long FeedbackStepsLeft => LeaseSource.FeedbackStepsLeft;
    public void NoteFeedbackGrant(long? grant, System.DateTime? weekResetUtc) =>
        LeaseSource.NoteFeedbackGrant(grant, weekResetUtc);
    public void TightenFeedbackSteps(long left) => LeaseSource.TightenFeedbackSteps(left);
}
