using System.ComponentModel;
using Hi.Milling.MillingTools;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// One row of the tool house list: the tool's key, the tool, its shown note and the batch check.
/// </summary>
public class ToolViewModel : INotifyPropertyChanged
{
    private int _key;
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Key
    {
        get => _key;
        set
        {
            _key = value;
            OnPropertyChanged(nameof(Key));
        }
    }

    public MillingTool Tool { get; set; }

    /// <summary>
    /// The tool's note, or its generated description marked with '#' when it has none.
    /// </summary>
    public string DisplayNote =>
        Tool == null ? "" : !string.IsNullOrEmpty(Tool.Note) ? Tool.Note : "#" + Tool.AbstractNote;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
