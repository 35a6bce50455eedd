namespace Hi.Common.PathUtils;

/// <summary>Why a <see cref="PathPolicy"/> refused a path.</summary>
public enum PathRefusal
{
    None,
    /// <summary>The path is empty or holds characters a path cannot hold.</summary>
    NotConfined,
    /// <summary>The path leaves the folder it must stay in.</summary>
    Escapes,
    /// <summary>The path lies under none of the policy's roots.</summary>
    Undesignated,
    /// <summary>The path is held by something outside the policy's roots.</summary>
    AlreadyHeld,
    /// <summary>Writing was asked under a read-only root.</summary>
    ReadOnly,
}

public static class PathRefusalUtil
{
    /// <summary>A sentence saying why <paramref name="path"/> was refused.</summary>
    public static string Describe(PathRefusal refusal, string path) => refusal switch
    {
        PathRefusal.None => $"The path \"{path}\" was not refused.",
        PathRefusal.NotConfined => $"The path \"{path}\" is empty or holds characters a path cannot hold.",
        PathRefusal.Escapes => $"The path \"{path}\" leaves the folder it must stay in.",
        PathRefusal.Undesignated => $"The path \"{path}\" lies under no designated folder.",
        PathRefusal.AlreadyHeld => $"The path \"{path}\" is held by something outside the designated folders.",
        PathRefusal.ReadOnly => $"The path \"{path}\" lies under a read-only folder.",
        _ => $"The path \"{path}\" was refused ({refusal}).",
    };
}

/// <summary>A path that the <see cref="PathPolicy"/> refused.</summary>
public class PathRefusedException(PathRefusal refusal, string path)
    : IOException(PathRefusalUtil.Describe(refusal, path))
{
    public PathRefusal Refusal { get; } = refusal;
    public string Path { get; } = path;
}
