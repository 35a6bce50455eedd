using System.Windows;
using System.Windows.Controls;
using Hi.Disp;
using Hi.MachiningProcs;

namespace RalroTra_2025_win_desktop.RenderingFlagMenu;

/// <summary>
/// One check item per rendering flag of the machining-project displayee on the engine.
/// </summary>
public partial class RenderingFlagSubmenu : Menu
{
    private DispEngine? _dispEngine;

    /// <summary>
    /// Null without an engine or with another displayee; the items are then disabled.
    /// </summary>
    private MachiningProjectDisplayee? Displayee => _dispEngine?.Displayee as MachiningProjectDisplayee;

    public DispEngine? DispEngine
    {
        get => _dispEngine;
        set
        {
            _dispEngine = value;
            UpdateCheckBoxStates();
        }
    }

    public RenderingFlagSubmenu()
    {
        InitializeComponent();
        // The bit index is the flag's integer value, so each flag's value must be a valid index of
        // the displayee's bit array.
        foreach (RenderingFlag flag in Enum.GetValues<RenderingFlag>())
        {
            // StaysOpenOnClick lets several flags be toggled without the menu closing.
            var item = new MenuItem { Header = flag.ToString(), IsCheckable = true, Tag = flag, StaysOpenOnClick = true };
            item.Click += FlagItem_Click;
            FlagsMenuItem.Items.Add(item);
        }
    }

    /// <summary>
    /// The items do not follow the bit array by themselves; call this after the engine's displayee
    /// or its flags change elsewhere.
    /// </summary>
    public void UpdateCheckBoxStates()
    {
        var flags = Displayee?.RenderingFlagBitArray;
        foreach (MenuItem item in FlagsMenuItem.Items)
        {
            item.IsEnabled = flags != null;
            item.IsChecked = flags != null && flags[(int)(RenderingFlag)item.Tag];
        }
    }

    private void FlagItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && Displayee?.RenderingFlagBitArray is { } flags)
            flags[(int)(RenderingFlag)item.Tag] = item.IsChecked;
    }
}
