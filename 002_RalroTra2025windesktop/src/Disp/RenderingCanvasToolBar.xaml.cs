using System.Windows;
using System.Windows.Controls;
using Hi.Disp;

namespace RalroTra_2025_win_desktop.Disp;

/// <summary>
/// View buttons for a rendering canvas; they act on the display engine the host hands in.
/// </summary>
public partial class RenderingCanvasToolBar : ToolBar
{
    public DispEngine? DispEngine { get; set; }

    public RenderingCanvasToolBar()
    {
        InitializeComponent();
    }

    private void HomeViewButton_Click(object sender, RoutedEventArgs e)
    {
        DispEngine?.SetViewToHomeView();
    }

    private void IsometricViewButton_Click(object sender, RoutedEventArgs e)
    {
        DispEngine?.SetViewToIsometricView();
    }
}
