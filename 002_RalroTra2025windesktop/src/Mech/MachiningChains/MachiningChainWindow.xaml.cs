using System.Windows;
using Hi.Machining;
using Hi.MachiningProcs;

namespace RalroTra_2025_win_desktop.Mech.MachiningChains;

/// <summary>
/// The project's machining equipment (the machine's chain of fixture, workpiece, tool house and
/// spindle): loaded, saved, copied or edited as XML through the object management button, and
/// shown in the view.
/// </summary>
public partial class MachiningChainWindow : Window
{
    public LocalProjectService MachiningProjectService { get; }

    /// <summary>
    /// Null when the service has no project open; every reader below then sees no equipment.
    /// </summary>
    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

    public MachiningChainWindow(LocalProjectService projectService)
    {
        InitializeComponent();
        MachiningProjectService = projectService;

        // Read through MachiningProject on each call, so it follows the project the service holds
        // at that moment.
        ObjectManagementButton.TargetObjectGetter = () => MachiningProject?.MachiningEquipment;
        ObjectManagementButton.TargetObjectSetter = value =>
        {
            // A loaded object that is not MachiningEquipment, or a missing project, is dropped
            // without notice.
            if (value is MachiningEquipment equipment && MachiningProject != null)
            {
                MachiningProject.MachiningEquipment = equipment;
                UpdateUI();
            }
        };
        // Taken once here; a project opened in the service later keeps this folder for the button.
        ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
        ObjectManagementButton.FileExtension = ".MachiningEquipment";
        ObjectManagementButton.FileDescription = "MachiningEquipment Files (*.MachiningEquipment)|*.MachiningEquipment|All Files (*.*)|*.*";
        ObjectManagementButton.LoadType = typeof(MachiningEquipment);
        ObjectManagementButton.EditorPanel = EquipmentPanel;
        ObjectManagementButton.RelFile = "MachiningEquipment.xml";
        ObjectManagementButton.LoadResources = [];
        ObjectManagementButton.SetFileDelegate = null;

        MainCanvas.DispEngine.Displayee = new MachiningProjectDisplayee(() => MachiningProject);
        RenderingCanvasToolBar.DispEngine = MainCanvas.DispEngine;
        MainCanvas.DispEngine.SetViewToIsometricView();
        // The text boxes are filled here and after a set through the button only.
        UpdateUI();
    }

    private void UpdateUI()
    {
        var equipment = MachiningProject?.MachiningEquipment;
        SpindleCapabilityFileTextBox.Text = equipment?.SpindleCapabilityFile ?? "";
        // No equipment or no tool house shows 0.
        ToolCountTextBox.Text = (equipment?.MachiningToolHouse?.Count ?? 0).ToString();
    }
}
