namespace Hi.RalroTraKits.Cloud;

/// <summary>One closed usage report waiting to be sent; delivered reports are removed by id.</summary>
public sealed class UsageReportDraft
{
    public string ReportId { get; set; }
}

/// <summary>Usage taken from the meter and not yet committed to the chain.</summary>
public sealed class UsagePending
{
    public long Steps { get; set; }
    public long FeedbackSteps { get; set; }
    public List<UsageReportDraft> Closed { get; set; }
}
