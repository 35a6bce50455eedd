using Xunit;
using Hi.RalroTraKits;

namespace Hi.Tests.RalroTraKits;

public class AdminLayoutTests : IDisposable
{
    readonly string Admin = Directory.CreateTempSubdirectory("hi-admin-").FullName;

    public void Dispose() => Directory.Delete(Admin, true);

    [Fact]
    public void ProjectsHomeIsCreatedUnderTheAdminFolder()
    {
        var problems = new List<ProjectsHomeProblem>();
        var choice = AdminLayout.ResolveProjectsHome(Admin, null, problems);
        Assert.Equal(Path.Combine(Admin, "Projects"), choice.Directory);
        Assert.True(choice.MustCreate);
        var created = AdminLayout.CreateProjectsHome(choice, Admin, null, problems);
        Assert.False(created.MustCreate);
        Assert.True(Directory.Exists(created.Directory));
        Assert.Empty(problems);
        Assert.True(AdminLayout.ResolveProjectsHome(Admin, ".", problems).IsLegacy);
    }

    [Fact]
    public void UnusableSettingFallsBackToTheAdminFolder()
    {
        var configured = "../Elsewhere";
        var problems = new List<ProjectsHomeProblem>();
        var choice = AdminLayout.ResolveProjectsHome(Admin, configured, problems);
        Assert.True(choice.IsLegacy);
        Assert.True(AdminLayout.PathsMatch(Admin, choice.Directory));
        Assert.Equal(configured, Assert.Single(problems).Value);
    }

    [Fact]
    public void TopFolderIgnoresMigrationFoldersAndAnEmptyProjectsFolder()
    {
        Directory.CreateDirectory(Path.Combine(Admin, AdminFolderTop.ProjectsFolderName));
        Directory.CreateDirectory(Path.Combine(Admin, Backup.RalroTra.RalroTraMigration.BackupPrefix));
        var top = AdminFolderTop.Read(Admin);
        Assert.True(top.HasProjects);
        Assert.False(top.HoldsUserContent);
        File.WriteAllText(Path.Combine(Admin, "note.txt"), "");
        Assert.True(AdminFolderTop.Read(Admin).HoldsUserContent);
        Assert.False(AdminFolderTop.Read(Path.Combine(Admin, "missing")).Exists);
    }
}
