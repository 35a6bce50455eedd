namespace RalroTra;

/// <summary>XML names of session commands and their fields: each is the member's own name.</summary>
internal static class XmlNames
{
    public const string ManualTooling = nameof(ManualTooling);
    public const string Tool = nameof(Tool);
    public const string MapSeriesByCsvFile = nameof(MapSeriesByCsvFile);
    public const string RelFile = nameof(RelFile);
    public const string CycleSamplingMode = nameof(CycleSamplingMode);
}
