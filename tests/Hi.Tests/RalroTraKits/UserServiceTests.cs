using Xunit;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.MachiningSteps;
using Hi.RalroTraKits;
using Microsoft.Extensions.Logging.Abstractions;

namespace Hi.Tests.RalroTraKits;

public class UserServiceTests : IDisposable
{
    readonly string Dir = Directory.CreateTempSubdirectory("hi-user-").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    [Fact]
    public void UserConfigSavedAndLoadedEqual()
    {
        // UserConfig is registered before it is read back through XFactory below.
        UserConfig.Reg();
        using var service = new UserService(NullLogger.Instance) { UserConfigPath = Path.Combine(Dir, "AppConfig.xml") };
        var config = service.UserConfig;
        config.ShowPhysicsOptions = true;
        config.LanguageCode = "fr";
        config.GraphicCacheLowerLimitMb = 20;
        config.GraphicCacheUpperLimitMb = 800;
        config.DisplayedStepPresentKeyList = [nameof(MachiningStep.Goto), nameof(MachiningStep.ChangeTool)];
        service.SaveUserConfig();

        var loaded = XFactory.GenByFile<UserConfig>(Dir, "AppConfig.xml");
        Assert.True(loaded.ShowPhysicsOptions);
        Assert.Equal("fr", loaded.LanguageCode);
        Assert.Equal(800, loaded.GraphicCacheUpperLimitMb);
        Assert.Equal(config.DisplayedStepPresentKeyList, loaded.DisplayedStepPresentKeyList);
        // Comparing the whole XML source also covers the fields the single asserts skip.
        Assert.True(XNode.DeepEquals(config.MakeXmlSource(Dir, null, false), loaded.MakeXmlSource(Dir, null, false)));
    }

    [Fact]
    public void PhysicsIsRefusedWithoutALicence()
    {
        using var service = new UserService(NullLogger.Instance);
        service.UserConfig.ShowPhysicsOptions = true;
        // ShowPhysicsOptions alone does not turn physics on. EnablePhysics also needs the licence.
        Assert.False(service.IsPhysicsLicensed);
        Assert.False(service.EnablePhysics);
    }

    [Fact]
    public void StepColumnKeysClashAndUnknownKeysAreSkipped()
    {
        using var service = new UserService(NullLogger.Instance);
        var access = new PresentAccess(new PresentAttribute("Extra"), step => 1);
        service.AdditionalStepPresentAccess["Extra"] = access;
        // Added keys come first in the candidate list.
        Assert.Equal("Extra", service.CandidateStepPresentKeyList[0]);
        service.UserConfig.DisplayedStepPresentKeyList = ["Unknown", "Extra"];
        // An unknown displayed key is skipped silently, not thrown.
        Assert.Equal(["Extra"], service.DisplayedStepPresentAccessList.Select(p => p.Key));

        // Reusing a built-in step key as an added key makes building the dictionary throw.
        service.AdditionalStepPresentAccess[nameof(MachiningStep.Goto)] = access;
        Assert.Throws<ArgumentException>(() => service.StepPresentAccessDictionary);
    }
}
