using Hi.Common.Messages;

namespace Hi.MachiningProcs;

/// <summary>
/// The message sink of a session: keeps every reported message and passes it on to the
/// listeners of <see cref="Reported"/>.
/// </summary>
public class ShellProgress : IProgress<IMessage>
{
    private readonly object gate = new();
    private readonly List<IMessage> messages = new();

    /// <summary>Raised on the reporting thread for each message.</summary>
    public event Action<IMessage> Reported;

    /// <summary>A copy of the messages reported so far.</summary>
    public IReadOnlyList<IMessage> Messages
    {
        get { lock (gate) return messages.ToList(); }
    }

    public void Report(IMessage value)
    {
        if (value == null)
            return;
        lock (gate)
            messages.Add(value);
        Reported?.Invoke(value);
    }

    /// <summary>
    /// Appends the kept messages to <paramref name="path"/>, one per line; with
    /// <paramref name="flags"/> given, only the messages whose severity name is among them.
    /// </summary>
    public void AppendToFile(string path, params string[] flags)
    {
        var selected = Messages.Where(m => flags == null || flags.Length == 0
            || flags.Contains(m.GetSeverity().ToString(), StringComparer.OrdinalIgnoreCase));
        if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);
        File.AppendAllLines(path, selected.Select(m => $"{m.GetSeverity()}\t{m.GetCategory()}\t{m.GetId()}\t{m.GetNotification()}"));
    }
}
