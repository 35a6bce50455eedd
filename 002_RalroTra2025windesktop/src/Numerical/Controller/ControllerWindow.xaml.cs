/*
 * Window that shows the service's current machining project on a canvas and lets the user load or
 * save the project's NcEnv. The datum tabs are shown only for Heidenhain controllers. The window
 * subscribes to the project service. Each project change keeps one displayee on the canvas,
 * refreshes the management button's base directory and the brand tabs, and raises PropertyChanged
 * for MachiningProject. Tab visibility changes go through the LooseRunner and are marshalled back
 * to the UI thread. Closing the window disposes it, which unsubscribes from the service and
 * disposes the runner.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.MachiningProcs;
using Hi.Numerical;
using RalroTra_2025_win_desktop.Play;
using System.ComponentModel;
using System.Windows;

namespace RalroTra_2025_win_desktop.Numerical.Controller
{
    public partial class ControllerWindow : Window, INotifyPropertyChanged, IDisposable
    {
        private bool _disposed = false;
        public LocalProjectService LocalProjectService { get; } = null;
        public MachiningProject MachiningProject => LocalProjectService?.MachiningProject;
        /// <summary>
        /// Owned by the window and disposed in Dispose. It runs the tab update that
        /// UpdateBrandSpecificTabs passes to TryRun.
        /// </summary>
        private LooseRunner LooseRunner { get; }
        public bool ShowViewerPanel
        {
            get => _showViewerPanel;
            set
            {
                // Raises PropertyChanged only when the value actually differs. Setting the same
                // value twice notifies once.
                if (_showViewerPanel == value) return;
                _showViewerPanel = value;
                OnPropertyChanged();
            }
        } private bool _showViewerPanel = true;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The project service is required: its event is subscribed right away and unsubscribed in
        /// Dispose, which closing the window runs.
        /// </summary>
        public ControllerWindow(LocalProjectService projectService)
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties, such as
            // MachiningProject and ShowViewerPanel.
            DataContext = this;
            LooseRunner = new LooseRunner();
            LocalProjectService = projectService;
            LocalProjectService.MachiningProjectChanged += OnServiceProjectChanged;
            // Closing the window runs Dispose, so the service subscription ends when the window
            // closes.
            Closed += (s, e) => Dispose();
            // Applies the project the service already holds, so the canvas and tabs are filled
            // without waiting for the next change event.
            OnServiceProjectChanged(MachiningProject, LocalProjectService?.MachiningProjectPath);
            // Yields null when there is no project or no NC runner.
            ObjectManagementButton.TargetObjectGetter = () => MachiningProject?.NcRunner?.NcEnv;
            ObjectManagementButton.TargetObjectSetter = (value) =>
            {
                // Values that are not an NcEnv are ignored. A new NcEnv is applied only when the
                // project has a runner, and the brand tabs are then recomputed for it.
                if (value is NcEnv ncEnv)
                {
                    if (MachiningProject.NcRunner != null)
                    {
                        MachiningProject.NcRunner.NcEnv = ncEnv;
                        UpdateBrandSpecificTabs();
                    }
                }
            };
            ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
            ObjectManagementButton.FileExtension = ".NcEnv";
            ObjectManagementButton.FileDescription = "NcEnv Files (*.NcEnv)|*.NcEnv|All Files (*.*)|*.*";
            ObjectManagementButton.LoadType = typeof(NcEnv);
            ObjectManagementButton.EditorPanel = ManagementTabsPanel;
            ObjectManagementButton.RelFile = "NcEnv.xml";
            ObjectManagementButton.LoadResources = [];
            ObjectManagementButton.SetFileDelegate = null;
            // Both toolbars drive the same engine that the main canvas renders with.
            RenderingCanvasToolBar.DispEngine = MainCanvas.DispEngine;
            ExtendedRenderingCanvasToolBar.DispEngine = MainCanvas.DispEngine;
            this.BrandPanel.BrandChanged += OnBrandChanged;
            UpdateBrandSpecificTabs();
            MainCanvas.DispEngine.SetViewToIsometricView();
        }
        private void OnServiceProjectChanged(MachiningProject project, string path)
        {
            try
            {
                // The displayee is created once; later project changes reuse it, and it reads the
                // service's current project through its getter lambda.
                if (MainCanvas.DispEngine.Displayee is not MachiningProjectDisplayee)
                {
                    var displayee = new MachiningProjectDisplayee(() => MachiningProject);
                    // These flags are set only when the displayee is created. A reused displayee
                    // keeps whatever flags it has.
                    displayee.RenderingFlagBitArray[5] = true;
                    displayee.RenderingFlagBitArray[7] = true;
                    MainCanvas.DispEngine.Displayee = displayee;
                }
                ObjectManagementButton.BaseDirectory = MachiningProject?.BaseDirectory;
                UpdateBrandSpecificTabs();
                // Lets bindings on MachiningProject re-read the service's new project.
                OnPropertyChanged(nameof(MachiningProject));
            }
            catch (Exception ex)
            {
                // Errors are shown to the user instead of propagating out of the service's event.
                ExceptionUtil.ShowException(ex, this);
            }
        }
        private void UpdateBrandSpecificTabs()
        {
            try
            {
                // Without an NcEnv the tabs keep their current visibility.
                if (MachiningProject?.NcRunner?.NcEnv == null) return;
                // The brand is read before TryRun, and the lambda captures only this bool.
                bool isHeidenhain = MachiningProject.NcRunner.NcEnv.CncBrand == CncBrand.Heidenhain;
                LooseRunner.TryRun((ct) =>
                {
                    // Tab items and the toolbar belong to the UI thread, so the lambda switches to
                    // it through the Dispatcher whichever thread runs it.
                    Dispatcher.Invoke(() =>
                    {
                        DatumPresetTabItem.Visibility = isHeidenhain ? Visibility.Visible : Visibility.Collapsed;
                        DatumShiftTabItem.Visibility = isHeidenhain ? Visibility.Visible : Visibility.Collapsed;
                        ExtendedRenderingCanvasToolBar.UpdateStates();
                    });
                });
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
        private void OnBrandChanged(object sender, EventArgs e)
        {
            UpdateBrandSpecificTabs();
        }
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The _disposed flag makes repeated calls harmless. The event unsubscription and runner
        /// disposal run only on the explicit path, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    LocalProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
                    LooseRunner?.Dispose();
                }
                _disposed = true;
            }
        }
        ~ControllerWindow() => Dispose(false);
    }
}
