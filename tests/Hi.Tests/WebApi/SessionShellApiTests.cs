using System.Net;
using System.Net.Http.Json;
using Hi.MachiningProcs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Hi.Tests.WebApi;

/// <summary>The web API host started in-process on a project the test makes.</summary>
public class SessionShellApiTests : IDisposable
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own directory and hosts.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("hi-webapi-").FullName;
    readonly List<IDisposable> hosts = [];

    public void Dispose()
    {
        // The hosts go first, so nothing started on the project still runs when its directory is
        // removed.
        hosts.ForEach(h => h.Dispose());
        Directory.Delete(dir, true);
    }

    /// <summary>A client of the host started with <c>--project</c> <paramref name="projectPath"/>, or with none.</summary>
    HttpClient Client(string projectPath)
    {
        // The "project" setting plays the part of --project; null starts a host with no project.
        var factory = new WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.UseSetting("project", projectPath));
        hosts.Add(factory);
        return factory.CreateClient();
    }

    string NewProject()
    {
        var path = Path.Combine(dir, "p.hincproj");
        using (var service = new LocalProjectService())
            service.NewProject(path);
        File.WriteAllText(Path.Combine(dir, "part.nc"), "T1 M6\nG0 X0 Y0 Z10\nS1000 G1 Z0 F600\nG1 X60\n");
        return path;
    }

    /// <summary>
    /// Actions take their arguments from the query string and post no body.
    /// </summary>
    static Task<HttpResponseMessage> Post(HttpClient client, string action)
        => client.PostAsync("api/SessionShell/" + action, null);

    /// <summary>
    /// A refusal is a 409 whose body still holds an ApiActionResult with Success false.
    /// </summary>
    static async Task<ApiActionResult> Refused(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        var result = await response.Content.ReadFromJsonAsync<ApiActionResult>();
        Assert.False(result.Success);
        return result;
    }

    [Fact]
    public async Task BeginSessionPlayNcFileReadStepsBackEndSession()
    {
        var client = Client(NewProject());
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "BeginSession")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "PlayNcFile?relNcFilePath=part.nc")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "WriteStepFiles?relFileTemplate=Output/[NcName].step.csv")).StatusCode);
        // Three motion lines, three steps; the rapid moves 10 mm at the controller's 20000 mm/min,
        // the last cuts 60 mm at 600 mm/min with tool 1.
        var rows = File.ReadAllLines(Path.Combine(dir, "Output", "part.step.csv"));
        // 10/20000 min is 0.03 s. The Z10 to Z0 plunge at F600 takes 1 s, and 60/600 min is 6 s.
        Assert.Equal(["StepIndex,ToolId,Duration_s", "0,1,0.03", "1,1,1", "2,1,6"], rows);
        Assert.Equal(HttpStatusCode.OK, (await Post(client, "EndSession")).StatusCode);
        // Once the session ends, playing is refused again.
        Assert.Equal("current-session", (await Refused(await Post(client, "PlayNcFile?relNcFilePath=part.nc"))).Messages.Single().Id);
    }

    [Fact]
    public async Task WithoutSessionOrProjectActionsAreRefused()
    {
        var client = Client(NewProject());
        // With a project but no session, every action is refused the same way.
        foreach (var action in new[] { "Pace", "Reset", "PlayNc?ncText=G1%20X1" })
            Assert.Equal("current-session", (await Refused(await Post(client, action))).Messages.Single().Id);
        Assert.Equal(HttpStatusCode.Conflict, (await client.GetAsync("api/SessionShell/GetToolSetupAngle_deg?toolId=1")).StatusCode);

        // Ending with no session is not refused, even with no project.
        var bare = Client(null);
        Assert.Equal("no-project-loaded", (await Refused(await Post(bare, "BeginSession"))).Messages.Single().Id);
        Assert.Equal(HttpStatusCode.OK, (await Post(bare, "EndSession")).StatusCode);
    }

    [Fact]
    public async Task RefusedPlayAnswersWithTheCollectedMessages()
    {
        var client = Client(NewProject());
        await Post(client, "BeginSession");
        // The missing file is not refused as "current-session". The message takes the action's
        // name as its Id and names the file.
        var message = (await Refused(await Post(client, "PlayNcFile?relNcFilePath=missing.nc"))).Messages.Single();
        Assert.Equal(("Error", "PlayNcFile"), (message.Severity, message.Id));
        Assert.Contains("missing.nc", message.Notification);
    }
}
