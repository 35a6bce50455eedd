namespace Hi.SessionCommands;

/// <summary>Readable names and texts of <see cref="RecordNcResultCommand"/>.</summary>
internal static class RecordNcResultCommandResources
{
    public const string XName = "RecordNcResultCommand";
    /// <summary>
    /// Taken from NcResultRecorder, so the command and the recorder share one default template.
    /// </summary>
    public const string DefaultRelDirectoryTemplate = Hi.MachiningProcs.NcResultRecorder.DefaultRelDirectoryTemplate;
    public const string ErrorSubject = "Record NC Result";
    public const string TitleLabel = "Record NC Result";
    /// <summary>
    /// A title reads label, "(", fields joined by ", ", then ")", e.g. "Record NC Result(a, b)".
    /// </summary>
    public const string TitleFieldSep = "(";
    public const string TitleSep = ", ";
    public const string TitleClose = ")";
}

/// <summary>Readable names and texts of <see cref="ReviewNcResultCommand"/>.</summary>
internal static class ReviewNcResultCommandResources
{
    public const string XName = "ReviewNcResultCommand";
    public const string DefaultRelResultDirectory = "";
    public const string ErrorSubject = "Review NC Result";
    public const string LatestResultText = "Latest Result";
    public const string TitleLabel = "Review NC Result";
    public const string TitleFieldSep = "(";
    public const string TitleSep = ", ";
    public const string TitleClose = ")";
}
