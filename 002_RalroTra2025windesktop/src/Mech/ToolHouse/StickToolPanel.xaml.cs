using System.Windows.Controls;
using Hi.Milling.MillingTools;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// Edits one milling tool of the tool house: its note, its holder (HolderPanel) and its cutter's
/// materials (MaterialTabPanel). Every edit is written into the tool and reported through
/// <see cref="OnToolChanged"/>.
/// </summary>
public partial class StickToolPanel : UserControl
{
    private MillingTool? _millingTool;
    private bool _isUpdating;
    private string? _baseDirectory;

    public event Action? OnToolChanged;

    public string? BaseDirectory
    {
        get => _baseDirectory;
        set
        {
            _baseDirectory = value;
            HolderPanel.BaseDirectory = value;
            MaterialTabPanel.BaseDirectory = value;
        }
    }

    public MillingTool? MillingTool
    {
        get => _millingTool;
        set
        {
            _millingTool = value;
            UpdateUI();
        }
    }

    public StickToolPanel()
    {
        InitializeComponent();
        HolderPanel.OnHolderChanged += () =>
        {
            if (_isUpdating || _millingTool == null) return;
            _millingTool.Holder = HolderPanel.CurrentHolder;
            OnToolChanged?.Invoke();
        };
        MaterialTabPanel.OnMaterialChanged += () =>
        {
            if (!_isUpdating && _millingTool != null)
                OnToolChanged?.Invoke();
        };
    }

    private void UpdateUI()
    {
        _isUpdating = true;
        try
        {
            NoteTextBox.Text = _millingTool?.Note ?? "";
            HolderPanel.CurrentHolder = _millingTool?.Holder;
            MaterialTabPanel.MillingCutter = _millingTool?.Cutter;
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating || _millingTool == null) return;
        _millingTool.Note = NoteTextBox.Text;
        OnToolChanged?.Invoke();
    }
}
