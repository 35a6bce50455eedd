using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.Common.Messages;
using Hi.RalroTraKits;
using RalroTra_2025_win_desktop.Common;
using RalroTra_2025_win_desktop.Disp;
using RalroTra_2025_win_desktop.Geom;
using RalroTra_2025_win_desktop.Mech;
using RalroTra_2025_win_desktop.Mech.Fixtures;
using RalroTra_2025_win_desktop.Mission;
using RalroTra_2025_win_desktop.Mech.Workpieces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RalroTra_2025_win_desktop.Numerical;
using RalroTra_2025_win_desktop.Numerical.Controller;
using System.Runtime.CompilerServices;
using Hi.MachiningProcs;
using RalroTra_2025_win_desktop.Mech.Topo;
using RalroTra_2025_win_desktop.Mech.MachiningChains;
using RalroTra_2025_win_desktop.Mech.ToolHouse;
using RalroTra_2025_win_desktop.Play;
using RalroTra_2025_win_desktop.Resources.Localization;

namespace RalroTra_2025_win_desktop;

/// <summary>
/// Main application window for RalroTra desktop application
/// </summary>
public partial class MainWindow : Window, IDisposable, INotifyPropertyChanged
{
    private bool _disposed = false;
    private bool _isDebugMode = false;
    private MissionWindow? _currentMissionWindow;
    private FixtureWindow? _currentFixtureWindow;
    private WorkpieceWindow? _currentWorkpieceWindow;

    /// <summary>
    /// Log file path for daily message logging
    /// </summary>
    private string LogFilePath => Path.Combine("logs", $"log-{DateTime.Now:yyyy-MM-dd}.txt");

    /// <summary>
    /// Player panel for 3D visualization
    /// </summary>
    private PlayerPanel PlayerPanel { get; }
    
    /// <summary>
    /// Player toolbar with playback controls
    /// </summary>
    private PlayerToolBar PlayerToolBar { get; }
    
    /// <summary>
    /// Rendering canvas toolbar with view controls
    /// </summary>
    private RenderingCanvasToolBar RenderingCanvasToolBar { get; }
    
    /// <summary>
    /// Player extended toolbar with NC-specific controls
    /// </summary>
    private PlayerExtendedRenderingCanvasToolBar PlayerExtendedRenderingCanvasToolBar { get; }
    
    /// <summary>
    /// Gets or sets the debug mode flag
    /// </summary>
    public bool IsDebugMode
    {
        get => _isDebugMode;
        set
        {
            // The event is raised only on a real change, so bindings are not refreshed for no
            // reason.
            if (_isDebugMode != value)
            {
                _isDebugMode = value;
                OnPropertyChanged();
            }
        }
    }


