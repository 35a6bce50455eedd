namespace Hi.MillingForces.Training;

/// <summary>What a sampling report is about.</summary>
public enum TrainingPurpose
{
    CuttingForce,
    SetupAngle,
}

/// <summary>What a sampling pass does when a measured ratio or an empty gather calls for it.</summary>
public enum TrainSamplingPolicy
{
    /// <summary>Take what was gathered; not a policy for a measured ratio.</summary>
    Take,
    HaltAndWarn,
    Halt,
}

/// <summary>How the low-signal check of the transverse channels is reported.</summary>
public enum ValidationMode
{
    None,
    /// <summary>Marks the symmetric positions of the merged training.</summary>
    Symmetric,
    /// <summary>Checks the buckets of a variable basic feed.</summary>
    ValidBasicFeed,
    /// <summary>Like the others, and the in-phase channel is preferred when one side is low.</summary>
    LowSignalPreferIn,
}
