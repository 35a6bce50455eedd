namespace Hi.MachiningProcs;

/// <summary>
/// Readable titles and notes of the online setup-angle workflow.
/// </summary>
internal static class SetupAngleOnlineTexts
{
    /// <summary>
    /// Titles and texts are shown to the user. The formats below go through string.Format, so a
    /// caller must pass at least as many arguments as the highest placeholder plus one, or the call
    /// throws FormatException.
    /// </summary>
    public const string RequestInvalid = "The request is invalid.";
    public const string Pipeline = "Setup Angle Pipeline";
    public const string NoProjectLoaded = "No project or session is loaded.";
    public const string NoProjectLoadedNote = "No project loaded.";
    public const string NcRunBusy = "Setup Angle NC Running";
    public const string NcRunBusyMessage = "NC lines are running on another thread; wait for the run to finish.";
    public const string NcRunBusyNote = "NC run busy.";
    public const string Run = "Setup Angle Run";
    public const string RunHolder = "Setup Angle Holder";
    public const string Window = "Setup Angle Window";
    public const string WindowNotReachedMessage = "The tool reached no contact.";
    public const string WindowUnknown = "(no window)";
    /// <summary>
    /// Joins a title to its note, e.g. "Setup Angle Window" + ": " + "(no window)".
    /// </summary>
    public const string NoteSeparator = ": ";
    public const string Map = "Setup Angle Map";
    public const string MapProducedUsableShots = "No shot mapped onto the window.";
    public const string MarkIngressDeferredRetryMessage = "Mark ingress deferred; retry later.";
    public const string Estimate = "Setup Angle Estimate";
    public const string NoScatterObjectsWithSpindleFeedReadout = "No estimate from the mapped shots.";
    public const string EstimateFourier = "Setup Angle Estimate (Fourier)";
    /// <summary>
    /// Arguments: tool, estimate, period, contact seconds, first step, last step (six).
    /// </summary>
    public const string EstimateFourierFormat = "Tool {0}: estimated {1:0.###} deg (period {2} deg) from {3:0.###} s of contact, steps {4}-{5}.";
    /// <summary>
    /// Same text as Estimate, so the title alone does not tell the two apart.
    /// </summary>
    public const string EstimateOnly = "Setup Angle Estimate";
    /// <summary>
    /// Ten arguments: the six of the Fourier format, then steps used, total steps, contrast and
    /// scatter in degrees.
    /// </summary>
    public const string EstimateOnlyFormat = "Tool {0}: estimated {1:0.###} deg (period {2} deg) from {3:0.###} s of contact, steps {4}-{5}; {6}/{7} steps used, contrast {8:0.0}, scatter {9:0.0} deg.";
    public const string NotAppliedNote = "Estimated, not applied.";
    public const string Refused = "Setup Angle Refused";
    public const string RefusedFormat = "Tool {0}: the estimate {1:0.###} deg was not applied: {2}";
    public const string RefusedAlternative = "Setup Angle Refused";
    /// <summary>
    /// Six arguments: tool, estimate, reason, the two candidates, and the kept angle.
    /// </summary>
    public const string RefusedAlternativeFormat = "Tool {0}: the estimate {1:0.###} deg was not applied: {2}. Candidates: {3:0.###} deg or {4:0.###} deg (kept {5:0.###} deg).";
    public const string RefusedNotePrefix = "Refused: ";
    public const string SmallDelta = "Setup Angle Unchanged";
    /// <summary>
    /// Four arguments: tool, change, period, minimum change.
    /// </summary>
    public const string SmallDeltaFormat = "Tool {0}: the change {1:0.###} deg (period {2} deg) is below {3} deg; not applied.";
    public const string SmallDeltaNotePrefix = "Change ";
    public const string SmallDeltaNoteSuffix = " deg below the minimum; not applied.";
    public const string MillingToolRejected = "The tool is not a milling tool in the tool house.";
    /// <summary>
    /// Wraps a value, e.g. "Applied " + "1.5" + " deg." gives "Applied 1.5 deg.".
    /// </summary>
    public const string AppliedNotePrefix = "Applied ";
    public const string AppliedNoteSuffix = " deg.";
    public const string AngleApply = "Setup Angle Apply";
    public const string Fit = "Setup Angle Fit";
    public const string TorqueTimed = "Setup Angle Torque Timing";
    public const string Recompute = "Setup Angle Recompute";
    public const string RecomputeNoProjectNoteSuffix = " deg; physics not recomputed (no project).";
    public const string RecomputeOutcomeNoteSeparator = " deg; recompute ";
    public const string RecomputeFailedNoteSuffix = " (physics not updated).";
}
