using Hi.Common.Messages;
using Hi.MachiningProcs;
using Xunit;

namespace Hi.Tests.MachiningProcs;

public class SessionMessageHostTests
{
    [Fact]
    public void ServiceMessagesReachTheProjectsMessagePanelHostByRoleAndText()
    {
        var dir = Directory.CreateTempSubdirectory("hi-msg-");
        try
        {
            var service = new LocalProjectService();
            service.NewProject(Path.Combine(dir.FullName, "Main.hincproj"));
            int changes = 0;
            service.MachiningProject.SessionMessageHost.CollectionItemChanged += () => changes++;

            service.ShellProgress.SystemProgress("Play", "line 10 played");
            service.ShellProgress.SystemError("Play", "tool 7 missing");

            var host = service.MachiningProject.SessionMessageHost;
            var errors = host.GetFliteredList(SessionMessageHost.FilterFlag.ShowError, "");
            Assert.Equal(["tool 7 missing"], errors.Select(e => e.MessageOrNcText));
            var all = host.GetFliteredList(SessionMessageHost.FilterFlag.ShowInfo | SessionMessageHost.FilterFlag.ShowError, "LINE");
            Assert.Equal([1], all.Select(e => e.Index));
            Assert.Equal(2, changes);
        }
        finally
        {
            dir.Delete(true);
        }
    }
}
