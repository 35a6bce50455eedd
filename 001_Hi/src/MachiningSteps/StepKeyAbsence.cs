namespace Hi.MachiningSteps;

/// <summary>
/// The step-property keys that cannot have values with the current equipment: the spindle keys
/// while the equipment has no spindle capability.
/// </summary>
public sealed class StepKeyAbsence
{
    private static readonly string[] SpindleKeys =
    [
        Hi.MachiningProcs.StepPropertyKeys.SpdlRat, Hi.MachiningProcs.StepPropertyKeys.SpdlTrqRat, Hi.MachiningProcs.StepPropertyKeys.SpdlPwrRat,
        Hi.MachiningProcs.StepPropertyKeys.SpdlSustainRat, Hi.MachiningProcs.StepPropertyKeys.SpdlTrqBrief, Hi.MachiningProcs.StepPropertyKeys.SpdlPwrBrief,
        Hi.MachiningProcs.StepPropertyKeys.SpdlOvhRat,
    ];

    private StepKeyAbsence(IReadOnlySet<string> keys, string spindleCapabilityFile)
    {
        Keys = keys;
        SpindleCapabilityFile = spindleCapabilityFile;
    }

    /// <summary>Nothing is absent.</summary>
    public static StepKeyAbsence None { get; } = new(new HashSet<string>(StringComparer.Ordinal), null);

    /// <summary>The absence for equipment with <paramref name="spindleCapability"/> (null: none).</summary>
    public static StepKeyAbsence Of(object spindleCapability, string spindleCapabilityFile)
        => spindleCapability == null
            ? new(new HashSet<string>(SpindleKeys, StringComparer.Ordinal), spindleCapabilityFile)
            : new(None.Keys, spindleCapabilityFile);

    public IReadOnlySet<string> Keys { get; }

    /// <summary>The spindle-capability file the absence was taken from.</summary>
    public string SpindleCapabilityFile { get; }

    public bool IsSameAs(StepKeyAbsence other)
        => other != null && Keys.SetEquals(other.Keys) && SpindleCapabilityFile == other.SpindleCapabilityFile;
}
