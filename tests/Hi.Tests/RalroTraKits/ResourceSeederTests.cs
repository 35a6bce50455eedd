using Xunit;
using Hi.RalroTraKits;

namespace Hi.Tests.RalroTraKits;

public class ResourceSeederTests : IDisposable
{
    /// <summary>
    /// Seed reads this folder beside the test binary. Dispose deletes it, so every test has to
    /// build it again.
    /// </summary>
    readonly string Package = Path.Combine(AppContext.BaseDirectory, ResourceDefaultMarker.FolderName);
    readonly string Target = Directory.CreateTempSubdirectory("hi-resource-").FullName;

    public void Dispose()
    {
        Directory.Delete(Package, true);
        Directory.Delete(Target, true);
    }

    [Fact]
    public void SeedCopiesMarkedEntriesDropsTwinsAndStaleEntriesAndKeepsUserFiles()
    {
        Directory.CreateDirectory(Path.Combine(Package, "Cutters.default"));
        File.WriteAllText(Path.Combine(Package, "Tools.default.xml"), "<Tools/>");
        File.WriteAllText(Path.Combine(Package, "Cutters.default", "a.txt"), "a");
        // Tools.xml is the unmarked twin of the packaged Tools.default.xml. Old.default.xml has no
        // package entry, so it counts as stale. Mine.xml has no marker and must survive.
        File.WriteAllText(Path.Combine(Target, "Tools.xml"), "<Tools/>");
        File.WriteAllText(Path.Combine(Target, "Mine.xml"), "<Mine/>");
        File.WriteAllText(Path.Combine(Target, "Old.default.xml"), "<Old/>");
        Directory.CreateDirectory(Path.Combine(Target, "Cutters.default"));
        File.WriteAllText(Path.Combine(Target, "Cutters.default", "gone.txt"), "g");

        ResourceSeeder.Seed(Target, null);

        Assert.Equal("<Tools/>", File.ReadAllText(Path.Combine(Target, "Tools.default.xml")));
        Assert.False(File.Exists(Path.Combine(Target, "Tools.xml")));
        Assert.False(File.Exists(Path.Combine(Target, "Old.default.xml")));
        Assert.True(File.Exists(Path.Combine(Target, "Mine.xml")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(Target, "Cutters.default", "a.txt")));
        // A marked folder is mirrored, so a file the package lacks is removed from it.
        Assert.False(File.Exists(Path.Combine(Target, "Cutters.default", "gone.txt")));

        // A changed package file overwrites the seeded copy on the next start.
        File.WriteAllText(Path.Combine(Package, "Tools.default.xml"), "<Tools v='2'/>");
        ResourceSeeder.Seed(Target, null);
        Assert.Equal("<Tools v='2'/>", File.ReadAllText(Path.Combine(Target, "Tools.default.xml")));
    }
}
