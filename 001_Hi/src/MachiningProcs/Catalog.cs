namespace Hi.MachiningProcs;

/// <summary>
/// Readable texts of the step colour tree, step variable and setup-angle messages.
/// </summary>
internal static class Catalog
{
    /// <summary>Title: a removed step property is still referenced by colour trees.</summary>
    public const string StepPropertyStillReferenced = "Step Property Still Referenced";
    /// <summary>Title: a step variable named like a built-in property is ignored.</summary>
    public const string StepVariableIgnored = "Step Variable Ignored";
    /// <summary>Title: a step variable key is given more than once.</summary>
    public const string StepVariableDuplicated = "Step Variable Duplicated";
    /// <summary>Error of a trace asked for inside a holding read.</summary>
    public const string TraceInsideHoldingRead = "A trace cannot run inside a holding read.";
    /// <summary>Title: a step variable uses an unsafe element.</summary>
    public const string StepVariableBlocked = "Step Variable Blocked";
    /// <summary>Suffix of a cut list of limit messages.</summary>
    public const string TruncatedNamesSuffix = ", ...";
    /// <summary>Title: a step variable exceeds a resource limit.</summary>
    public const string StepVariableExcluded = "Step Variable Excluded";
    /// <summary>Suffix of a cut list of errors.</summary>
    public const string TruncatedErrorsSuffix = "; ...";
    /// <summary>Title: a step variable does not compile.</summary>
    public const string StepVariableError = "Step Variable Error";
    /// <summary>Title: a step variable references unregistered types.</summary>
    public const string StepVariableReferenceUnregistered = "Step Variable Reference Unregistered";

    public const string UserStepVariableMessagePrefix = "UserStepVariable:";
    public const string InvalidStepVariableMessagePrefix = "InvalidStepVariable:";

    public const string RequestParamName = "request";
    public const string AngleFormat = "0.###";
    public const string RecomputeFailedPrefix = "Setup angle applied (";
    public const string RecomputeFailedMiddle = " deg) but the step physics recompute failed: ";
    public const string RecomputeFailedSuffix = ".";

    public const string SetupAngleUnavailable = "Setup Angle Unavailable";
    public const string SetupAngleUnavailableFormat = "Setup-angle estimation is unavailable: {0}";
    public const string SetupAngleUnavailableReason = "Setup-angle estimation is unavailable.";
    public const string SetupAngleLocked = "Setup Angle Refused";
    public const string SetupAngleLockedText = "The player is locked; estimate on the player thread or after the play.";
    public const string SetupAngleLockedReason = "The player is locked.";
    public const string SetupAngleCanceledReason = "Canceled.";
    public const string SetupAngleShotFileMissing = "Setup Angle Shot File Missing";
    public const string SetupAngleShotFileMissingText = "A shot file is required.";
    public const string SetupAngleContactSecondsInvalid = "Setup Angle Contact Time Invalid";
    public const string SetupAngleContactSecondsInvalidFormat = "The contact time {0} s must be a finite positive number.";
    public const string SetupAngleSampleFlagsInvalid = "Setup Angle Sample Flags Invalid";
    public const string SetupAngleSampleFlagsInvalidFormat = "The sample flags {0} must include Force or Torque.";
    public const string SetupAngleArmed = "Setup Angle Armed";
    public const string SetupAngleArmedFormat = "Tool {0}: waiting for {1} s of contact from position {2} (shot file {3}).";
    public const string SetupAngleRearmed = "Setup Angle Rearmed";
    public const string SetupAngleRearmedFormat = "The arming of tool {0} ({1}) was replaced.";
    public const string SetupAngleDisarmed = "Setup Angle Disarmed";
    public const string SetupAngleDisarmedFormat = "The arming of tool {0} ({1}) was removed.";
    public const string SetupAngleAbandoned = "Setup Angle Abandoned";
    public const string SetupAngleAbandonedFormat = "The arming of tool {0} ({1}) was dropped: contact had been seen before the restart.";
    public const string SetupAngleRestarted = "Setup Angle Restarted";
    public const string SetupAngleRestartedFormat = "The arming of tool {0} restarts waiting for {1} s of contact.";
    public const string SetupAngleContactObserved = "Setup Angle Contact Observed";
    public const string SetupAngleContactObservedFormat = "Tool {0}: {1} s of contact at step {2} (steps {3}-{4}, {5} touched); estimating.";
    public const string SetupAnglePaceBusy = "Setup Angle Player Busy";
    public const string SetupAnglePaceBusyFormat = "Tool {0}: the player refused the estimation; arm tool {1} again ({2} s, shot file {3}).";
    public const string SetupAngleEstimationFailed = "Setup Angle Estimation Failed";
    public const string SetupAngleEstimationFailedFormat = "The setup-angle estimation of tool {0} failed.";
    public const string SetupAngleExpired = "Setup Angle Expired";
    public const string SetupAngleExpiredFormat = "The arming of tool {0} ({1} s, {2}) expired with its run.";
}
