using Hi.RalroTraKits;
using Hi.MachiningProcs;
using Hi.NcMech.Fixtures;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Mech.Fixtures;

/// <summary>
/// Interaction logic for FixtureWindow.xaml
/// </summary>
public partial class FixtureWindow : Window
{
    private UserService AppService { get; }

    /// <summary>
    /// The project which we'd like to inspect.
    /// </summary>
    public LocalProjectService MachiningProjectService { get; }

    /// <summary>
    /// The unit which we'd like to inspect.
    /// </summary>
    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

    private readonly FixturePage _fixturePage;

    public FixtureWindow(LocalProjectService projectService, UserService appService)
    {
        InitializeComponent();

        AppService = appService;

        MachiningProjectService = projectService;

        // The page reads its display config from appService, so AppService must be assigned before
        // this line.
        _fixturePage = new(MachiningProjectService, AppService);
        // The page is added in code because it needs constructor arguments that XAML cannot
        // supply.
        MainGrid.Children.Add(_fixturePage);
    }
}
