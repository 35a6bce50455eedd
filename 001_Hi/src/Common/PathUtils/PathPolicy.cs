using Hi.Common.Messages;

namespace Hi.Common.PathUtils;

/// <summary>
/// Where files may be read and written. Unrestricted (the default), a path is only combined with
/// its base folder. Restricted, a path must also lie under one of the <see cref="Roots"/>, and
/// writing under a read-only root is refused.
/// </summary>
public class PathPolicy
{
    /// <summary>The policy in force.</summary>
    public static PathPolicy Current { get; set; } = new();

    /// <summary>An unrestricted policy.</summary>
    public PathPolicy() { }

    /// <summary>A policy restricted to <paramref name="roots"/>.</summary>
    public PathPolicy(IEnumerable<PathRoot> roots) => Roots = roots.ToList();

    /// <summary>The allowed folders; null when unrestricted.</summary>
    public IReadOnlyList<PathRoot> Roots { get; }

    public bool IsRestricted => Roots != null;

    /// <summary>The roots that hold <paramref name="path"/> (empty when unrestricted).</summary>
    public IReadOnlyList<PathRoot> RootsHolding(string path)
    {
        if (Roots == null || !TryFull(path, out var full))
            return [];
        return Roots.Where(r => r.Holds(full)).ToList();
    }

    /// <summary>Resolves <paramref name="path"/> on <paramref name="baseDirectory"/> to a full path.</summary>
    public bool TryResolve(string baseDirectory, string path, PathAccess access,
        out string fullPath, out PathRefusal refusal)
    {
        if (!TryFull(PathUtil.Combine(baseDirectory, path), out fullPath))
            return Refuse(PathRefusal.NotConfined, out refusal);
        return Admit(fullPath, access, out refusal);
    }

    /// <summary>As the other form, reporting a refusal to <paramref name="progress"/> as an error.</summary>
    public bool TryResolve(string baseDirectory, string path, PathAccess access,
        IProgress<IMessage> progress, out string fullPath)
    {
        if (TryResolve(baseDirectory, path, access, out fullPath, out var refusal))
            return true;
        progress.SystemError(nameof(PathPolicy), PathRefusalUtil.Describe(refusal, PathUtil.Combine(baseDirectory, path)));
        return false;
    }

    /// <summary>As <see cref="TryResolve(string, string, PathAccess, out string, out PathRefusal)"/>, throwing a <see cref="PathRefusedException"/>.</summary>
    public string Resolve(string baseDirectory, string path, PathAccess access)
        => TryResolve(baseDirectory, path, access, out var fullPath, out var refusal)
            ? fullPath
            : throw new PathRefusedException(refusal, PathUtil.Combine(baseDirectory, path));

    /// <summary>
    /// Resolves <paramref name="path"/> (relative or full) so that it stays in
    /// <paramref name="folder"/>, which it may name itself.
    /// </summary>
    public bool TryResolveUnder(string folder, string path, PathAccess access,
        out string fullPath, out PathRefusal refusal)
    {
        if (!TryFull(PathUtil.Combine(folder, path), out fullPath) || !TryFull(folder, out var folderFull))
            return Refuse(PathRefusal.NotConfined, out refusal);
        if (!PathUtil.IsDescendant(fullPath, folderFull))
            return Refuse(PathRefusal.Escapes, out refusal);
        return Admit(fullPath, access, out refusal);
    }

    /// <summary>Resolves the single entry name <paramref name="child"/> inside <paramref name="parent"/> for writing.</summary>
    public bool TryResolveEntryUnder(string parent, string child, out string fullPath, out PathRefusal refusal)
    {
        fullPath = null;
        if (string.IsNullOrEmpty(child) || child is "." or ".." ||
            child.IndexOfAny(['/', '\\']) >= 0 || child.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return Refuse(PathRefusal.NotConfined, out refusal);
        return TryResolveUnder(parent, child, PathAccess.Write, out fullPath, out refusal);
    }

    /// <summary>
    /// Deletes the file or folder (with its content) at <paramref name="path"/> inside
    /// <paramref name="folder"/>. An absent target counts as removed only with
    /// <paramref name="allowAbsentTarget"/>; otherwise it throws <see cref="FileNotFoundException"/>.
    /// </summary>
    public bool TryRemoveEntryUnder(string folder, string path, out PathRefusal refusal, bool allowAbsentTarget = true)
    {
        if (!TryResolveUnder(folder, path, PathAccess.Write, out var full, out refusal))
            return false;
        if (TryFull(folder, out var folderFull) && string.Equals(
                Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(folderFull)))
            return Refuse(PathRefusal.Escapes, out refusal);
        if (Directory.Exists(full))
            Directory.Delete(full, recursive: true);
        else if (File.Exists(full))
            File.Delete(full);
        else if (!allowAbsentTarget)
            throw new FileNotFoundException(PathRefusalUtil.Describe(PathRefusal.None, full), full);
        return true;
    }

    /// <summary>Creates the folder <paramref name="directory"/> inside <paramref name="folder"/>.</summary>
    public bool TryCreateDirectoryConfirmedUnder(string folder, string directory, out PathRefusal refusal)
    {
        if (!TryResolveUnder(folder, directory, PathAccess.Write, out var full, out refusal))
            return false;
        Directory.CreateDirectory(full);
        return true;
    }

    /// <summary>Opens the file <paramref name="path"/> inside <paramref name="folder"/>.</summary>
    public bool TryOpenConfirmedUnder(string folder, string path, FileMode mode, FileAccess fileAccess,
        FileShare share, out FileStream stream, out PathRefusal refusal)
    {
        stream = null;
        var access = fileAccess == FileAccess.Read ? PathAccess.Read : PathAccess.Write;
        if (!TryResolveUnder(folder, path, access, out var full, out refusal))
            return false;
        stream = new FileStream(full, mode, fileAccess, share);
        return true;
    }

    bool Admit(string fullPath, PathAccess access, out PathRefusal refusal)
    {
        refusal = PathRefusal.None;
        if (Roots == null)
            return true;
        var holding = RootsHolding(fullPath);
        if (holding.Count == 0)
            return Refuse(PathRefusal.Undesignated, out refusal);
        if (access == PathAccess.Write && holding.All(r => r.ReadOnly))
            return Refuse(PathRefusal.ReadOnly, out refusal);
        return true;
    }

    static bool Refuse(PathRefusal reason, out PathRefusal refusal)
    {
        refusal = reason;
        return false;
    }

    static bool TryFull(string path, out string fullPath)
    {
        fullPath = null;
        if (string.IsNullOrWhiteSpace(path) || path.IndexOf('\0') >= 0)
            return false;
        try
        {
            fullPath = Path.GetFullPath(path);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
