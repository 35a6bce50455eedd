namespace Hi.MachiningProcs;

/// <summary>
/// Readable format of a step colour tree's category value.
/// </summary>
internal static class Res190
{
    /// <summary>A category is a whole leaf id.</summary>
    public static string g() => "0";
}