    /// <summary>
    /// Gets or sets whether physics options are visible
    /// </summary>
    public bool IsShowPhysicsOptions
    {
        // The property reads and writes the app config directly, so it has no field of its own.
        get => AppService.UserConfig.ShowPhysicsOptions;
        set
        {
            if (AppService.UserConfig.ShowPhysicsOptions != value)
            {
                AppService.UserConfig.ShowPhysicsOptions = value;
                // Every change is saved at once, so the choice survives a restart.
                AppService.LooseSaveUserConfig();
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets whether the application is physics licensed (read-only)
    /// </summary>
    public bool IsPhysicsLicensed => AppService.IsPhysicsLicensed;

    private MachiningProject? MachiningProject
    {
        // The project and its path live in the shared service, and this window only forwards to
        // it.
        get => LocalProjectService.MachiningProject;
        set => LocalProjectService.MachiningProject = value;
    }

    private string? MachiningProjectPath
    {
        get => LocalProjectService.MachiningProjectPath;
        set => LocalProjectService.MachiningProjectPath = value;
    }

    public LocalProjectService LocalProjectService { get; }

    /// <summary>
    /// Application service for configuration management
    /// </summary>
    private UserService AppService { get; }

    /// <summary>
    /// Language manager for localization
    /// </summary>
    private LanguageManager LanguageManager { get; }

    #region Property Change

    /// <summary>
    /// Event raised when a property value changes
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// Raises the PropertyChanged event
    /// </summary>
    /// <param name="propertyName">Name of the property that changed</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    /// <summary>
    /// Constructor for main window with dependency injection
    /// </summary>
    /// <param name="machiningProjectService">Local machining project service</param>
    /// <param name="appService">Application service for configuration management</param>
    /// <param name="languageManager">Language manager for localization</param>
    public MainWindow(
        LocalProjectService machiningProjectService,
        UserService appService,
        LanguageManager languageManager)
    {
        LocalProjectService = machiningProjectService;
        AppService = appService;
        LanguageManager = languageManager;

        // Ensure logs directory exists
        Directory.CreateDirectory("logs");

        // Named controls are null until InitializeComponent has run, and both init methods below
        // use them.
        InitializeComponent();

        // Set DataContext for data binding
        DataContext = this;

        // Setup message kit for application
        InitializeMessageKit();

        // Initialize preference settings
        InitializePreferenceSettings();

        // Initialize player components
        PlayerPanel = new PlayerPanel();
        // These are created after the preference setup, so that setup must not touch any player
        // component.
        PlayerToolBar = new PlayerToolBar();
        RenderingCanvasToolBar = new RenderingCanvasToolBar();
        // The extended toolbar takes the panel's display engine, so the panel has to be built
        // first.
        PlayerExtendedRenderingCanvasToolBar = new PlayerExtendedRenderingCanvasToolBar(PlayerPanel.DispEngine);

        // Setup player panel in content area
        SetupPlayerPanel();

        // Initialize debug mode to false
        IsDebugMode = false;
    }

    private async void InitializeDebugProject()
    {
        try
        {
            // A fixed project path is loaded. Any failure is shown to the user and never leaves
            // this async void method.
            await this.OnLoadProject("C:/RalroTra-Projects/demo-test-1/Main.hincproj");
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Initialize message kit for application messages
    /// </summary>
    private void InitializeMessageKit()
    {
        MessageKit.Default.OnAdding += (message) =>
        {
            string displayText;
            string logText;
            
            // If the message is an Exception, show detailed exception information in brief message area
            if (message is Exception ex)
            {
                displayText = ex.Message;
                logText = $"[{DateTime.Now:HH:mm:ss}] Exception Details:\n{ex}\n";
                
                // Update BriefMessageTextBox with error color
                Dispatcher.Invoke(() =>
                {
                    BriefMessageTextBox.Text = displayText;
                    BriefMessageTextBox.Foreground = System.Windows.Media.Brushes.Red;
                    BriefMessageTextBox.FontWeight = System.Windows.FontWeights.Bold;
                });
            }
            else
            {
                // A null ToString result shows as an empty brief message and is not passed on as
                // null.
                displayText = message.ToString() ?? string.Empty;
                logText = $"[{DateTime.Now:HH:mm:ss}] {message}\n";
                
                // Update BriefMessageTextBox with normal color
                Dispatcher.Invoke(() =>
                {
                    BriefMessageTextBox.Text = displayText;
                    BriefMessageTextBox.Foreground = System.Windows.Media.Brushes.Black;
                    BriefMessageTextBox.FontWeight = System.Windows.FontWeights.Normal;
                });
            }
            
            // Save message to log file
            Directory.CreateDirectory("logs");
            // The path is built again for each message, so messages after midnight go into the
            // next day's file.
            File.AppendAllText(LogFilePath, logText);
            // The message is returned unchanged so that other OnAdding handlers still receive it.
            return message;
        };
    }

    /// <summary>
    /// Initialize preference settings controls
    /// </summary>
    private void InitializePreferenceSettings()
    {
        // Initialize language selection
        EnglishRadioButton.Checked += OnLanguageChanged;
        SimplifiedChineseRadioButton.Checked += OnLanguageChanged;
        TraditionalChineseRadioButton.Checked += OnLanguageChanged;

        // Set initial state based on current configuration
        switch (LanguageManager.CurrentLanguage)
        {
            case "en":
                EnglishRadioButton.IsChecked = true;
                break;
            case "zh-Hans":
                SimplifiedChineseRadioButton.IsChecked = true;
                break;
            case "zh-Hant":
                TraditionalChineseRadioButton.IsChecked = true;
                break;
            // An unknown or empty language code shows English as selected, and through the Checked
            // handler switches the app to "en".
            default:
                EnglishRadioButton.IsChecked = true;
                break;
        }

        // Initialize physics options based on license and AppConfig
        // Force UI update by triggering property change notifications
        OnPropertyChanged(nameof(IsShowPhysicsOptions));
        OnPropertyChanged(nameof(IsPhysicsLicensed));
        
        // Additional logic: if not licensed, ensure ShowPhysicsOptions is false
        if (!IsPhysicsLicensed && IsShowPhysicsOptions)
        {
            // This setter saves the user config, so an unlicensed start permanently clears a
            // stored true value.
            IsShowPhysicsOptions = false;
        }

        // Initialize cache settings from AppConfig
        GraphicCacheLowerLimitTextBox.Text = AppService.UserConfig.GraphicCacheLowerLimitMb.ToString("F0");
        GraphicCacheUpperLimitTextBox.Text = AppService.UserConfig.GraphicCacheUpperLimitMb.ToString("F0");
        GraphicCacheValueTextBox.Text = AppService.UserConfig.GraphicCacheMb.ToString("F0");
        
        // Initialize slider range based on configured limits
        GraphicCacheSlider.Minimum = AppService.UserConfig.GraphicCacheLowerLimitMb;
        GraphicCacheSlider.Maximum = AppService.UserConfig.GraphicCacheUpperLimitMb;
        // The value is set after Minimum and Maximum because the slider clamps it to the range in
        // force at that moment.
        GraphicCacheSlider.Value = AppService.UserConfig.GraphicCacheMb;
        GraphicCacheSlider.SmallChange = 10;
        GraphicCacheSlider.LargeChange = 100;
        // Ticks start at Minimum and step by TickFrequency, so with a lower limit of 5 the slider
        // only stops at 5, 15, 25 and so on. Any value set in code is pulled to the nearest tick.
        GraphicCacheSlider.IsSnapToTickEnabled = true;
        GraphicCacheSlider.TickFrequency = 10;

        // Setup event handlers for cache controls; a typed value is taken when its box loses focus,
        // so a clamp does not rewrite the text between keystrokes.
        GraphicCacheLowerLimitTextBox.LostKeyboardFocus += OnGraphicCacheLimitChanged;
        GraphicCacheUpperLimitTextBox.LostKeyboardFocus += OnGraphicCacheLimitChanged;
        GraphicCacheValueTextBox.LostKeyboardFocus += OnGraphicCacheValueChanged;
        GraphicCacheSlider.ValueChanged += OnGraphicCacheSliderChanged;
    }

    /// <summary>
    /// Handle language changed event
    /// </summary>
    private void OnLanguageChanged(object sender, RoutedEventArgs e)
    {
        // Checked fires only for the button that became selected, but the state is checked again
        // so a stray event cannot switch language.
        if (sender is RadioButton radioButton && radioButton.IsChecked == true)
        {
            string language;
            if (radioButton == EnglishRadioButton)
                language = "en";
            else if (radioButton == SimplifiedChineseRadioButton)
                language = "zh-Hans";
            else if (radioButton == TraditionalChineseRadioButton)
                language = "zh-Hant";
            else
                return;

            // Use LanguageManager to change language with persistence
            LanguageManager.ChangeLanguage(language);
        }
    }

    /// <summary>
    /// Handle graphic cache limit changed event
    /// </summary>
    private void OnGraphicCacheLimitChanged(object sender, RoutedEventArgs e)
    {
        // Text that does not parse, such as an empty box, is ignored and the last valid limit is
        // kept.
        if (sender is TextBox textBox && double.TryParse(textBox.Text, out double value))
        {
            if (textBox == GraphicCacheLowerLimitTextBox)
            {
                // Ensure lower limit is not negative
                if (value < 0)
                {
                    value = 0;
                    textBox.Text = "0";
                }
                
                AppService.UserConfig.GraphicCacheLowerLimitMb = value;
                // The slider coerces its Value into the new range, and the check below keeps the
                // config in step with it.
                GraphicCacheSlider.Minimum = value;
                
                // Adjust current cache value if it's below new minimum
                if (GraphicCacheSlider.Value < value)
                {
                    // This raises the slider's ValueChanged, which also stores the new cache value
                    // in the config.
                    GraphicCacheSlider.Value = value;
                }
                AppService.LooseSaveUserConfig();
            }
            else if (textBox == GraphicCacheUpperLimitTextBox)
            {
                // Ensure upper limit is not less than lower limit
                if (value < AppService.UserConfig.GraphicCacheLowerLimitMb)
                {
                    // The upper limit is held at or above the stored lower limit, e.g. typing 50
                    // while the lower limit is 100 shows and stores 100.
                    value = AppService.UserConfig.GraphicCacheLowerLimitMb;
                    textBox.Text = value.ToString();
                }
                
                AppService.UserConfig.GraphicCacheUpperLimitMb = value;
                GraphicCacheSlider.Maximum = value;
                
                // Adjust current cache value if it's above new maximum
                if (GraphicCacheSlider.Value > value)
                {
                    GraphicCacheSlider.Value = value;
                }
                AppService.LooseSaveUserConfig();
            }
        }
    }

    /// <summary>
    /// Handle graphic cache value changed event (user input)
    /// </summary>
    private void OnGraphicCacheValueChanged(object sender, RoutedEventArgs e)
    {
        var currentText = GraphicCacheValueTextBox.Text;
        var sliderValue = GraphicCacheSlider.Value.ToString("F0");
        
        // The slider handler writes its value back into this box as "F0" text; when the text
        // already equals the slider value it is skipped.
        if (currentText != sliderValue && double.TryParse(GraphicCacheValueTextBox.Text, out double cacheValue))
        {
            // Round to integer since we only display integer values
            cacheValue = Math.Round(cacheValue);
            
            // Validate range
            if (cacheValue < AppService.UserConfig.GraphicCacheLowerLimitMb)
            {
                cacheValue = AppService.UserConfig.GraphicCacheLowerLimitMb;
                GraphicCacheValueTextBox.Text = cacheValue.ToString("F0");
            }
            else if (cacheValue > AppService.UserConfig.GraphicCacheUpperLimitMb)
            {
                cacheValue = AppService.UserConfig.GraphicCacheUpperLimitMb;
                GraphicCacheValueTextBox.Text = cacheValue.ToString("F0");
            }
            
            // Update slider to match the text
            AppService.UserConfig.GraphicCacheMb = (int)cacheValue;
            // Setting the slider raises OnGraphicCacheSliderChanged, which rewrites this text and
            // saves the config again. Snapping to ticks can move the value, e.g. typing 255 with a
            // lower limit of 0 ends up as 260 in both the slider and the config.
            GraphicCacheSlider.Value = cacheValue;
            AppService.LooseSaveUserConfig();
        }
    }

    /// <summary>
    /// Handle graphic cache slider changed event
    /// </summary>
    private void OnGraphicCacheSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Round to integer and update both value and text
        var roundedValue = Math.Round(e.NewValue);
        // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14.
        AppService.UserConfig.GraphicCacheMb = (int)roundedValue;
        GraphicCacheValueTextBox.Text = AppService.UserConfig.GraphicCacheMb.ToString("F0");
        AppService.LooseSaveUserConfig();
    }

    /// <summary>
    /// Handle step present preference button click
    /// </summary>
    private void OnStepPresentPreference(object sender, RoutedEventArgs e)
    {
        try
        {
            var preferenceWindow = App.ServiceProvider.GetRequiredService<RalroTra_2025_win_desktop.Preference.StepPresentPreferenceWindow>();
            preferenceWindow.Owner = this;
            preferenceWindow.Show();
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle show log button click
    /// </summary>
    private void OnShowLog(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(LogFilePath))
            {
                // Open log file with default text editor
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = LogFilePath,
                    UseShellExecute = true
                });
            }
            else
            {
                MessageBox.Show(
                    Application.Current.TryFindResource("Dialog_LogFile_NotExists") as string 
                        ?? "No log file exists for today.", 
                    "Information", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(
                    Application.Current.TryFindResource("Dialog_LogFile_Open_Error") as string 
                        ?? "Failed to open log file: {0}", 
                    ex.Message), 
                "Error", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
        }
    }


    /// <summary>
    /// Update project path display in the TextBox
    /// </summary>
    private void UpdateProjectPath()
    {
        // A null path and an empty path both show the "no project" placeholder.
        if (string.IsNullOrEmpty(MachiningProjectPath))
        {
            string noProject = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
            ProjectPathTextBox.Text = noProject;
        }
        else
        {
            ProjectPathTextBox.Text = MachiningProjectPath;
        }
    }

    /// <summary>
    /// Handle new project menu item click
    /// </summary>
    private void OnNewProject(object sender, RoutedEventArgs e)
    {
        try
        {
            string title = Application.Current.TryFindResource("Dialog_NewProject_Title") as string ?? "Create New Project";
            string filter = Application.Current.TryFindResource("FileDialog_ProjectFiles") as string ?? "RalroTra Project Files (*.hincproj)|*.hincproj|All Files (*.*)|*.*";

            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".hincproj",
                Filter = filter,
                Title = title
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // The service keeps the new path, and UpdateProjectPath reads it back from there.
                LocalProjectService.NewProject(saveFileDialog.FileName);

                UpdateProjectPath();

                // Update player toolbar states for the new project
                UpdatePlayerProject();

                // Show success message in brief message area
                string successMsg = Application.Current.TryFindResource("Dialog_NewProject_Success") as string ?? "New project created successfully.";
                MessageKit.AddMessage(successMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle load project menu item click
    /// </summary>
    private async void OnLoadProject(object sender, RoutedEventArgs e)
    {
        try
        {
            // Select project file to open
            string filter = Application.Current.TryFindResource("FileDialog_ProjectFiles") as string ?? "RalroTra Project Files (*.hincproj)|*.hincproj|All Files (*.*)|*.*";
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                DefaultExt = ".hincproj",
                Filter = filter
            };

            if (openFileDialog.ShowDialog() == true)
            {
                await OnLoadProject(openFileDialog.FileName);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// This overload does the loading for both the Load menu item and the fixed debug path, and
    /// shows its own errors.
    /// </summary>
    private async Task OnLoadProject(string filePath)
    {
        try
        {
            await LocalProjectService.LoadProject(filePath);

            UpdateProjectPath();

            // Update player toolbar states for the loaded project
            UpdatePlayerProject();

            // Find PlayerPanel to set isometric view after loading project
            var playerPanel = ContentPanel.Children.OfType<PlayerPanel>().FirstOrDefault();

            // The view change runs on a thread-pool thread and is awaited, so the success message
            // comes only after it has finished.
            await Task.Run(() =>
            {
                // With no PlayerPanel among the content children this does nothing and the load
                // still counts as successful.
                playerPanel?.DispEngine.SetViewToIsometricView();
            }).ShowIfCatched(this);

            // Show success message in brief message area
            string successMsg = Application.Current.TryFindResource("Dialog_LoadProject_Success") as string ?? "Project loaded successfully from {0}";
            // The file path fills the {0} placeholder of the localized template.
            MessageKit.AddMessage(string.Format(successMsg, filePath));
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Update button states of the extended player toolbar
    /// </summary>
    private void UpdatePlayerProject()
    {
        PlayerExtendedRenderingCanvasToolBar.UpdateButtonStates();
    }

    /// <summary>
    /// Handle save project menu item click
    /// </summary>
    private void OnSaveProject(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saving needs an open project; without one only a warning is logged.
            if (MachiningProject == null)
            {
                string noProjectMsg = Application.Current.TryFindResource("Dialog_NoProject_Warning") as string ?? "No project is currently open.";
                MessageKit.AddWarning(noProjectMsg);
                return;
            }

            if (string.IsNullOrEmpty(MachiningProjectPath))
            {
                // A project that has never been saved has no path, so saving falls back to Save
                // As.
                OnSaveProjectAs(sender, e);
                return;
            }

            LocalProjectService.SaveProject();
            
            // Show success message in brief message area
            string successMsg = Application.Current.TryFindResource("Dialog_SaveProject_Success") as string ?? "Project saved successfully.";
            MessageKit.AddMessage(successMsg);
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle save project as menu item click
    /// </summary>
    private void OnSaveProjectAs(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject == null)
            {
                string noProjectMsg = Application.Current.TryFindResource("Dialog_NoProject_Warning") as string ?? "No project is currently open.";
                MessageKit.AddWarning(noProjectMsg);
                return;
            }

            string filter = Application.Current.TryFindResource("FileDialog_ProjectFiles") as string ?? "RalroTra Project Files (*.hincproj)|*.hincproj|All Files (*.*)|*.*";

            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".hincproj",
                Filter = filter
            };

            // If the dialog is cancelled nothing is saved and no message is shown.
            if (saveFileDialog.ShowDialog() == true)
            {
                LocalProjectService.SaveAsProject(saveFileDialog.FileName);
                UpdateProjectPath();
                
                // Show success message in brief message area
                string successMsgTemplate = Application.Current.TryFindResource("Dialog_SaveProjectAs_Success") as string ?? "Project saved successfully to {0}";
                MessageKit.AddMessage(string.Format(successMsgTemplate, saveFileDialog.FileName));
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle machining chain menu item click
    /// </summary>
    private void OnMachineTool(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject != null)
            {
                // These editors need an open project. Whether each click creates a new window
                // depends on how the service is registered.
                var machiningChainWindow = App.ServiceProvider.GetRequiredService<MachiningChainWindow>();
                machiningChainWindow.Owner = this;
                machiningChainWindow.Show();
            }
            else
            {
                string noProjectMsg = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                MessageKit.AddMessage(noProjectMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle tool house menu item click
    /// </summary>
    private void OnToolHouse(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject != null)
            {
                var toolHouseWindow = App.ServiceProvider.GetRequiredService<ToolHouseWindow>();
                toolHouseWindow.Owner = this;
                toolHouseWindow.Show();
            }
            else
            {
                string noProjectMsg = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                MessageKit.AddMessage(noProjectMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle fixture menu item click
    /// </summary>
    private void OnFixture(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject != null)
            {
                // The field is passed by ref so the helper can reuse an open window or store a
                // newly created one.
                var (fixtureWindow, isNewWindow) = App.ServiceProvider.ShowOrActivateWindow(ref _currentFixtureWindow, this);
                if (isNewWindow)
                {
                    // Clearing the field on close makes the next click create a new window. The
                    // handler is only added for new windows, so reused windows do not get extra
                    // handlers.
                    fixtureWindow.Closed += (s, args) => _currentFixtureWindow = null;
                }
            }
            else
            {
                string noProjectMsg = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                MessageKit.AddMessage(noProjectMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }


    /// <summary>
    /// Handle workpiece menu item click
    /// </summary>
    private void OnWorkpiece(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject != null)
            {
                // Same single-instance handling as the fixture window.
                var (workpieceWindow, isNewWindow) = App.ServiceProvider.ShowOrActivateWindow(ref _currentWorkpieceWindow, this);
                if (isNewWindow)
                {
                    workpieceWindow.Closed += (s, args) => _currentWorkpieceWindow = null;
                }
            }
            else
            {
                string noProjectMsg = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                MessageKit.AddMessage(noProjectMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle controller menu item click
    /// </summary>
    private void OnController(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject != null)
            {
                var controllerWindow = App.ServiceProvider.GetRequiredService<ControllerWindow>();
                controllerWindow.Owner = this;
                controllerWindow.Show();
            }
            else
            {
                string noProjectMsg = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                MessageKit.AddMessage(noProjectMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }


    /// <summary>
    /// Handle transformers menu item click
    /// </summary>
    private void OnTransformers(object sender, RoutedEventArgs e)
    {
        try
        {
            // Open TransformerDemoWindow directly
            var transformerDemoWindow = App.ServiceProvider.GetRequiredService<TransformerDemoWindow>();
            transformerDemoWindow.Owner = this;
            transformerDemoWindow.Show();
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle geometry management menu item click
    /// </summary>
    private void OnGeometryManagement(object sender, RoutedEventArgs e)
    {
        try
        {
            // Open GeometryManagementWindow
            var geometryManagementWindow = App.ServiceProvider.GetRequiredService<GeometryManagementWindow>();
            geometryManagementWindow.Owner = this;
            geometryManagementWindow.Show();
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Handle mission menu item click
    /// </summary>
    private void OnMission(object sender, RoutedEventArgs e)
    {
        try
        {
            if (MachiningProject != null)
            {
                // Same single-instance handling as the fixture window.
                var (missionWindow, isNewWindow) = App.ServiceProvider.ShowOrActivateWindow(ref _currentMissionWindow, this);
                if (isNewWindow)
                {
                    missionWindow.Closed += (s, args) => _currentMissionWindow = null;
                }
            }
            else
            {
                string noProjectMsg = Application.Current.TryFindResource("Menu_Project_NoProject") as string ?? "No Project Loaded";
                MessageKit.AddMessage(noProjectMsg);
            }
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }

    /// <summary>
    /// Setup player panel in main window content area
    /// </summary>
    private void SetupPlayerPanel()
    {
        try
        {
            // Clear existing content
            ContentPanel.Children.Clear();

            // Add player panel to content area
            ContentPanel.Children.Add(PlayerPanel);

            // Clear existing toolbars from main window
            MainToolBarTray.ToolBars.Clear();

            // Register player toolbar to main window's toolbar
            MainToolBarTray.ToolBars.Add(PlayerToolBar);

            // Register rendering canvas toolbar to main window's toolbar
            // Set up the reference to display engine before adding to toolbar
            RenderingCanvasToolBar.DispEngine = PlayerPanel.DispEngine;
            // The engine is assigned before the toolbar is added to the tray, so it is already set
            // when the toolbar is first shown.
            MainToolBarTray.ToolBars.Add(RenderingCanvasToolBar);
            
            // Register extended player toolbar to main window's toolbar
            MainToolBarTray.ToolBars.Add(PlayerExtendedRenderingCanvasToolBar);
        }
        catch (Exception ex)
        {
            ex.ShowException(this);
        }
    }


    /// <summary>
    /// Clear all toolbars from main window
    /// </summary>
    private void ClearToolBars()
    {
        MainToolBarTray.ToolBars.Clear();
    }

    /// <summary>
    /// Handle show physics options checkbox changed event
    /// </summary>
    private void OnShowPhysicsOptionsChanged(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            // Without a license the click is undone and neither the config nor the brief message
            // changes.
            if (!IsPhysicsLicensed)
            {
                checkBox.IsChecked = false;
                return;
            }

            // The setter saves the config only when the value actually changes.
            IsShowPhysicsOptions = checkBox.IsChecked == true;

            // The message follows the stored value after it has been set, not the raw checkbox
            // state.
            string messageKey = IsShowPhysicsOptions 
                ? "Menu_Preference_ShowPhysicsOptions_Enabled" 
                : "Menu_Preference_ShowPhysicsOptions_Disabled";
            string defaultMessage = IsShowPhysicsOptions 
                ? "Physics options enabled" 
                : "Physics options disabled";
            string displayMessage = Application.Current.TryFindResource(messageKey) as string ?? defaultMessage;

            MessageKit.AddMessage(displayMessage);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // The finalizer is not needed once Dispose has run.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // Other windows are only closed on an explicit Dispose. A finalizer runs on its own
            // thread, where WPF objects must not be touched.
            if (disposing)
            {
                // Close any open windows
                _currentMissionWindow?.Close();
                // The fields are cleared by their Closed handlers, so a window that is already
                // closed is skipped here.
                _currentFixtureWindow?.Close();
                _currentWorkpieceWindow?.Close();
            }

            // The flag makes repeated Dispose calls do nothing.
            _disposed = true;
        }
    }

    ~MainWindow()
    {
        // Passing false skips the window cleanup above.
        Dispose(false);
    }
}
