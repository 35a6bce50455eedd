namespace Hi.Common.PathUtils;

public static class PathUtil
{
    /// <summary>
    /// <paramref name="path"/> on <paramref name="baseDirectory"/>; a rooted path, or a null base,
    /// gives the path itself.
    /// </summary>
    public static string Combine(string baseDirectory, string path)
    {
        if (string.IsNullOrEmpty(baseDirectory) || path != null && Path.IsPathRooted(path))
            return path;
        return path == null ? baseDirectory : Path.Combine(baseDirectory, path);
    }

    /// <summary>The folder of <paramref name="relFile"/> on <paramref name="baseDirectory"/>; without a file, the base itself.</summary>
    public static string GetFileDirectory(string baseDirectory, string relFile)
        => string.IsNullOrEmpty(relFile) ? baseDirectory : Path.GetDirectoryName(Combine(baseDirectory, relFile));

    /// <summary>Whether <paramref name="path"/> lies inside <paramref name="directory"/> (or is it).</summary>
    public static bool IsDescendant(string path, string directory)
    {
        if (path == null || directory == null)
            return false;
        var rel = Path.GetRelativePath(Path.GetFullPath(directory), Path.GetFullPath(path));
        return rel == "." || !Path.IsPathRooted(rel) && rel != ".." &&
               !rel.StartsWith(".." + Path.DirectorySeparatorChar);
    }

    /// <summary><paramref name="path"/> relative to <paramref name="baseDirectory"/>; a null base gives the path.</summary>
    public static string GetRelativePath(string baseDirectory, string path)
        => string.IsNullOrEmpty(baseDirectory) || path == null
            ? path
            : Path.GetRelativePath(Path.GetFullPath(baseDirectory), Path.GetFullPath(Combine(baseDirectory, path)));
}
