namespace Hi.MachiningProcs;

/// <summary>
/// Readable texts of the NC-result review and recording messages.
/// </summary>
internal static class Localize
{
    public const string Project_NotSet = "No project is loaded.";

    public const string NcResult_ItemsLeft = "NC Result Items Left";
    /// <summary>
    /// {2} is the list of left items, joined by the separator on the next line.
    /// </summary>
    public const string NcResult_ItemsLeft_Fmt = "{0} item(s) left after {1}: {2}";
    public const string NcResult_ItemsLeft_Separator = ", ";
    public const string NcResult_Finalized = "finalized";
    public const string NcResult_NotFinalized = "not finalized";
    public const string NcResult_PlayIncomplete = "finalized, play incomplete";
    public const string NcResult_LoadFailed = "load failed";
    public const string NcResult_StateNone = "none";
    /// <summary>
    /// "N0" gives whole numbers with group separators of the current culture, for example 12345 as
    /// "12,345" in en-US. The suffix follows.
    /// </summary>
    public const string NcResult_RowCountFormat = "N0";
    public const string NcResult_RowCountSuffix = " rows";

    /// <summary>
    /// Ends in ", " because more text follows the prefix.
    /// </summary>
    public const string NcResultLuggage_Archived_Prefix = "luggage archived, ";
    public const string NcResultLuggage_Skipped = "luggage skipped";
    public const string NcResultLuggage_ArchiveFailed = "luggage archive failed";
    public const string NcResultLuggage_Unknown = "luggage unknown";
    public const string NcResultLuggage_Loaded_Prefix = "luggage loaded, ";
    public const string NcResultLuggage_Incomplete = "luggage incomplete";
    public const string NcResultLuggage_Mismatch = "luggage of another run";

    public const string NcResultWct_Loaded = "meshed geometry loaded";
    public const string NcResultWct_LoadedColoured = "meshed geometry loaded and coloured";
    public const string NcResultWct_Missing = "meshed geometry missing";
    public const string NcResultWct_Mismatch = "meshed geometry mismatch";

    public const string NcResultRecording_Stopped = "NC Result Recording Stopped";
    /// <summary>
    /// {0} the reason, {1} the step count, then two more status parts.
    /// </summary>
    public const string NcResultRecording_Stopped_Fmt = "Recording stopped: {0} ({1} steps, {2}, {3}).";

    public const string Open_NcResultReview = "Open NC Result Review";
    public const string Close_NcResultReview = "Close NC Result Review";
    public const string OpenNcResultReview_Refused_MultipleThread = "Refused: NC lines are running on this thread.";
    public const string OpenNcResultReview_Refused_SubPlayerLocked = "Refused: the player is locked.";
    public const string OpenNcResultReview_Refused_OtherThreadRunning = "Refused: NC lines are running on another thread.";
    public const string OpenNcResultReview_Refused_PlayingOffPlayerThread = "Refused: an act is playing off the player thread.";
    public const string OpenNcResultReview_Refused_Teardown = "Refused: the session is being torn down.";
    public const string CloseNcResultReview_NothingOpen = "No NC result review is open.";
    public const string Open_NcResultReview_StillRecording = "NC Result Still Recording";
    public const string Open_NcResultReview_StillRecording_Fmt = "{0} is still being recorded; end the recording first.";

    /// <summary>
    /// The four refusals share this title. The log texts differ only through {Reason}.
    /// </summary>
    public const string NcResultReviewHold_PlayerLocked = "NC Result Review Refused";
    /// <summary>
    /// {Reason} is a named placeholder for structured logging; string.Format would throw
    /// FormatException on it.
    /// </summary>
    public const string NcResultReviewHold_PlayerLocked_Log = "NC result review refused: {Reason}";
    public const string NcResultReviewHold_OtherThreadRunning = "NC Result Review Refused";
    public const string NcResultReviewHold_OtherThreadRunning_Log = "NC result review refused: {Reason}";
    public const string NcResultReviewHold_PlayingOffPlayerThread = "NC Result Review Refused";
    public const string NcResultReviewHold_PlayingOffPlayerThread_Log = "NC result review refused: {Reason}";
    public const string NcResultReviewHold_Teardown = "NC Result Review Refused";
    public const string NcResultReviewHold_Teardown_Log = "NC result review refused: {Reason}";

    public const string NcResultReview_PendingCurrent = "(current result)";
    public const string NcResultReview_NoResult = "No NC result with a database was found.";
    /// <summary>
    /// Read together with the middle and suffix below, a name going between each of the parts.
    /// </summary>
    public const string NcResultReview_NotFound_Prefix = "NC result not found: ";
    public const string NcResultReview_NotFound_Middle = " has no ";
    public const string NcResultReview_NotFound_Suffix = ".";
    public const string NcResultReview_Switch = "NC Result Review Switched";
    public const string NcResultReview_Switch_Fmt = "Review switched from {0} to {1}.";
    public const string NcResultReview_Opened = "NC Result Review Opened";
    /// <summary>
    /// {8:0.###} shows up to three decimals, for example 1.23456 as "1.235".
    /// </summary>
    public const string NcResultReview_Opened_Fmt = "Opened {0}: {1} steps, {2} positions, {3} pieces, {4} briefs; {5}; {6}; {7} ({8:0.###} s).";
    public const string NcResultReview_OpenCanceled = "NC Result Review Canceled";
    public const string NcResultReview_OpenCanceled_Fmt = "Opening {0} was canceled.";
    public const string NcResultReview_OpenFailed = "NC Result Review Failed";
    public const string NcResultReview_OpenFailed_Fmt = "Opening {0} failed: {1}";
    public const string NcResultReview_Closed = "NC Result Review Closed";
    public const string NcResultReview_Closed_Fmt = "Closed the review of {0}.";
    public const string NcResultReview_NotFinalized = "NC Result Not Finalized";
    /// <summary>
    /// {0} names the result, as in the other _Fmt texts of the review.
    /// </summary>
    public const string NcResultReview_NotFinalized_Fmt = "{0} is not finalized; its steps may be incomplete.";
    public const string NcResultReview_PlayIncomplete = "NC Result Play Incomplete";
    public const string NcResultReview_PlayIncomplete_Fmt = "{0} was recorded from a play that did not complete.";

    public const string NoSession = "No session is open; begin a session first.";
    public const string Canceled = "Canceled.";
    public const string RunPending = "The player run ended with the work still pending.";
    public const string RunTimedOut = "No pace point came in time.";
    public const string SessionChanged = "The session changed before the work ran.";
    public const string NcRunning = "NC lines are running.";
    public const string HostTeardown = "The host is shutting down.";
    public const string AppClosing = "The application is closing.";
    public const string ShellClosing = "The session shell is closing.";
    public const string ActPlayingOffPlayerThread = "An act is playing off the player thread.";
    public const string PlayerUnavailable = "The player found no pace point and could not start.";
}
