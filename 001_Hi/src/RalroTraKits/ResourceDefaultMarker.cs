namespace Hi.RalroTraKits;

/// <summary>
/// The marker that names the framework's default resource entries: a folder name ending in
/// <see cref="Marker"/>, or a file name whose name before the extension does. Stripping the marker
/// gives the user's name for the same entry.
/// </summary>
public static class ResourceDefaultMarker
{
    /// <summary>The folder beside the executable that holds the default resources.</summary>
    public const string FolderName = "DefaultResource";

    public const string Marker = ".default";

    public static bool IsMarkedFolderName(string name) =>
        name.Length > Marker.Length && name.EndsWith(Marker, StringComparison.OrdinalIgnoreCase);

    public static bool IsMarkedFileName(string name) => IsMarkedFolderName(Path.GetFileNameWithoutExtension(name));

    public static string StripFolderName(string name) =>
        IsMarkedFolderName(name) ? name[..^Marker.Length] : name;

    public static string StripFileName(string name) =>
        IsMarkedFileName(name) ? StripFolderName(Path.GetFileNameWithoutExtension(name)) + Path.GetExtension(name) : name;
}
