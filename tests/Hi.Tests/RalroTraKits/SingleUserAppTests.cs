using Xunit;
using Hi.MongoUtils;
using Hi.RalroTraKits;

namespace Hi.Tests.RalroTraKits;

public class SingleUserAppTests : IDisposable
{
    /// <summary>
    /// These are the application's real config paths, not a temp folder. Dispose deletes both files
    /// so later runs start from defaults.
    /// </summary>
    readonly AppPath Paths = AppPath.GetApp();

    public void Dispose()
    {
        File.Delete(Paths.HostConfigPath);
        File.Delete(Paths.UserConfigPath);
    }

    [Fact]
    public void AppBeginReadsTheHostConfigStartsTheServerAndAppEndStopsIt()
    {
        File.WriteAllText(Paths.HostConfigPath, "<Host><MongoPort>27123</MongoPort></Host>");
        SingleUserApp.AppBegin();
        Assert.Equal(27123, SingleUserApp.HostConfig.MongoPort);
        // The host port must reach the default server's options, not only HostConfig.
        Assert.Equal(27123, MongoServer.Default.Options.MongoPort);
        Assert.False(SingleUserApp.UserEnv.EnablePhysics);

        SingleUserApp.UserConfig.LanguageCode = "es";
        SingleUserApp.SaveUserConfig();
        Assert.Contains("<LanguageCode>es</LanguageCode>", File.ReadAllText(Paths.UserConfigPath));
        SingleUserApp.AppEnd();
    }
}
