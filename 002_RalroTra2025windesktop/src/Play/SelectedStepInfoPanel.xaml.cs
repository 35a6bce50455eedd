using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Play;

/// <summary>
/// Side panel of the player for the step picked in the view.
/// </summary>
public partial class SelectedStepInfoPanel : UserControl
{
    public SelectedStepInfoPanel()
    {
        InitializeComponent();
    }
}
