using System.ComponentModel;
using System.Windows;
using Hi.MachiningProcs;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// Hosts the tool house page on the project's tool house; a tool house the page loads in place of
/// it becomes the project's.
/// </summary>
public partial class ToolHouseWindow : Window
{
    public LocalProjectService MachiningProjectService { get; }

    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

    public ToolHouseWindow(LocalProjectService projectService)
    {
        InitializeComponent();
        MachiningProjectService = projectService;

        var equipment = MachiningProject?.MachiningEquipment;
        ToolHousePage.MachiningProjectService = projectService;
        ToolHousePage.BaseDirectory = MachiningProject?.BaseDirectory;
        if (equipment?.MachiningToolHouse != null)
            ToolHousePage.ToolHouse = equipment.MachiningToolHouse;
        ToolHousePage.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(ToolHousePage.ToolHouse) && equipment != null)
                equipment.MachiningToolHouse = ToolHousePage.ToolHouse;
        };
    }
}
