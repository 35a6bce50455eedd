/*
 * Shows the current machining project on a display canvas. The constructor gets the user and
 * local-project services from the app's service provider and builds the XAML tree. It then gives
 * the canvas's display engine a displayee that reads the project through a delegate.
 */
using System.Windows.Controls;

using Microsoft.Extensions.DependencyInjection;

using Hi.Common;
using Hi.Disp;
using Hi.RalroTraKits;
using Hi.MachiningProcs;
using Hi.Wpf.Disp;

namespace RalroTra_2025_win_desktop.Play;
    
/// <summary>
/// Interaction logic for PlayerPanel.xaml
/// </summary>
public partial class PlayerPanel : UserControl
{
    public UserService AppService { get; }

    public LocalProjectService LocalProjectService { get; }

    public MachiningProject? MachiningProject => this.LocalProjectService?.MachiningProject;

    public DispEngine DispEngine => this.MainCanvas.DispEngine;


    public PlayerPanel()
    {
        this.AppService = App.ServiceProvider.GetRequiredService<UserService>();
        this.LocalProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

        this.InitializeComponent();
        // This must follow InitializeComponent, because DispEngine comes from MainCanvas, which
        // XAML creates. The delegate asks the service each time the displayee calls it, so it
        // returns whichever project the service holds at that moment.
        this.DispEngine.Displayee = new MachiningProjectDisplayee(() => this.LocalProjectService.MachiningProject);
    }
}
