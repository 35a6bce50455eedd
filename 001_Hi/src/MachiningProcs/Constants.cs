namespace Hi.MachiningProcs;

/// <summary>
/// Readable joining texts of the step-variable messages.
/// </summary>
internal static class Constants
{
    /// <summary>No suffix.</summary>
    public const string NoSuffix = "";
    /// <summary>Separator of listed errors.</summary>
    public const string ErrorSeparator = "; ";
}
