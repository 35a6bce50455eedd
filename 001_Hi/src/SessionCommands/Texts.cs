namespace Hi.SessionCommands;

/// <summary>
/// Readable texts of <see cref="SetupAngleEstimationCommand"/>.
/// </summary>
internal static class Texts
{
    public const string SetupAngleEstimationStepName = "Setup Angle Estimation";
    public const string ShotRelFileRequired = "A shot file is required.";
    public const string SetupAngleEstimationCouldNotRun = "The setup-angle estimation could not run";
    public const string NextTool = "Next Tool";
    public const string SmartHolder = "Smart Holder";
    /// <summary>
    /// Format string for general numeric formatting.
    /// </summary>
    public const string GeneralNumberFormat = "G";
    public const string SecondSuffix = " s";
    /// <summary>
    /// Separator and suffix wrap a detail in parentheses after a title.
    /// </summary>
    public const string TitleSeparator = "(";
    public const string TitleSuffix = ")";
}
