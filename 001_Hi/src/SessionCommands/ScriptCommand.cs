using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.MachiningProcs;
using Hi.Scripting;

namespace Hi.SessionCommands;

/// <summary>
/// A C# script of the mission, run with the <see cref="SessionShell"/> as its globals. The script
/// is checked by the mission policy first; a script that returns actions has them played.
/// </summary>
[DisplayName("Script")]
[CommandCatalog(CommandCategory.Flow, Order = 1)]
public class ScriptCommand : ITitleCommand
{
    public static void Reg(XFactory factory = null)
    {
        (factory ?? XFactory.Default).Generators.TryAdd(XName, (c, d, e, f, g) => new ScriptCommand(c, d));
    }

    public static string XName => nameof(ScriptCommand);

    public ScriptCommand() { }

    public ScriptCommand(XElement src, string baseDirectory)
    {
        // A missing element reads as empty, so a file without Title or Script still loads.
        Title = src.Element(nameof(Title))?.Value ?? string.Empty;
        Script = src.Element(nameof(Script))?.Value ?? string.Empty;
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(XName, new XElement(nameof(Title), Title), new XElement(nameof(Script), Script));

    public string Title { get; set; } = string.Empty;

    /// <summary>The C# script text.</summary>
    public string Script { get; set; } = string.Empty;

    /// <summary>
    /// Run is an iterator: the policy is read and the script checked only when the first action is
    /// pulled, not when Run is called.
    /// </summary>
    public IEnumerable<Action> Run(SessionShell sessionShell)
    {
        var access = ScriptingPolicy.Current.Mission;
        if (access == ScriptAccess.Off)
        {
            sessionShell.ShellProgress?.ConfigurationError(nameof(ScriptCommand), $"{Title}: scripts are off.");
            yield break;
        }
        // The script is created under both Normal and Full access; only Normal runs the check.
        var script = MissionScriptCheck.CreateScript(Script, sessionShell.ProjectService.ScriptOptions);
        if (access == ScriptAccess.Normal)
        {
            var check = MissionScriptCheck.Check(script, sessionShell.CancellationToken);
            if (!check.IsAllowed)
            {
                MissionScriptCheck.ReportRejections(sessionShell.ShellProgress, Title, check);
                yield break;
            }
        }
        object returned = null;
        // The script runs inside this action and blocks the playing thread until it finishes; its
        // result is only read after the action has run.
        yield return () => returned = MissionScriptCheck.RunAsync(script, sessionShell).GetAwaiter().GetResult();
        // If the player pulls on without invoking the first action, returned is still null and
        // nothing more is yielded.
        if (returned is IEnumerable<Action> actions)
            foreach (var action in actions)
                yield return action;
    }

    /// <summary>
    /// A blank title shows the bare "Script" text; otherwise "Script:" followed by the title.
    /// </summary>
    public string GetCommandTitle(ICommandTextSource text)
        => string.IsNullOrWhiteSpace(Title) ? text["Script"] : $"{text["Script"]}:{Title}";
}
