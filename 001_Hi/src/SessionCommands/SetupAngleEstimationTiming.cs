namespace Hi.SessionCommands;

/// <summary>When a <see cref="SetupAngleEstimationCommand"/> estimates.</summary>
public enum SetupAngleEstimationTiming
{
    /// <summary>Armed now; estimates once the tool has cut for the contact time.</summary>
    FirstContact,
    /// <summary>Estimates now from the steps already played.</summary>
    Immediate,
}
