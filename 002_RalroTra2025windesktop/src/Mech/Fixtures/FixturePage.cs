/*
 * Hosts an editor for the fixture reached through the project service's machining equipment: an
 * object-management button, a geometry control, two transformer controls and a render canvas are
 * all wired to it. Every getter and setter resolves the fixture again at call time through the
 * property chain, so a replaced fixture or project is picked up without rewiring anything. Setters
 * catch their own exceptions and show them against this page. Display checkboxes and radio buttons
 * are first filled from the displayee and only then subscribed, and disposing the page releases
 * the loose runner.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.Geom;
using Hi.RalroTraKits;
using Hi.MachiningProcs;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Solids;
using RalroTra_2025_win_desktop.Disp;
using RalroTra_2025_win_desktop.Common;
using RalroTra_2025_win_desktop.Geom;
using RalroTra_2025_win_desktop.Mech.Topo;

using System.Windows.Controls.Primitives;

namespace RalroTra_2025_win_desktop.Mech.Fixtures;

/// <summary>
/// Interaction logic for FixturePage.xaml
/// </summary>
public partial class FixturePage : UserControl, IDisposable
{
    /// <summary>
    /// The project which we'd like to inspect.
    /// </summary>
    public LocalProjectService MachiningProjectService { get; }

    /// <summary>
    /// The unit which we'd like to inspect.
    /// </summary>
    public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

    /// <summary>
    /// The fixture to be inspected.
    /// </summary>
    Fixture? Fixture => MachiningProject?.MachiningEquipment?.Fixture;

    /// <summary>
    /// Runs the isometric view reset after a geometry replacement; it is disposed only on the
    /// Dispose(true) path.
    /// </summary>
    readonly LooseRunner _looseRunner = new();

    /// <summary>
    /// Created in InitializeComponents, so it stays null if construction fails before that point;
    /// the option handlers check for null.
    /// </summary>
    FixtureEditorDisplayee? _displayee = null;

    #region Disposable

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    bool _disposed = false;

    /// <summary>
    /// The _disposed flag turns repeated calls into no-ops; the runner, a managed object, is
    /// disposed only when called from Dispose, never from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _looseRunner.Dispose();
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Passes false so the finalizer touches no other managed objects, which may already have been
    /// finalized.
    /// </summary>
    ~FixturePage()
    {
        Dispose(false);
    }

    #endregion

    /// <summary>
    /// Taken from the user configuration and handed to the displayee, which shares the same config
    /// object.
    /// </summary>
    readonly FixtureEditorDisplayeeConfig _config;

    public FixturePage(
        LocalProjectService projectService,
        UserService appService)
    {
        // Must run first so that the named XAML controls exist before InitializeComponents reads
        // them.
        InitializeComponent();

        MachiningProjectService = projectService;
        _config = appService.UserConfig.FixtureSetupDisplayeeConfig;

        // A wiring failure is shown to the user instead of aborting construction, so the page can
        // exist only partly wired.
        try
        {
            InitializeComponents();
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    private void InitializeComponents()
    {
        ObjectManagementButton.TargetObjectGetter = () => Fixture;
        // Values that are not a Fixture are ignored, and so is the case of missing equipment;
        // after a replacement, the three controls refresh because their getters now resolve to the
        // new fixture.
        ObjectManagementButton.TargetObjectSetter = (value) =>
        {
            if (value is Fixture fixture)
            {
                if (MachiningProject?.MachiningEquipment != null)
                {
                    MachiningProject.MachiningEquipment.Fixture = fixture;
                    GeometryManagementControl.UpdateUI();
                    GeomToWorkpieceTransformerControl.UpdateUI();
                    GeomToTableTransformerControl.UpdateUI();
                }
            }
        };
        // Null when no project is loaded.
        ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
        ObjectManagementButton.FileExtension = ".Fixture";
        ObjectManagementButton.FileDescription = "Fixture Files (*.Fixture)|*.Fixture|All Files (*.*)|*.*";
        ObjectManagementButton.LoadType = typeof(Fixture);
        ObjectManagementButton.EditorPanel = ManagementTabsPanel;
        ObjectManagementButton.RelFile = "Fixture.xml";
        ObjectManagementButton.LoadResources = new object[] { };
        ObjectManagementButton.SetFileDelegate = null;

        // The displayee reads the fixture through a getter, so it follows replacements made by the
        // management button.
        _displayee = new FixtureEditorDisplayee();
        _displayee.FixtureGetter = () => Fixture;
        _displayee.Config = _config;

        RenderCanvas.DispEngine.Displayee = _displayee;
        RenderCanvas.DispEngine.SetViewToIsometricView();

        // Must come after the displayee is created, since it reads and subscribes to its options.
        InitializeDisplayOptions();

        // Evaluates the Geom getter for its effect alone; the value is discarded.
        _ = Fixture?.Geom;

        // Yields null both when there is no fixture and when Geom is not an IStlSource.
        GeometryManagementControl.GetterFunc = () => Fixture?.Geom as IStlSource;
        // The cast to IGetStl throws for geometry that does not implement it; the catch below
        // reports it. The old reference is captured before assignment: the same instance only has
        // its cache cleared so changed content is re-read, while a new instance resets the view to
        // isometric.
        GeometryManagementControl.SetterFunc = async (geometry) =>
        {
            try
            {
                var fixture = Fixture;

                if (fixture != null)
                {
                    var oldGeomGetter = fixture.Geom;
                    fixture.Geom = (IGetStl)geometry;

                    if (oldGeomGetter == geometry)
                    {
                        fixture.ClearGeomCache();
                    }
                    else
                    {
                        _looseRunner.TryRun(token =>
                        {
                            RenderCanvas.DispEngine.SetViewToIsometricView();
                        });
                    }
                }

                // The lambda must return a Task to fit the control's delegate, although all its
                // work is synchronous.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        };
        // Re-reads the current geometry's content by clearing the cache, without replacing the
        // geometry object.
        GeometryManagementControl.UpdateByContentFunc = async () =>
        {
            try
            {
                var fixture = Fixture;

                if (fixture != null)
                {
                    fixture.ClearGeomCache();
                   
                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        };
        GeometryManagementControl.UpdateUI();

        // Reads and writes the fixture's geometry-to-workpiece transformer; with no fixture, the
        // setter does nothing.
        GeomToWorkpieceTransformerControl.GetTransformerFunc = () => Fixture?.GeomToWorkpieceTransformer;
        GeomToWorkpieceTransformerControl.SetTransformerFunc = async (transformer) =>
        {
            try
            {
                var fixture = Fixture;

                if (fixture != null)
                {
                    fixture.GeomToWorkpieceTransformer = transformer;

                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        };
        GeomToWorkpieceTransformerControl.UpdateUI();

        // Same pattern as above for the geometry-to-table transformer.
        GeomToTableTransformerControl.GetTransformerFunc = () => Fixture?.GeomToTableTransformer;
        GeomToTableTransformerControl.SetTransformerFunc = async (transformer) =>
        {
            try
            {
                var fixture = Fixture;

                if (fixture != null)
                {
                    fixture.GeomToTableTransformer = transformer;

                    await Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        };
        GeomToTableTransformerControl.UpdateUI();

        // The dropdown drives the same engine as the canvas, so view changes apply to this render.
        ViewDropdown.DispEngine = RenderCanvas.DispEngine;
    }

    #region Display Options

    /// <summary>
    /// Initial states are assigned before the handlers are attached, so filling the controls does
    /// not call back into UpdateDisplayOption or UpdateRenderingMode.
    /// </summary>
    private void InitializeDisplayOptions()
    {
        ShowGeomAnchorCheckBox.IsChecked = _displayee.ShowGeomAnchor;

        ShowWorkpieceBuckleCheckBox.IsChecked = _displayee.ShowWorkpieceBuckle;
        ShowTableBuckleCheckBox.IsChecked = _displayee.ShowTableBuckle;

        // A mode outside these three cases leaves every radio button unchecked.
        switch (_displayee.RenderingMode)
        {
            case Solid.RenderingModeEnum.Solid:
                SolidRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Edge:
                EdgeRadioButton.IsChecked = true;
                break;
            case Solid.RenderingModeEnum.Hide:
                HideRadioButton.IsChecked = true;
                break;
        }

        ShowGeomAnchorCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(FixtureEditorDisplayee.ShowGeomAnchor), true);
        ShowGeomAnchorCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(FixtureEditorDisplayee.ShowGeomAnchor), false);

        ShowWorkpieceBuckleCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(FixtureEditorDisplayee.ShowWorkpieceBuckle), true);
        ShowWorkpieceBuckleCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(FixtureEditorDisplayee.ShowWorkpieceBuckle), false);
        ShowTableBuckleCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(FixtureEditorDisplayee.ShowTableBuckle), true);
        ShowTableBuckleCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(FixtureEditorDisplayee.ShowTableBuckle), false);

        SolidRadioButton.Checked += (s, e) => UpdateRenderingMode(Solid.RenderingModeEnum.Solid);
        EdgeRadioButton.Checked += (s, e) => UpdateRenderingMode(Solid.RenderingModeEnum.Edge);
        HideRadioButton.Checked += (s, e) => UpdateRenderingMode(Solid.RenderingModeEnum.Hide);
    }

    /// <summary>
    /// Dispatches on the nameof string passed by the checkbox handlers; a name matching no case is
    /// silently ignored.
    /// </summary>
    private void UpdateDisplayOption(string propertyName, bool value)
    {
        try
        {
            if (_displayee != null)
            {
                switch (propertyName)
                {
                    case nameof(FixtureEditorDisplayee.ShowWorkpieceBuckle):
                        _displayee.ShowWorkpieceBuckle = value;
                        break;

                    case nameof(FixtureEditorDisplayee.ShowTableBuckle):
                        _displayee.ShowTableBuckle = value;
                        break;

                    case nameof(FixtureEditorDisplayee.ShowGeomAnchor):
                        _displayee.ShowGeomAnchor = value;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// Called only from a radio button's Checked event, so unchecking a button never changes the
    /// mode.
    /// </summary>
    private void UpdateRenderingMode(Solid.RenderingModeEnum mode)
    {
        try
        {
            if (_displayee != null)
            {
                _displayee.RenderingMode = mode;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    #endregion
}
