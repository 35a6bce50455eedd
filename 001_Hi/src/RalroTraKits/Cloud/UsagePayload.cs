namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The usage a request carries: the chain's step totals and the reports sent with them
/// (<c>A()</c> the steps total, <c>a()</c> the feedback steps total, <c>B()</c> the reports).
/// </summary>
internal sealed class arw
{
    readonly long StepsTotal;
    readonly long FeedbackStepsTotal;
    readonly List<UsageReportDraft> Reports;

    public arw(long stepsTotal, long feedbackStepsTotal, List<UsageReportDraft> reports)
    {
        StepsTotal = stepsTotal;
        FeedbackStepsTotal = feedbackStepsTotal;
        Reports = reports;
    }

    public long A() => StepsTotal;

    public long a() => FeedbackStepsTotal;

    public List<UsageReportDraft> B() => Reports;
}
