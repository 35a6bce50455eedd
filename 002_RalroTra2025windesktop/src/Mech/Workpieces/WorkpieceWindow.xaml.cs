using Hi.RalroTraKits;
using Hi.MachiningProcs;
using System.Windows;

namespace RalroTra_2025_win_desktop.Mech.Workpieces;

/// <summary>
/// Interaction logic for WorkpieceWindow.xaml
/// </summary>
public partial class WorkpieceWindow : Window
{
    private UserService AppService { get; }

    public LocalProjectService MachiningProjectService { get; }

    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

    private readonly WorkpiecePage _workpiecePage;

    public WorkpieceWindow(LocalProjectService projectService, UserService appService)
    {
        InitializeComponent();

        AppService = appService;
        MachiningProjectService = projectService;

        // The page takes constructor arguments that XAML cannot supply, so it is added in code.
        _workpiecePage = new(MachiningProjectService, AppService);
        MainGrid.Children.Add(_workpiecePage);
    }
}
