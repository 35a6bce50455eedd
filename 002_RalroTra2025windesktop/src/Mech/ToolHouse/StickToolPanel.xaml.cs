using System.Windows.Controls;
using Hi.Machining;
using Hi.Milling.Cutters;
using Hi.Milling.MillingTools;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// Edits one milling tool of the tool house: its note, its cutter (a milling cutter's materials in
/// MaterialTabPanel, a freeform remover in FreeformRemoverPanel) and its holder (HolderPanel).
/// Every edit is written into the tool and reported through <see cref="OnToolChanged"/>.
/// </summary>
public partial class StickToolPanel : UserControl
{
    private MillingTool? _millingTool;
    /// <summary>
    /// True while UpdateUI copies the tool into the controls, so the change events those
    /// assignments raise are not taken as user edits.
    /// </summary>
    private bool _isUpdating;
    /// <summary>
    /// Made once and reused; UpdateUI only swaps which one the presenter shows.
    /// </summary>
    private readonly MaterialTabPanel _materialTabPanel = new();
    private readonly FreeformRemoverPanel _freeformRemoverPanel = new();

    public event Action? OnToolChanged;

    public string? BaseDirectory
    {
        get => _materialTabPanel.BaseDirectory;
        set
        {
            // The getter reads the material panel only; the setter keeps all three panels on the
            // same folder.
            HolderPanel.BaseDirectory = value;
            _materialTabPanel.BaseDirectory = value;
            _freeformRemoverPanel.BaseDirectory = value;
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
            // The holder panel may hold a new holder object, so it is written back to the tool.
            _millingTool.Holder = HolderPanel.CurrentHolder;
            OnToolChanged?.Invoke();
        };
        // These panels edit the cutter in place, so the tool needs no assignment, only
        // notification.
        _materialTabPanel.OnMaterialChanged += NotifyToolChanged;
        _freeformRemoverPanel.OnRemoverChanged += NotifyToolChanged;
    }

    private void NotifyToolChanged()
    {
        if (!_isUpdating && _millingTool != null)
            OnToolChanged?.Invoke();
    }

    private void UpdateUI()
    {
        _isUpdating = true;
        try
        {
            NoteTextBox.Text = _millingTool?.Note ?? "";
            HolderPanel.CurrentHolder = _millingTool?.Holder;
            switch (_millingTool?.Cutter)
            {
                case MillingCutter millingCutter:
                    _materialTabPanel.MillingCutter = millingCutter;
                    CutterPresenter.Content = _materialTabPanel;
                    break;
                case FreeformRemover freeformRemover:
                    _freeformRemoverPanel.FreeformRemover = freeformRemover;
                    CutterPresenter.Content = _freeformRemoverPanel;
                    break;
                // A tool without a cutter, or with a cutter of another kind, shows no cutter
                // editor.
                default:
                    CutterPresenter.Content = null;
                    break;
            }
        }
        finally
        {
            // Cleared in finally, so an exception while filling does not leave edits ignored.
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
