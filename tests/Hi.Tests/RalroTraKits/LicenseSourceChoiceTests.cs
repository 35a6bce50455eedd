using Xunit;
using Hi.RalroTraKits.Cloud;

namespace Hi.Tests.RalroTraKits;

public class LicenseSourceChoiceTests
{
    static SentinelProbeResult Refused() => new(false, 7, 33);

    [Fact]
    public void MalformedSettingFallsBackToSentinelFirst()
    {
        var raw = "clod";
        Assert.Equal(LicenseSourceSetting.SentinelFirst, LicenseSourceChoice.ParseSetting(raw, out var problem));
        Assert.Contains(raw, problem);
        Assert.Equal(LicenseSourceSetting.Cloud, LicenseSourceChoice.ParseSetting(" Lease ", out problem));
        Assert.Null(problem);
    }

    [Fact]
    public void DecisionFollowsSettingThenKeyThenProbe()
    {
        int probes = 0;
        SentinelProbeResult Probe() { probes++; return Refused(); }
        var forced = LicenseSourceChoice.Decide(LicenseSourceSetting.Sentinel, "sentinel", true, true, false, true, Probe);
        Assert.Equal(LicenseSourceKind.Sentinel, forced.Source);
        var unconfigured = LicenseSourceChoice.Decide(LicenseSourceSetting.Cloud, "cloud", false, true, false, false, Probe);
        Assert.Equal(LicenseSourceKind.NotConfigured, unconfigured.Source);
        var noKey = LicenseSourceChoice.Decide(LicenseSourceSetting.SentinelFirst, null, true, false, false, false, Probe);
        Assert.Equal(LicenseSourceKind.Lease, noKey.Source);
        Assert.Equal(0, probes);
        var probed = LicenseSourceChoice.Decide(LicenseSourceSetting.SentinelFirst, null, true, true, false, false, Probe);
        Assert.Equal(1, probes);
        Assert.True(probed.SentinelRefused);
        Assert.Equal(LicenseSourceKind.Lease, probed.Source);
    }

    [Fact]
    public void ProbeRefusesBeforeTheLinkerIsReady()
    {
        // The licence engine stand-in never reports Ready, so the sentinel is never probed.
        Assert.Throws<InvalidOperationException>(() => LicenseSourceChoice.ProbeSentinel());
    }

    [Fact]
    public void RefusedStartComposesTheNoticeAndStops()
    {
        var notice = SentinelRefusalNotice.Compose(new SentinelProbeResult(false, 7, -1), SentinelRuntimeState.Current,
            new System.Globalization.CultureInfo("fr-FR"), " https://127.0.0.1/update ");
        Assert.Equal(SentinelRefusalCause.KeyNotFound, notice.Cause);
        Assert.Null(notice.PageUrl);
        Assert.Contains("Conseil", notice.Message);
        Assert.Equal(SentinelRefusalCause.RuntimeOlder, SentinelRefusalNotice.CauseOf(null, SentinelRuntimeState.Older));
        Assert.Equal(SentinelRuntimeState.Older, SentinelRefusalNotice.CompareRuntime(true, "32.2.0.201000"));

        var asked = 0;
        string opened = null;
        var parts = new SentinelStartParts
        {
            Installed = true,
            Desktop = true,
            Probe = Refused,
            ReadRuntime = () => SentinelRuntimeState.Missing,
            Culture = System.Globalization.CultureInfo.InvariantCulture,
            UpdatePageUrl = "https://127.0.0.1/update",
            Report = (_, _) => { },
            Ask = _ => { asked++; return true; },
            OpenPage = url => opened = url,
        };
        Assert.False(SentinelRefusalNotice.PassAtStart(parts));
        Assert.Equal(1, asked);
        Assert.Equal("https://127.0.0.1/update", opened);
        // A probe that throws lets the start go on.
        Assert.True(SentinelRefusalNotice.PassAtStart(new SentinelStartParts
        {
            Installed = true, Desktop = true, Probe = () => throw new DllNotFoundException(), Report = (_, _) => { },
        }));
    }
}
