namespace Hi.Common.PathUtils;

/// <summary>The kind of use a path is resolved for.</summary>
public enum PathAccess
{
    Read,
    Write,
}

/// <summary>A folder under which a restricted <see cref="PathPolicy"/> allows paths.</summary>
public sealed class PathRoot(string directory, bool readOnly)
{
    /// <summary>The folder's full path, without a trailing separator.</summary>
    public string Directory { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

    /// <summary>Whether the policy refuses writing under this root.</summary>
    public bool ReadOnly { get; } = readOnly;

    /// <summary>Whether <paramref name="fullPath"/> is this folder or lies inside it.</summary>
    public bool Holds(string fullPath) => PathUtil.IsDescendant(fullPath, Directory);
}
