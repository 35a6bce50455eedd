using Hi.Common.XmlUtils;
using Hi.MachiningProcs;

namespace Hi.SessionCommands
{
    /// <summary>
    /// A command of a session's mission: run against a <see cref="SessionShell"/>, it yields the
    /// actions that the player plays one pace at a time.
    /// </summary>
    public interface ISessionCommand : IMakeXmlSource
    {
        IEnumerable<Action> Run(SessionShell sessionShell);
    }

    /// <summary>A <see cref="ISessionCommand"/> with a title shown in the mission list.</summary>
    public interface ITitleCommand : ISessionCommand
    {
        string GetCommandTitle(Hi.Common.ICommandTextSource text);
    }
}
