using Xunit;
using Hi.Milling.Apts;
using Hi.RalroTraKits.Cloud;
using Microsoft.Extensions.Logging.Abstractions;

namespace Hi.Tests.RalroTraKits;

public class CloudLeaseClientTests : IDisposable
{
    readonly string Dir = Directory.CreateTempSubdirectory("hi-cloud-").FullName;
    readonly RefusingLicenceServer Server = new();

    public void Dispose()
    {
        CloudLeaseClient.Current?.Dispose();
        Directory.Delete(Dir, true);
    }

    CloudConfig Config() => new()
    {
        Servers = { ["local"] = new CloudServerConfig { Url = "http://127.0.0.1:5081/" } },
    };

    CloudClientOptions Options() => new()
    {
        DataDirectory = Dir,
        HttpHandler = Server,
        HardwareId = () => "HW-TEST",
        RunBackgroundLoop = false,
    };

    [Fact]
    public async Task StartedAgainstTheRefusingServerHoldsNoLease()
    {
        var start = await CloudLeaseClient.StartAsync(Config(), NullLogger.Instance, null, Options());
        var client = CloudLeaseClient.Current;
        Assert.False(start.HasLease);
        Assert.NotEqual(CloudLeaseState.Valid, start.State);
        Assert.True(start.IsHolder);

        var login = await client.LoginAsync("ada@example.org", "secret");
        Assert.False(login.Ok);
        Assert.NotNull(login.Message);
        Assert.Null(login.InstallResult);
        Assert.NotEqual(CloudSyncOutcome.Ok, await client.RenewAsync(default));

        client.SetAnalyticsOptIn(true);
        var consent = await client.GetConsentAsync(default);
        Assert.True(consent.FromCache);
        Assert.True(consent.AnalyticsChoice);
        Assert.Null(client.Info);

        var token = client.ProvideStickConvexToken(new GeneralApt { Diameter_mm = 10, FluteHeight_mm = 30 });
        Assert.Null(token.Token);
        Assert.NotNull(token.Unavailable);
        Assert.False(Hi.Licenses.License.IsLoggedIn(Hi.Licenses.AuthFeature.Physics));
    }

    [Fact]
    public async Task CachedTokenIsRefusedOnRestart()
    {
        // A lease token left on disk by an earlier run is read again and refused by the installer.
        var payload = CloudBase64Url.Encode(System.Text.Encoding.UTF8.GetBytes(
            "{\"iat\":1,\"exp\":4102444800,\"mid\":\"m\",\"tier\":\"pro\",\"license_id\":7}"));
        File.WriteAllText(Path.Combine(Dir, CloudPaths.LeaseFileName), "e30." + payload + ".c2ln");
        File.WriteAllText(Path.Combine(Dir, CloudPaths.ChainFileName),
            "{\"login\":\"ada@example.org\",\"nonceB64u\":\"bm9uY2U\",\"remember\":true,\"stepsTotal\":5}");

        var start = await CloudLeaseClient.StartAsync(Config(), NullLogger.Instance, null, Options());
        Assert.False(start.HasLease);
        Assert.NotEqual(CloudLeaseState.Valid, start.State);
        Assert.Equal(0, Hi.Licenses.LicenseCaps.LeaseStepsLeft);

        // Releasing retires the chain: its total is queued for the next login, and the chain and
        // lease files are gone.
        Assert.True(await CloudLeaseClient.Current.ReleaseAsync(default));
        Assert.False(File.Exists(Path.Combine(Dir, CloudPaths.ChainFileName)));
        Assert.False(File.Exists(Path.Combine(Dir, CloudPaths.LeaseFileName)));
        var queue = CloudFiles.ReadJson<UsageQueueRecord>(Path.Combine(Dir, CloudPaths.UsageQueueFileName), null);
        Assert.Equal(5, queue.LastChainStepsTotal);
        Assert.Equal("ada@example.org", queue.LastChainLogin);
    }
}
