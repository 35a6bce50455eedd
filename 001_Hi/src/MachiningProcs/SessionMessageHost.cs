using Hi.Common.Messages;

namespace Hi.MachiningProcs;

/// <summary>
/// The session messages of a project as the player's message panel lists them: each message the
/// project service reports is kept, numbered, with its role (NC, Info or Error) and its text.
/// </summary>
public class SessionMessageHost
{
    [Flags]
    public enum FilterFlag
    {
        None = 0,
        ShowNc = 1,
        ShowInfo = 2,
        ShowError = 4,
    }

    /// <summary>One listed message.</summary>
    public record Entry(int Index, FilterFlag Role, string MessageRoleText, string MessageOrNcText);

    private readonly object gate = new();
    private readonly List<Entry> entries = new();

    /// <summary>Raised on the reporting thread after a message is added.</summary>
    public event Action CollectionItemChanged;

    /// <summary>Keeps <paramref name="message"/>: errors and warnings in the Error role, the rest in Info.</summary>
    public void Add(IMessage message)
    {
        if (message == null)
            return;
        var severity = message.GetSeverity();
        var role = severity is MessageSeverity.Error or MessageSeverity.Warning ? FilterFlag.ShowError : FilterFlag.ShowInfo;
        lock (gate)
            entries.Add(new Entry(entries.Count + 1, role, severity.ToString(), message.GetNotification()));
        CollectionItemChanged?.Invoke();
    }

    /// <summary>
    /// The kept entries, oldest first, whose role is among <paramref name="filterFlag"/> and whose
    /// text contains <paramref name="filterText"/> (ignoring case; empty text passes all).
    /// </summary>
    public List<Entry> GetFliteredList(FilterFlag filterFlag, string filterText)
    {
        lock (gate)
            return entries.Where(e => (e.Role & filterFlag) != 0
                && (string.IsNullOrEmpty(filterText) || (e.MessageOrNcText ?? "").Contains(filterText, StringComparison.OrdinalIgnoreCase)))
                .ToList();
    }
}
