/*
 * Two data holders for cloud usage telemetry: one records a sent batch of usage reports with step
 * totals, status and stored or rejected counts, and the other summarizes a local flush.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Hi.Licenses;

namespace Hi.RalroTraKits.Cloud;

public sealed class CloudUsageSent
{
    public long StepsTotal { get; set; }
    public long FeedbackStepsTotal { get; set; }
    public DateTime SentUtc { get; set; }
    /// <summary>
    /// Path and Reports have no initializers, so they stay null until assigned.
    /// </summary>
    public string Path { get; set; }
    public List<UsageReportDraft> Reports { get; set; }
    public int Status { get; set; }
    public int ReportsStored { get; set; }
    public int ReportsRejected { get; set; }
}

public sealed class CloudUsageFlushReport
{
    public long StepsFlushed { get; set; }
    public int ReportsQueued { get; set; }
    public bool EarlySyncRequested { get; set; }
    public bool Deferred { get; set; }
}
