namespace Hi.RalroTraKits;

/// <summary>Where the running application keeps its host and user config files.</summary>
public sealed class AppPath
{
    /// <summary>The application's own folder, the base directory the config files resolve against.</summary>
    public static string Host => AppContext.BaseDirectory;

    static readonly AppPath App = new(Host);

    public static AppPath GetApp() => App;

    public AppPath(string directory) => Directory = directory;

    public string Directory { get; }

    public string HostConfigPath => Path.Combine(Directory, SingleUserApp.HostConfigPath);

    public string UserConfigPath => Path.Combine(Directory, SingleUserApp.UserConfigPath);
}
