namespace Hi.RalroTraKits;

using Hi.Common.PathUtils;

/// <summary>
/// The folder chosen for the Projects: the folder itself, whether it is the Admin folder taken as it stands
/// (configured that way, or used in place of a value that could not be used), and whether the folder must
/// still be created before anything reads it.
/// </summary>
public sealed record ProjectsHomeChoice(string Directory, bool IsLegacy, bool MustCreate);

/// <summary>
/// Records one configured value that was not used: the value, the folder it resolved to where it resolved
/// at all, and why it was refused.
/// </summary>
public sealed record ProjectsHomeProblem(string Value, string Directory, string Reason)
{
    /// <summary>
    /// Phrases the problem as one sentence, naming the folder taken instead.
    /// </summary>
    public string Describe(string taken)
        => $"Projects folder setting \"{Value}\" is not usable: {Reason}; used {taken} instead.";
}

/// <summary>
/// Decides where the folder that carries the Projects belongs: under the Admin folder, and outside its
/// <c>Resource</c> and <c>Cache</c> folders, which belong to the application. A value that cannot be used
/// is recorded as a problem and the Admin folder itself is used instead.
/// </summary>
public static class AdminLayout
{
    /// <summary>
    /// The folder used when none is configured.
    /// </summary>
    public const string DefaultProjectsHome = "./Projects";

    public const string ResourceFolderName = "Resource";

    public const string CacheFolderName = "Cache";

    private const string SettingGuidance = "Set it to a folder inside the Admin directory that is not in its Resource or Cache folder (\"./Projects\"), or to \".\", and restart.";

    /// <summary>
    /// Resolves the configured folder under the Admin directory for reading. A value that cannot be used is
    /// added to <paramref name="problems"/> and the Admin directory itself is chosen instead; without an Admin
    /// directory there is no choice.
    /// </summary>
    public static ProjectsHomeChoice? ResolveProjectsHome(string adminDirectory, string? configured, List<ProjectsHomeProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);

        if (string.IsNullOrWhiteSpace(adminDirectory))
        {
            return null;
        }

        string value = string.IsNullOrWhiteSpace(configured) ? DefaultProjectsHome : configured;
        string containing = adminDirectory;

        // Where the separator is not a backslash, backslashes in the setting are read as separators.
        string supplied = System.IO.Path.DirectorySeparatorChar == '\\' ? value : value.Replace('\\', '/');

        string candidate = default!; // Set by TryResolveUnder.
        PathRefusal reason = default; // Set by TryResolveUnder when the path is refused.

        try
        {
            PathRoot root = new(adminDirectory, false);
            containing = root.Directory;

            if (!new PathPolicy([root]).TryResolveUnder(containing, supplied, PathAccess.Read, out candidate, out reason))
            {
                return Fallback(
                    containing,
                    value,
                    null,
                    RefusalSentence(reason) + "; " + SettingGuidance,
                    problems);
            }

            candidate = System.IO.Path.TrimEndingDirectorySeparator(candidate);

            if (PathsMatch(candidate, containing))
            {
                return new ProjectsHomeChoice(containing, true, false);
            }

            // Resource and Cache belong to the application, so a folder at or under either is refused.
            foreach (string reserved in new[] { ResourceFolderName, CacheFolderName })
            {
                if (new PathPolicy([new PathRoot(System.IO.Path.Combine(containing, reserved), false)]).RootsHolding(candidate).Count > 0)
                {
                    return Fallback(
                        containing,
                        value,
                        candidate,
                        $"{candidate} is the {reserved} folder itself or is inside it, which belongs to the application; {SettingGuidance}",
                        problems);
                }
            }

            // A file where the folder belongs is a problem; a missing folder is not, it is created later.
            if (File.Exists(candidate))
            {
                return Fallback(containing, value, candidate, $"{candidate} is an existing file rather than a folder", problems);
            }

            return new ProjectsHomeChoice(candidate, false, !Directory.Exists(candidate));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // The platform refused something in this path.
            return Fallback(containing, value, null, $"the path \"{adminDirectory}\" is not usable: {exception.Message}; {SettingGuidance}", problems);
        }
    }

    /// <summary>
    /// Creates the chosen folder when, and only when, the choice still owes its creation. When the folder
    /// cannot be created, the problem is recorded and the Admin directory is used instead.
    /// </summary>
    /// <param name="choice">What <see cref="ResolveProjectsHome"/> produced. A choice that needs no creation,
    /// and a missing choice, are returned untouched.</param>
    /// <param name="adminDirectory">The Admin directory taken instead when creation fails.</param>
    public static ProjectsHomeChoice? CreateProjectsHome(ProjectsHomeChoice? choice, string adminDirectory, string? configured, List<ProjectsHomeProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);

        if (choice is not { MustCreate: true })
        {
            return choice;
        }

        try
        {
            _ = Directory.CreateDirectory(choice.Directory);

            ProjectsHomeChoice created = choice with { MustCreate = false };

            return created;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return Fallback(
                System.IO.Path.TrimEndingDirectorySeparator(adminDirectory),
                string.IsNullOrWhiteSpace(configured) ? DefaultProjectsHome : configured,
                choice.Directory,
                $"the folder \"{choice.Directory}\" could not be created ({exception.Message}), and no Projects folder exists to use instead",
                problems);
        }
    }

    private static ProjectsHomeChoice Fallback(string containing, string value, string? folder, string reason, List<ProjectsHomeProblem> problems)
    {
        problems.Add(new ProjectsHomeProblem(value, folder!, reason));

        return new ProjectsHomeChoice(containing, true, false);
    }

    /// <summary>
    /// Names why a path was refused.
    /// </summary>
    private static string RefusalSentence(PathRefusal refusal) => refusal switch
    {
        PathRefusal.NotConfined => "contains an invalid character, or (on Windows) starts with a backslash",
        PathRefusal.Escapes => "points below its folder",
        PathRefusal.Undesignated => "is not designated where it is used",
        PathRefusal.AlreadyHeld => "names a file that something outside the publish root maintains",
        _ => "could not be resolved",
    };

    /// <summary>
    /// Compares two folder paths, ignoring trailing separators and, on Windows, case.
    /// </summary>
    internal static bool PathsMatch(string a, string b) => string.Equals(
        System.IO.Path.TrimEndingDirectorySeparator(a),
        System.IO.Path.TrimEndingDirectorySeparator(b),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
