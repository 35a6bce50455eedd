using Hi.MachiningProcs;

// The web API start: one LocalProjectService, the project named by --project loaded into it, and
// the library's SessionShellController mapped at the address --urls gives.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<LocalProjectService>();
builder.Services.AddControllers()
    .AddApplicationPart(typeof(SessionShellController).Assembly);

var app = builder.Build();
var projectPath = app.Configuration["project"];
if (!string.IsNullOrEmpty(projectPath))
    await app.Services.GetRequiredService<LocalProjectService>().LoadProject(projectPath);
app.MapControllers();
app.Run();

/// <summary>Visible to the tests, which start this host in-process.</summary>
public partial class Program;
