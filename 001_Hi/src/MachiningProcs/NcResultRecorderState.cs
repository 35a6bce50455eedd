namespace Hi.MachiningProcs;

/// <summary>State of an <see cref="NcResultRecorder"/>; 0 (no member) is "not started".</summary>
public enum NcResultRecorderState
{
    Recording = 1,
    Degraded,
    Closing,
    Completed,
    Aborted,
    Failed,
}

/// <summary>How an NC result recording ended.</summary>
public enum NcResultCompletionOutcome
{
    /// <summary>Nothing was recorded; no folder exists.</summary>
    Empty,
    /// <summary>Completed with its close-out WCT.</summary>
    Success,
    /// <summary>Completed without a close-out WCT.</summary>
    WctAbsent,
    /// <summary>The close-out failed, the recorded steps remain but the result is not finalized.</summary>
    NotFinalized,
    Failed,
    /// <summary>Aborted before completion.</summary>
    Interrupted,
}

/// <summary>State of the close-out WCT of a reviewed result.</summary>
public enum NcResultWctState
{
    None,
    Loaded,
    Missing,
    Mismatch,
    Failed,
}

/// <summary>State of the luggage sidecar of a reviewed result.</summary>
public enum NcResultLuggageState
{
    None,
    Loaded,
    Incomplete,
    Mismatch,
    Failed,
}
