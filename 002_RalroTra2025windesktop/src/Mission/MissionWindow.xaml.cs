using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.MachiningProcs;
using Hi.SessionCommands;
using RalroTra_2025_win_desktop.Common;

namespace RalroTra_2025_win_desktop.Mission;

/// <summary>
/// Edits the project's mission (its player command, a list of enabled/disabled commands): each
/// entry is edited with its mission panel, or as XML where the command has none.
/// </summary>
public partial class MissionWindow : Window
{
    public LocalProjectService MachiningProjectService { get; }

    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

    /// <summary>
    /// The project's mission as a list; a mission of one command becomes the list's first entry.
    /// </summary>
    private ListCommand? Mission
    {
        // The getter changes the project: a command that is not a ListCommand, or no command, is
        // replaced by a ListCommand stored as the player command.
        get
        {
            if (MachiningProject == null)
                return null;
            if (MachiningProject.PlayerCommand is not ListCommand listCommand)
            {
                listCommand = new ListCommand();
                if (MachiningProject.PlayerCommand != null)
                    listCommand.CommandEntryList.Add(new EnablingWrapper(MachiningProject.PlayerCommand));
                MachiningProject.PlayerCommand = listCommand;
            }
            return listCommand;
        }
    }

    /// <summary>One row of the list: an entry of the mission.</summary>
    public class EntryItem(EnablingWrapper entry)
    {
        public EnablingWrapper Entry { get; } = entry;
        public bool IsEnabled { get => Entry.IsEnabled; set => Entry.IsEnabled = value; }
        /// <summary>
        /// An entry without a command shows an empty title.
        /// </summary>
        public string Title => Entry.Command?.GetType().Name ?? "";
    }

    public MissionWindow(LocalProjectService projectService)
    {
        InitializeComponent();
        MachiningProjectService = projectService;
        UpdateList();
    }

    private void UpdateList(EnablingWrapper? selected = null)
    {
        // Items are rebuilt on every refresh, so selection is matched by Entry, not by item.
        var items = Mission?.CommandEntryList.Select(e => new EntryItem(e)).ToList() ?? [];
        CommandListBox.ItemsSource = items;
        // With no match, including no selected entry, nothing is selected.
        CommandListBox.SelectedItem = items.FirstOrDefault(i => i.Entry == selected);
    }

    private void CommandListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var command = (CommandListBox.SelectedItem as EntryItem)?.Entry.Command;
            // A new editor is made on each selection. Types with a panel come before the default;
            // any other command, NcFileCommand among them, gets the XML editor.
            FrameworkElement? editor = command switch
            {
                null => null,
                PreSettingCommand => new PreSettingCommandPanel(),
                ScriptCommand => new ScriptCommandPanel(),
                NcOptOptionCommand => new NcOptOptionPanel(),
                PostExecutionCommand => new PostExecutionCommandPanel(),
                _ => NewXmlEditor(command),
            };
            if (editor != null)
                editor.DataContext = command;
            CommandEditorPresenter.Content = editor;
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// A command without a panel is edited as XML; the applied object replaces the entry's command.
    /// </summary>
    private XmlEditorPanel NewXmlEditor(object command)
    {
        // Only reached with a non-null command, so an EntryItem is selected. The entry is
        // captured, so an apply still goes to it after the selection moves.
        var entry = ((EntryItem)CommandListBox.SelectedItem).Entry;
        var panel = new XmlEditorPanel { BaseDirectory = MachiningProject?.BaseDirectory ?? "", TargetObject = command };
        panel.ObjectChanged += obj =>
        {
            if (obj is ISessionCommand newCommand)
            {
                entry.Command = newCommand;
                // Reselecting the rebuilt item raises SelectionChanged, which makes an editor for
                // the new command.
                UpdateList(entry);
            }
        };
        return panel;
    }

    private void AddCommand_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Reading Mission may turn the project's command into a list first.
            var mission = Mission;
            if (mission == null)
                return;
            ISessionCommand? command = ((sender as MenuItem)?.Tag as string) switch
            {
                "PreSetting" => new PreSettingCommand(),
                "NcFile" => new NcFileCommand(),
                "Script" => new ScriptCommand(),
                "NcOptOption" => new NcOptOptionCommand(),
                "PostExecution" => new PostExecutionCommand(),
                _ => null
            };
            // A menu item with an unknown tag adds nothing.
            if (command == null)
                return;
            var entry = new EnablingWrapper(command);
            mission.CommandEntryList.Add(entry);
            UpdateList(entry);
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (CommandListBox.SelectedItem is EntryItem item && Mission is { } mission)
        {
            mission.CommandEntryList.Remove(item.Entry);
            // After removal nothing is selected, so the editor is cleared.
            UpdateList();
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(-1);

    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int offset)
    {
        if (CommandListBox.SelectedItem is not EntryItem item || Mission is not { } mission)
            return;
        var list = mission.CommandEntryList;
        // -1 when the entry is no longer in the list.
        int index = list.IndexOf(item.Entry);
        int target = index + offset;
        if (index < 0 || target < 0 || target >= list.Count)
            return;
        // Target is the position after the removal: index 2, offset 1, Count 4 gives target 3,
        // which is the end of the shortened list.
        list.RemoveAt(index);
        list.Insert(target, item.Entry);
        UpdateList(item.Entry);
    }
}
