namespace Hi.SessionCommands;

/// <summary>
/// XML element names of <see cref="SetupAngleEstimationCommand"/>.
/// </summary>
internal static class XmlName
{
    /// <summary>
    /// Each value equals its member name, so renaming a constant changes the XML the command reads
    /// and writes.
    /// </summary>
    public const string SetupAngleEstimationCommand = nameof(SetupAngleEstimationCommand);
    public const string Timing = nameof(Timing);
    public const string ToolId = nameof(ToolId);
    public const string ContactSeconds = nameof(ContactSeconds);
    public const string ShotRelFile = nameof(ShotRelFile);
    public const string SampleFlags = nameof(SampleFlags);
    public const string ApplyToTool = nameof(ApplyToTool);
    public const string OutlierRatio = nameof(OutlierRatio);
    public const string KnownParaRelFile = nameof(KnownParaRelFile);
    public const string DstRelFile = nameof(DstRelFile);
}
