namespace Hi.MachiningProcs;

/// <summary>
/// Readable format of a step colour tree's category value.
/// </summary>
internal static class StepColorTreeFormats
{
    /// <summary>A category is a whole leaf id.</summary>
    public static string Category() => "0";
}
