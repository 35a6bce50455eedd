using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.ShellCommands;

/// <summary>
/// Interface representing a shell command.
/// This interface is used to execute shell commands and retrieve XML representation.
/// </summary>
public interface IShellCommand : IMakeXmlSource
{
    /// <summary>
    /// Executes the shell command.
    /// </summary>
    /// <param name="scriptApi">The runtime API to use when executing the command.</param>
    /// <returns>A list of actions to be performed after the command has been executed.</returns>
    IEnumerable<Action> Run(RuntimeApi scriptApi);
}

/// <summary>
/// Interface representing a <see cref="IShellCommand"/> with a title.
/// </summary>
public interface ITitleCommand : IShellCommand, IMakeXmlSource
{
    /// <summary>
    /// Gets the title of the shell command.
    /// </summary>
    /// <returns>The title of the shell command.</returns>
    string GetCommandTitle();
}
