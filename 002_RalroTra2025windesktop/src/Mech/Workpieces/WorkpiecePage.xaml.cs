/*
 * Edits the current machining project's workpiece in a WPF page, with a 3D preview, covering raw
 * and target geometry, the two geometry transformers, material, cutting parameters and initial
 * resolution. Each child control gets getter and setter delegates that read the workpiece through
 * the project service on every call. Changes are written into the workpiece, the displayee's
 * geometry caches are cleared, and an isometric view reset can be queued through the shared
 * LooseRunner. Radio buttons and checkboxes push rendering modes and show flags into the
 * WorkpieceEditorDisplayee, and browse handlers load files into the workpiece and record a path.
 * Dispose releases the runner.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;
using Hi.Geom;
using Hi.RalroTraKits;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Mech.Topo;
using Hi.MillingForces.Fittings;
using Hi.MachiningProcs;
using Hi.NcMech.Workpieces;
using Hi.NcMech.Solids;
using Hi.Physics;
using Microsoft.Win32;
using static Hi.NcMech.Solids.Solid;

namespace RalroTra_2025_win_desktop.Mech.Workpieces
{
    public partial class WorkpiecePage : UserControl, IDisposable
    {
        public LocalProjectService MachiningProjectService { get; }
        /// <summary>
        /// Read through the service on every access, so a null service yields null and each caller
        /// sees the service's current project.
        /// </summary>
        public MachiningProject MachiningProject=>MachiningProjectService?.MachiningProject;

        /// <summary>
        /// Every delegate below goes through this property rather than a stored reference, so after
        /// the management button swaps in another workpiece they act on the new one. It is null
        /// when there is no project.
        /// </summary>
        Workpiece Workpiece => MachiningProject?.Workpiece;

        // Runner for disposing previous camera transition task when starting a new one
        private readonly LooseRunner _looseRunner;
        /// <summary>
        /// Created in InitializeComponents and handed to the render engine. It stays null if setup
        /// throws before that point, which is why the update methods test it.
        /// </summary>
        private WorkpieceEditorDisplayee? _displayee;
        private bool _disposed;
        /// <summary>
        /// Taken from the user config at construction and handed to the displayee, whose Config the
        /// show checkboxes then write their flags into.
        /// </summary>
        private readonly WorkpieceEditorDisplayeeConfig _config;

        private UserService AppService { get; }

        /// <summary>
        /// The fields are assigned before InitializeComponents because its delegates and the
        /// displayee setup use the runner and the config. A failure while wiring is shown to the
        /// user instead of thrown, so the page still exists but may be only partly set up.
        /// </summary>
        public WorkpiecePage(LocalProjectService projectService, UserService appService)
        {
            InitializeComponent();
            _looseRunner = new LooseRunner();
            MachiningProjectService = projectService;
            AppService = appService;
            _config = appService.UserConfig.EquipmentWorkpieceSetupDisplayeeConfig;
            try
            {
                InitializeComponents();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Wires every child control to the workpiece, creates the displayee for the render canvas,
        /// then syncs the display options and the material, cutting parameter and resolution fields
        /// from the current workpiece. It must run after InitializeComponent, since it touches the
        /// named XAML controls.
        /// </summary>
        private void InitializeComponents()
        {
            ObjectManagementButton.TargetObjectGetter = () => Workpiece;
            // Accepts only a Workpiece, and only when a project exists; anything else is ignored.
            // After the swap each sub-control re-reads through its getter, so the whole page shows
            // the new workpiece.
            ObjectManagementButton.TargetObjectSetter = (value) =>
            {
                if (value is Workpiece wp && MachiningProject is not null)
                {
                    MachiningProject.Workpiece = wp;
                    RawGeometryManagementControl.UpdateUI();
                    RawRuntimeGeometryControl.UpdateUI();
                    TargetGeometryManagementControl.UpdateUI();
                    GeomToFixtureTransformerControl.UpdateUI();
                    GeomToProgramZeroTransformerControl.UpdateUI();
                    UpdateWorkpieceMaterialUI();
                    UpdateCuttingParameterUI();
                }
            };
            // Read once here, so a later change of the project's base directory is not seen by the
            // button.
            ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
            ObjectManagementButton.FileExtension = ".Workpiece";
            // Standard file dialog filter made of description and pattern pairs separated by bars:
            // workpiece files first, then all files.
            ObjectManagementButton.FileDescription = "Workpiece Files (*.Workpiece)|*.Workpiece|All Files (*.*)|*.*";
            ObjectManagementButton.LoadType = typeof(Workpiece);
            ObjectManagementButton.EditorPanel = ManagementTabsPanel;
            ObjectManagementButton.RelFile = "Workpiece.xml";
            ObjectManagementButton.LoadResources = [];
            ObjectManagementButton.SetFileDelegate = null;

            // Create and configure the displayee
            _displayee = new WorkpieceEditorDisplayee();
            // Passed as a delegate so the displayee asks for the equipment each time rather than
            // holding the one present now.
            _displayee.MachiningEquipmentGetter = () => MachiningProject?.MachiningEquipment;
            _displayee.Config = _config;
            // Set the render engine displayee
            RenderCanvas.DispEngine.Displayee = _displayee;

            // Initialize view to isometric
            RenderCanvas.DispEngine.SetViewToIsometricView();

            // Initialize display options
            InitializeDisplayOptions();

            // Setup Raw Geometry Management Control
            RawGeometryManagementControl.GetterFunc = () => Workpiece?.InitGeom as IStlSource;
            // The cast is evaluated before the assignment, so a geometry that is not an
            // IMakeXmlSource throws, leaves InitGeom as it was and is reported by the catch. A
            // null geometry passes the cast and clears InitGeom. The raw cache is cleared on every
            // set, but the view is reset only when a different object is given.
            RawGeometryManagementControl.SetterFunc = async (geometry) =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        var oldGeom = Workpiece.InitGeom;
                        Workpiece.InitGeom = (IMakeXmlSource)geometry;
                        _displayee?.ClearRawGeomCache();
                        if(oldGeom!= geometry)
                        {
                            _looseRunner.TryRun(_ =>
                            {
                                RenderCanvas.DispEngine.SetViewToIsometricView();
                            });
                        }
                    }
                    // Awaiting an already completed task continues at once, so the lambda runs
                    // synchronously while still matching the async delegate type.
                    await Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            // Used when the geometry object stays the same but its content changed. Only the
            // cached raw render data is dropped, and the camera is left where it is.
            RawGeometryManagementControl.UpdateByContentFunc = async () =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        _displayee?.ClearRawGeomCache();
                        await Task.CompletedTask;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            RawGeometryManagementControl.UpdateUI();

            // Setup Raw Runtime Geometry Control
            RawRuntimeGeometryControl.GetterFunc = () => Workpiece?.InitGeom as CubeTreeFile;
            // Unlike the common raw geometry path, a content change of the runtime geometry also
            // resets the view to isometric through the runner.
            RawRuntimeGeometryControl.UpdateByContentFunc = async () =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        _displayee?.ClearRawGeomCache();
                        // Adjust view direction after the new geometry order becomes effective
                        _looseRunner.TryRun(_ =>
                        {
                            RenderCanvas.DispEngine.SetViewToIsometricView();
                        });
                    }
                    await Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            // Read once at setup, like the management button's base directory.
            RawRuntimeGeometryControl.BaseDirectory = MachiningProject?.BaseDirectory;
            RawRuntimeGeometryControl.UpdateUI();

            // Setup Geometry Source selection handler
            GeometrySourceComboBox.SelectionChanged += GeometrySourceComboBox_SelectionChanged;

            // Setup Target Geometry Management Control
            TargetGeometryManagementControl.GetterFunc = () => Workpiece?.IdealGeom as IStlSource;
            // Same pattern as the raw setter, for the ideal geometry. An object that is not an
            // IGetStl throws before the assignment and is shown. Otherwise the ideal cache is
            // cleared, and the view is reset only when the object changed.
            TargetGeometryManagementControl.SetterFunc = async (geometry) =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        var oldGeom = Workpiece.IdealGeom;
                        Workpiece.IdealGeom = (IGetStl)geometry;
                        _displayee?.ClearIdealGeomCache();
                        if (oldGeom != geometry)
                        {
                            _looseRunner.TryRun(_ =>
                            {
                                RenderCanvas.DispEngine.SetViewToIsometricView();
                            });
                        }
                    }
                    await Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            // A content-only change drops the cached ideal render data without moving the camera.
            TargetGeometryManagementControl.UpdateByContentFunc = async () =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        _displayee?.ClearIdealGeomCache();
                        await Task.CompletedTask;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            TargetGeometryManagementControl.UpdateUI();

            // Setup Geometry to Fixture Buckle Transformer Control
            GeomToFixtureTransformerControl.GetTransformerFunc = () => Workpiece?.WorkpieceGeomToFixtureBuckleTransformer;
            // Only stores the transformer: no cache is cleared and the view is not reset. With no
            // workpiece the value is dropped.
            GeomToFixtureTransformerControl.SetTransformerFunc = async (transformer) =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        Workpiece.WorkpieceGeomToFixtureBuckleTransformer = transformer;
                        await Task.CompletedTask;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            GeomToFixtureTransformerControl.UpdateUI();

            // Setup Geometry to Program Zero Transformer Control
            GeomToProgramZeroTransformerControl.GetTransformerFunc = () => Workpiece?.WorkpieceGeomToProgramZeroTransformer;
            // Same as the fixture transformer setter, for the program zero transformer.
            GeomToProgramZeroTransformerControl.SetTransformerFunc = async (transformer) =>
            {
                try
                {
                    if (Workpiece is not null)
                    {
                        Workpiece.WorkpieceGeomToProgramZeroTransformer = transformer;
                        await Task.CompletedTask;
                    }

                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            GeomToProgramZeroTransformerControl.UpdateUI();

            // Connect RenderingCanvasToolBar to DispEngine
            ViewDropdown.DispEngine = RenderCanvas.DispEngine;

            // Initialize material and cutting parameter UI
            MaterialTab.Visibility = (AppService.EnablePhysics ? Visibility.Visible : Visibility.Collapsed);
            // The fields are filled even when physics is off and the material tab is collapsed.
            UpdateWorkpieceMaterialUI();
            UpdateCuttingParameterUI();

            // Initialize InitResolution selection
            InitialResolutionComboBox.SelectionChanged += OnInitialResolutionChanged;
            // The handler is attached before the selection is made, so selecting the matching item
            // calls OnInitialResolutionChanged, which writes the same value back. Items are
            // matched by parsing their text. With InitResolution 0.5, an item reading 0.5 is
            // selected; with no equal item, the selection stays as the markup set it.
            if(Workpiece?.InitResolution is not null)
            {
                var resolution = Workpiece.InitResolution;
                var selectedItem = InitialResolutionComboBox.Items
                    .Cast<ComboBoxItem>()
                    .FirstOrDefault(i => double.Parse(i.Content.ToString()) == resolution);
                if (selectedItem is not null)
                {
                    InitialResolutionComboBox.SelectedItem = selectedItem;
                }
            }
        }

        /// <summary>
        /// Sets the controls from the displayee's current modes and flags before any handler is
        /// attached, so this initial sync does not write back into the displayee. A mode other than
        /// the three listed leaves its radio group unchecked.
        /// </summary>
        private void InitializeDisplayOptions()
        {
            // Initialize Raw Geometry Rendering Mode
            switch (_displayee.RawGeomRenderingMode)
            {
                case RenderingModeEnum.Solid:
                    RawShapeSolidRadioButton.IsChecked = true;
                    break;
                case RenderingModeEnum.Edge:
                    RawShapeEdgeRadioButton.IsChecked = true;
                    break;
                case RenderingModeEnum.Hide:
                    RawShapeHideRadioButton.IsChecked = true;
                    break;
            }

            // Disable Edge mode for runtime geometry
            if (GeometrySourceComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                // Any selection made in the markup is in place before the geometry source handler
                // is attached, so that handler has not run for it. The Edge restriction for
                // runtime geometry is therefore applied here.
                var tag= selectedItem.Tag?.ToString();
                if (tag == "RuntimeGeometry")
                {
                    RawShapeEdgeRadioButton.IsEnabled = false;
                }
            }

            // Initialize Target Path Rendering Mode
            switch (_displayee.IdealGeomRenderingMode)
            {
                case RenderingModeEnum.Solid:
                    TargetShapeSolidRadioButton.IsChecked = true;
                    break;
                case RenderingModeEnum.Edge:
                    TargetShapeEdgeRadioButton.IsChecked = true;
                    break;
                case RenderingModeEnum.Hide:
                    TargetShapeHideRadioButton.IsChecked = true;
                    break;
            }

            // Initialize Fixture Rendering Mode
            switch (_displayee.FixtureRenderingMode)
            {
                case RenderingModeEnum.Solid:
                    FixtureSolidRadioButton.IsChecked = true;
                    break;
                case RenderingModeEnum.Edge:
                    FixtureEdgeRadioButton.IsChecked = true;
                    break;
                case RenderingModeEnum.Hide:
                    FixtureHideRadioButton.IsChecked = true;
                    break;
            }

            // Initialize Show CheckBoxes
            ShowGeomAnchorCheckBox.IsChecked = _displayee.Config.ShowGeomAnchor;
            ShowProgramZeroAnchorCheckBox.IsChecked = _displayee.Config.ShowProgramZeroAnchor;
            ShowFixtureBuckleCheckBox.IsChecked = _displayee.Config.ShowFixtureBuckle;
            // This flag lives on the displayee itself, not on its Config like the three above.
            ShowRuntimeGeomCheckBox.IsChecked = _displayee.ShowRuntimeGeom;

            // Attach event handlers for Raw Shape rendering modes
            RawShapeSolidRadioButton.Checked += (s, e) => UpdateRawShapeRenderingMode(RenderingModeEnum.Solid);
            // Only Checked is handled, because a radio button that loses its check raises
            // Unchecked instead. Each choice in a group therefore sends one mode.
            RawShapeEdgeRadioButton.Checked += (s, e) => UpdateRawShapeRenderingMode(RenderingModeEnum.Edge);
            RawShapeHideRadioButton.Checked += (s, e) => UpdateRawShapeRenderingMode(RenderingModeEnum.Hide);

            // Attach event handlers for Target Shape rendering modes
            TargetShapeSolidRadioButton.Checked += (s, e) => UpdateTargetShapeRenderingMode(RenderingModeEnum.Solid);
            TargetShapeEdgeRadioButton.Checked += (s, e) => UpdateTargetShapeRenderingMode(RenderingModeEnum.Edge);
            TargetShapeHideRadioButton.Checked += (s, e) => UpdateTargetShapeRenderingMode(RenderingModeEnum.Hide);

            // Attach event handlers for Fixture rendering modes
            FixtureSolidRadioButton.Checked += (s, e) => UpdateFixtureRenderingMode(RenderingModeEnum.Solid);
            FixtureEdgeRadioButton.Checked += (s, e) => UpdateFixtureRenderingMode(RenderingModeEnum.Edge);
            FixtureHideRadioButton.Checked += (s, e) => UpdateFixtureRenderingMode(RenderingModeEnum.Hide);

            // Attach event handlers for Show CheckBoxes
            ShowGeomAnchorCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.Config.ShowGeomAnchor), true);
            // Checkboxes need both events, since unchecking must turn the flag off. The property
            // name goes in as nameof text, here ShowGeomAnchor.
            ShowGeomAnchorCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.Config.ShowGeomAnchor), false);

            ShowProgramZeroAnchorCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.Config.ShowProgramZeroAnchor), true);
            ShowProgramZeroAnchorCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.Config.ShowProgramZeroAnchor), false);

            ShowFixtureBuckleCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.Config.ShowFixtureBuckle), true);
            ShowFixtureBuckleCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.Config.ShowFixtureBuckle), false);

            ShowRuntimeGeomCheckBox.Checked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowRuntimeGeom), true);
            ShowRuntimeGeomCheckBox.Unchecked += (s, e) => UpdateDisplayOption(nameof(_displayee.ShowRuntimeGeom), false);
        }

        /// <summary>
        /// Each update method checks for a null displayee and shows any exception from the setter
        /// instead of letting it escape the event handler.
        /// </summary>
        private void UpdateRawShapeRenderingMode(RenderingModeEnum mode)
        {
            try
            {
                if(_displayee is not null)
                {
                    _displayee.RawGeomRenderingMode = mode;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Same as UpdateRawShapeRenderingMode, for the ideal geometry's mode.
        /// </summary>
        private void UpdateTargetShapeRenderingMode(RenderingModeEnum mode)
        {
            try
            {
                if(_displayee is not null)
                {
                    _displayee.IdealGeomRenderingMode = mode;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Same as UpdateRawShapeRenderingMode, for the fixture's mode.
        /// </summary>
        private void UpdateFixtureRenderingMode(RenderingModeEnum mode)
        {
            try
            {
                if(_displayee is not null)
                {
                    _displayee.FixtureRenderingMode = mode;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Dispatches by name text. nameof keeps only the last identifier, so the Config flags
        /// arrive as ShowGeomAnchor, ShowProgramZeroAnchor and ShowFixtureBuckle, and the
        /// displayee's own flag arrives as ShowRuntimeGeom. A name matching no case changes
        /// nothing.
        /// </summary>
        private void UpdateDisplayOption(string propertyName, bool value)
        {
            try
            {
                if(_displayee is not null)
                {
                    switch (propertyName)
                    {
                        case nameof(_displayee.Config.ShowGeomAnchor):
                            _displayee.Config.ShowGeomAnchor = value;
                            break;
                        case nameof(_displayee.Config.ShowProgramZeroAnchor):
                            _displayee.Config.ShowProgramZeroAnchor = value;
                            break;
                        case nameof(_displayee.Config.ShowFixtureBuckle):
                            _displayee.Config.ShowFixtureBuckle = value;
                            break;
                        case nameof(_displayee.ShowRuntimeGeom):
                            _displayee.ShowRuntimeGeom = value;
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
        /// Loads a material file chosen from anywhere, starting in the project folder. A file under
        /// the project base directory is loaded by base directory and relative path, and that
        /// relative path is recorded. Any other file is loaded by its full path and recorded as
        /// Resource/WorkpieceMaterial plus its file name. FindResource throws for a missing
        /// resource key, and the outer catch shows that.
        /// </summary>
        private void BrowseWorkpieceMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no workpiece there is nothing to assign, so no dialog is shown.
                if (Workpiece is null)
                    return;

                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = $"{Application.Current.FindResource("Workpiece_Material")}|*.WorkpieceMaterial",
                    Title = Application.Current.FindResource("Workpiece_Material_Select") as string,
                    InitialDirectory = MachiningProject?.BaseDirectory ?? AppDomain.CurrentDomain.BaseDirectory
                };

                // ShowDialog returns a nullable bool, and only true means a file was chosen;
                // cancelling leaves the workpiece unchanged.
                if (openFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        var filePath = openFileDialog.FileName;
                        var baseDir = MachiningProject?.BaseDirectory;
                        // A base directory is required even for files outside it. Without one the
                        // user gets an error box and nothing is loaded.
                        if (baseDir is null)
                        {
                            MessageBox.Show(
                                Application.Current.FindResource("Error_NoBaseDirectory") as string,
                                Application.Current.FindResource("Error_Message") as string,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        if (PathUtil.IsDescendant(filePath, baseDir))
                        {
                            var relipath = PathUtil.GetRelativePath(baseDir, filePath);
                            // The load runs before the assignment, so a failing load leaves both
                            // the material and its recorded file unchanged and reaches the inner
                            // catch.
                            Workpiece.WorkpieceMaterial =
                                XFactory.GenByFile<WorkpieceMaterial>(
                                    baseDir,
                                    relipath,
                                    GenMode.MethodCreate);
                            Workpiece.WorkpieceMaterialFile = relipath;
                        }
                        else
                        {
                            Workpiece.WorkpieceMaterial =
                                XFactory.GenByFile<WorkpieceMaterial>(
                                    null,
                                    filePath,
                                    GenMode.MethodCreate);
                            // For example, a picked Steel.WorkpieceMaterial in an outside folder
                            // is recorded as Resource\WorkpieceMaterial\Steel.WorkpieceMaterial,
                            // while the material itself is read from the picked path.
                            Workpiece.WorkpieceMaterialFile = Path.Combine("Resource", "WorkpieceMaterial", Path.GetFileName(filePath));
                        }

                        // Refreshes the fields and re-attaches the note handler for the new
                        // material, then reports the file name.
                        UpdateWorkpieceMaterialUI();
                        MessageKit.AddMessage($"{Application.Current.FindResource("Workpiece_Material_Loaded")}: {Path.GetFileName(filePath)}");
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtil.ShowException(ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Same flow as the material browse, for a cutting parameter file with the mp extension. It
        /// is loaded as ICuttingPara and, when outside the project, recorded under
        /// Resource/CuttingParameter.
        /// </summary>
        private void BrowseCuttingParameterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Workpiece is null)
                    return;

                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = $"{Application.Current.FindResource("Workpiece_CuttingParameter")}|*.mp",
                    Title = Application.Current.FindResource("Workpiece_CuttingParameter_Select") as string,
                    InitialDirectory = MachiningProject?.BaseDirectory ?? AppDomain.CurrentDomain.BaseDirectory
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        var filePath = openFileDialog.FileName;
                        var baseDir = MachiningProject?.BaseDirectory;
                        if (baseDir is null)
                        {
                            MessageBox.Show(
                                Application.Current.FindResource("Error_NoBaseDirectory") as string,
                                Application.Current.FindResource("Error_Message") as string,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        if (PathUtil.IsDescendant(filePath, baseDir))
                        {
                            var relipath = PathUtil.GetRelativePath(baseDir, filePath);
                            Workpiece.CuttingPara =
                                XFactory.GenByFile<ICuttingPara>(
                                    baseDir,
                                    relipath,
                                    GenMode.MethodCreate);
                            Workpiece.CuttingParaFile = relipath;
                        }
                        else
                        {
                            Workpiece.CuttingPara =
                                XFactory.GenByFile<ICuttingPara>(
                                    null,
                                    filePath,
                                    GenMode.MethodCreate);
                            // For example, Mill.mp picked outside the project is recorded as
                            // Resource\CuttingParameter\Mill.mp.
                            Workpiece.CuttingParaFile = Path.Combine("Resource", "CuttingParameter", Path.GetFileName(filePath));
                        }

                        UpdateCuttingParameterUI();
                        MessageKit.AddMessage($"{Application.Current.FindResource("Workpiece_CuttingParameter_Loaded")}: {Path.GetFileName(filePath)}");
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtil.ShowException(ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Browses the application's own Resource/WorkpieceMaterial folder, creating it first so
        /// the dialog can open there; CreateDirectory does nothing when the folder already exists.
        /// Every pick, wherever the user navigates, is recorded by its file name under
        /// Resource/WorkpieceMaterial.
        /// </summary>
        private void BrowseWorkpieceMaterialResourceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Workpiece is null)
                    return;

                var resourceDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "WorkpieceMaterial");
                Directory.CreateDirectory(resourceDir);

                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = $"{Application.Current.FindResource("Workpiece_Material")}|*.WorkpieceMaterial",
                    Title = Application.Current.FindResource("Workpiece_Material_Select") as string,
                    InitialDirectory = resourceDir
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        var filePath = openFileDialog.FileName;
                        var baseDir = MachiningProject?.BaseDirectory;
                        if (baseDir is null)
                        {
                            MessageBox.Show(
                                Application.Current.FindResource("Error_NoBaseDirectory") as string,
                                Application.Current.FindResource("Error_Message") as string,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        // The file is read from the picked location, but only the file name is
                        // recorded, so a later load resolves Resource/WorkpieceMaterial against
                        // the project base directory, not the application folder the dialog
                        // opened in.
                        var relipath = Path.Combine("Resource", "WorkpieceMaterial", Path.GetFileName(filePath));
                        Workpiece.WorkpieceMaterial =
                            XFactory.GenByFile<WorkpieceMaterial>(
                                null,
                                filePath,
                                GenMode.MethodCreate);
                        Workpiece.WorkpieceMaterialFile = relipath;

                        UpdateWorkpieceMaterialUI();
                        MessageKit.AddMessage($"{Application.Current.FindResource("Workpiece_Material_Loaded")}: {Path.GetFileName(filePath)}");
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtil.ShowException(ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Same as the material resource browse, for cutting parameter files in the application's
        /// Resource/CuttingParameter folder.
        /// </summary>
        private void BrowseCuttingParameterResourceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Workpiece is null)
                    return;

                var resourceDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "CuttingParameter");
                Directory.CreateDirectory(resourceDir);

                OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Filter = $"{Application.Current.FindResource("Workpiece_CuttingParameter")}|*.mp",
                    Title = Application.Current.FindResource("Workpiece_CuttingParameter_Select") as string,
                    InitialDirectory = resourceDir
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        var filePath = openFileDialog.FileName;
                        var baseDir = MachiningProject?.BaseDirectory;
                        if (baseDir is null)
                        {
                            MessageBox.Show(
                                Application.Current.FindResource("Error_NoBaseDirectory") as string,
                                Application.Current.FindResource("Error_Message") as string,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }

                        // As with materials, the cutting parameter is read from the picked file
                        // and recorded under Resource/CuttingParameter by its file name.
                        var relipath = Path.Combine("Resource", "CuttingParameter", Path.GetFileName(filePath));
                        Workpiece.CuttingPara =
                            XFactory.GenByFile<ICuttingPara>(
                                null,
                                filePath,
                                GenMode.MethodCreate);
                        Workpiece.CuttingParaFile = relipath;

                        UpdateCuttingParameterUI();
                        MessageKit.AddMessage($"{Application.Current.FindResource("Workpiece_CuttingParameter_Loaded")}: {Path.GetFileName(filePath)}");
                    }
                    catch (Exception ex)
                    {
                        ExceptionUtil.ShowException(ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Shows the recorded file path and the material's name and note, or blanks all three when
        /// there is no workpiece or material. Removing the note handler before adding it keeps at
        /// most one subscription, however often this runs.
        /// </summary>
        private void UpdateWorkpieceMaterialUI()
        {
            if (Workpiece?.WorkpieceMaterial is not null)
            {
                WorkpieceMaterialTextBox.Text = Workpiece.WorkpieceMaterialFile;
                WorkpieceMaterialNameTextBox.Text = Workpiece.WorkpieceMaterial.Name;
                // Setting the note text can raise TextChanged while a handler from an earlier call
                // is still attached; that handler then writes the same note back into the
                // material.
                WorkpieceMaterialNoteTextBox.Text = Workpiece.WorkpieceMaterial.Note;

                // Attach event handler for note changes
                WorkpieceMaterialNoteTextBox.TextChanged -= OnWorkpieceMaterialNoteChanged;
                WorkpieceMaterialNoteTextBox.TextChanged += OnWorkpieceMaterialNoteChanged;
            }
            else
            {
                // The handler may still be attached here, but it checks for a material first, so
                // blanking the box writes nothing.
                WorkpieceMaterialTextBox.Text = string.Empty;
                WorkpieceMaterialNameTextBox.Text = string.Empty;
                WorkpieceMaterialNoteTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Like the material version, except that the name and note are shown and the note handler
        /// attached only when the cutting parameter implements INameNote.
        /// </summary>
        private void UpdateCuttingParameterUI()
        {
            if (Workpiece?.CuttingPara is not null)
            {
                CuttingParameterTextBox.Text = Workpiece.CuttingParaFile;
                if (Workpiece.CuttingPara is INameNote nameNote)
                {
                    CuttingParameterNameTextBox.Text = nameNote.Name;
                    CuttingParameterNoteTextBox.Text = nameNote.Note;

                    // Attach event handler for note changes
                    CuttingParameterNoteTextBox.TextChanged -= OnCuttingParameterNoteChanged;
                    CuttingParameterNoteTextBox.TextChanged += OnCuttingParameterNoteChanged;
                }
            }
            else
            {
                CuttingParameterTextBox.Text = string.Empty;
                CuttingParameterNameTextBox.Text = string.Empty;
                CuttingParameterNoteTextBox.Text = string.Empty;
            }
        }
        /// <summary>
        /// Writes every text change of the note box straight into the current material.
        /// </summary>
        private void OnWorkpieceMaterialNoteChanged(object sender, TextChangedEventArgs e)
        {
            if (Workpiece?.WorkpieceMaterial is not null)
            {
                Workpiece.WorkpieceMaterial.Note = WorkpieceMaterialNoteTextBox.Text;
            }
        }
        /// <summary>
        /// Same for the cutting parameter. A parameter that is not an INameNote has no note to
        /// write.
        /// </summary>
        private void OnCuttingParameterNoteChanged(object sender, TextChangedEventArgs e)
        {
            if (Workpiece?.CuttingPara is not null)
            {
                if (Workpiece.CuttingPara is INameNote nameNote)
                {
                    nameNote.Note = CuttingParameterNoteTextBox.Text;
                }
            }
        }

        /// <summary>
        /// Parses the selected item's text and ignores text that does not parse. The lambda assigns
        /// InitResolution on the current workpiece and returns the assigned value; with no
        /// workpiece, the null-conditional call skips it.
        /// </summary>
        private void OnInitialResolutionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (InitialResolutionComboBox.SelectedItem is ComboBoxItem selectedItem &&
                    double.TryParse(selectedItem.Content.ToString(), out double resolution))
                {
                    Workpiece?.
                        SelfInvoke((workpiece) =>
                        {
                            return workpiece.InitResolution = resolution;
                        });
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Switches which raw geometry editor is active by the item's Tag text. A tag other than
        /// CommonGeometry or RuntimeGeometry changes nothing.
        /// </summary>
        private void GeometrySourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (GeometrySourceComboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    var tag = selectedItem.Tag?.ToString();

                    if (tag == "CommonGeometry")
                    {
                        // Enable raw geometry management control
                        RawGeometryManagementControl.IsEnabled = true;
                        RawRuntimeGeometryControl.IsEnabled = false;
                        RawShapeEdgeRadioButton.IsEnabled = true;
                        RawGeometryManagementControl.UpdateUI();
                    }
                    else if (tag == "RuntimeGeometry")
                    {
                        // Disable raw geometry management control, enable runtime geometry control
                        RawGeometryManagementControl.IsEnabled = false;
                        RawRuntimeGeometryControl.IsEnabled = true;
                        // Disable Edge mode for Raw Shape when using runtime geometry
                        if (_displayee.RawGeomRenderingMode == RenderingModeEnum.Edge)
                        {
                            // The mode is set directly and the radio button is then checked. Its
                            // Checked handler sets Solid again, which gives the same result.
                            UpdateRawShapeRenderingMode(RenderingModeEnum.Solid);
                            RawShapeSolidRadioButton.IsChecked = true;
                        }
                        RawShapeEdgeRadioButton.IsEnabled = false;
                        // Create default CubeTreeFile
                        if (Workpiece is not null && Workpiece.InitGeom is not CubeTreeFile)
                        {
                            // Switching to runtime geometry replaces a non-runtime raw geometry
                            // with a new default CubeTreeFile, so any previous common raw geometry
                            // on the workpiece is dropped rather than kept for switching back.
                            Workpiece.InitGeom = new CubeTreeFile();
                            _displayee?.ClearRawGeomCache();
                        }
                        // The runtime control's getter yields InitGeom only when it is a
                        // CubeTreeFile, so once the default exists the control has an object to
                        // show.
                        RawRuntimeGeometryControl.UpdateUI();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Runs the shared cleanup with managed resources, then tells the garbage collector the
        /// finalizer need not run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing.
            if (!_disposed)
            {
                // The runner is a managed object, so it is disposed only on an explicit Dispose,
                // never from the finalizer, where it may already have been finalized.
                if (disposing)
                {
                    _looseRunner.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, and passes false so no managed object is touched.
        /// </summary>
        ~WorkpiecePage()
        {
            Dispose(false);
        }
    }
}
