/*
 * Lets a user pick, clear and list the materials of a MillingCutter: a shank material, a flute
 * material and an ordered list of coating layers. Setting the MillingCutter property calls
 * UpdateUI, which copies the cutter's materials into the text boxes and into the observable
 * collection shown by the list box. The browse handlers open a file dialog and turn the chosen
 * path into one relative to BaseDirectory. They load the material through XFactory and store it on
 * the cutter, along with the relative path for shank and flute. They then call ClearCache and
 * raise OnMaterialChanged. The _isUpdating flag keeps UpdateUI and the shank and flute handlers
 * from acting while UpdateUI is writing to the controls.
 */
using System;
using Microsoft.Win32;

using Hi.Common;
using Hi.Common.XmlUtils;
using Hi.Common.Messages;
using Hi.Physics;
using Hi.Milling.Cutters;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse
{
    /// <summary>
    /// Tab panel for managing tool materials (shank, flute, and coating layers).
    /// </summary>
    public partial class MaterialTabPanel : UserControl, INotifyPropertyChanged
    {
        #region Properties

        /// <summary>
        /// Base directory for loading resources and saving files.
        /// </summary>
        public string? BaseDirectory { get; set; }

        /// <summary>
        /// Backing field for MillingCutter; most handlers return early while it is null.
        /// </summary>
        private MillingCutter? _millingCutter;
        /// <summary>
        /// True only while UpdateUI runs. UpdateUI and the shank and flute handlers return at once
        /// when it is set, so control changes made during a refresh neither write back into the
        /// cutter nor start a nested refresh.
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// Gets or sets the milling cutter being edited.
        /// </summary>
        public MillingCutter? MillingCutter
        {
            get => _millingCutter;
            set
            {
                // There is no equality check, so assigning the same cutter again still raises
                // PropertyChanged and redraws the controls from the cutter's current state.
                _millingCutter = value;
                OnPropertyChanged(nameof(MillingCutter));
                // UpdateUI runs after the change notification, so PropertyChanged listeners are
                // called before the controls are refilled.
                UpdateUI();
            }
        }

        /// <summary>
        /// Collection of coating layers for data binding.
        /// </summary>
        private ObservableCollection<ThermalLayer1D> _coatingLayers;

        #endregion

        #region Constructor

        public MaterialTabPanel()
        {
            InitializeComponent();

            // Initialize coating layers collection
            _coatingLayers = new ObservableCollection<ThermalLayer1D>();
            // The list box stays bound to this one collection for the panel's lifetime. UpdateUI
            // only clears and refills it and never replaces it, so the binding stays attached.
            CoatingLayersListBox.ItemsSource = _coatingLayers;
        }

        /// <summary>
        /// Updates the UI controls based on the current MillingCutter properties.
        /// </summary>
        private void UpdateUI()
        {
            // Re-entry guard: a call made while a refresh is already running returns without doing
            // anything.
            if (_isUpdating)
                return;

            try
            {
                _isUpdating = true;

                // With no cutter, the text boxes and coating list are blanked, but the shank
                // grid's Visibility is left as it was.
                if (MillingCutter != null)
                {
                    // Show shank material section only if IntegralMode is Composite
                    ShankMaterialGrid.Visibility = MillingCutter.IntegralMode == 
                        MillingCutter.IntegralModeEnum.Composite 
                            ? Visibility.Visible : Visibility.Collapsed;

                    // Update Shank Material
                    if (MillingCutter.ShankMaterial != null)
                    {
                        // Name and Note go into two separate elements; a null material leaves both
                        // empty.
                        ShankMaterialNameTextBox.Text = MillingCutter.ShankMaterial.Name;
                        ShankMaterialTooltip.Text = MillingCutter.ShankMaterial.Note;
                    }
                    else
                    {
                        ShankMaterialNameTextBox.Text = "";
                        ShankMaterialTooltip.Text = "";
                    }

                    // Update Flute Material
                    if (MillingCutter.FluteMaterial != null)
                    {
                        FluteMaterialNameTextBox.Text = MillingCutter.FluteMaterial.Name;
                        FluteMaterialTooltip.Text = MillingCutter.FluteMaterial.Note;
                    }
                    else
                    {
                        FluteMaterialNameTextBox.Text = "";
                        FluteMaterialTooltip.Text = "";
                    }

                    // Update Coating Layers
                    _coatingLayers.Clear();
                    // _coatingLayers receives the same ThermalLayer1D instances as
                    // CoatingLayerList, not copies, so the remove handler can find a selected
                    // layer in both lists.
                    if (MillingCutter.CoatingLayerList != null)
                    {
                        foreach (var layer in MillingCutter.CoatingLayerList)
                        {
                            _coatingLayers.Add(layer);
                        }
                    }
                }
                else
                {
                    ShankMaterialNameTextBox.Text = "";
                    ShankMaterialTooltip.Text = "";
                    FluteMaterialNameTextBox.Text = "";
                    FluteMaterialTooltip.Text = "";
                    _coatingLayers.Clear();
                }
            }
            catch (Exception ex)
            {
                // An error while filling controls is reported through ExceptionUtil instead of
                // propagating out of the MillingCutter setter.
                ExceptionUtil.ShowException(ex, this);
            }
            finally
            {
                // Reset in finally so that an exception cannot leave the flag set, which would
                // make every later handler and refresh return early.
                _isUpdating = false;
            }
        }

        #endregion

        #region Shank Material Handlers

        /// <summary>
        /// Handler for browsing shank material file.
        /// </summary>
        private void BrowseShankMaterial_Click(object sender, RoutedEventArgs e)
        {
            // This guard is shared by the shank and flute browse and unset handlers: nothing
            // happens with no cutter or while UpdateUI is filling controls.
            if (_isUpdating || MillingCutter == null)
                return;

            try
            {
                // Filter is a '|'-separated list of display-text and pattern pairs. The shank
                // dialog offers the structure and cutter material extensions plus all files, and
                // it opens in BaseDirectory when one is set.
                var dlg = new OpenFileDialog
                {
                    Title = "Select Shank Material",
                    Filter = $"Structure Material (*.{StructureMaterial.XName})|*.{StructureMaterial.XName}|" +
                             $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|" +
                             "All Files (*.*)|*.*",
                    InitialDirectory = BaseDirectory ?? ""
                };

                // ShowDialog returns a nullable bool, and only true (a confirmed choice) loads a
                // file. Cancelling or closing the dialog leaves the cutter untouched.
                if (dlg.ShowDialog() == true)
                {
                    LoadShankMaterial(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for browsing shank material from resources.
        /// </summary>
        private void BrowseShankResourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || MillingCutter == null)
                return;

            try
            {
                // Same dialog as the plain browse, but it opens in the StructureMaterial resource
                // folder chosen by GetResourceDirectory.
                var dlg = new OpenFileDialog
                {
                    Title = "Select Shank Material from Resources",
                    Filter = $"Structure Material (*.{StructureMaterial.XName})|*.{StructureMaterial.XName}|" +
                             $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|" +
                             "All Files (*.*)|*.*",
                    InitialDirectory = GetResourceDirectory("StructureMaterial")
                };

                if (dlg.ShowDialog() == true)
                {
                    LoadShankMaterial(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Loads a shank material from the specified file path.
        /// </summary>
        private void LoadShankMaterial(string filePath)
        {
            try
            {
                // The relative form is both stored in ShankMaterialFile and passed to XFactory
                // together with BaseDirectory to load the file.
                string relativePath = GetRelativePath(filePath);
                
                // Load material using XFactory
                var material = XFactory.GenByFile<IStructureMaterial>(
                    BaseDirectory, relativePath, GenMode.GenIf);
                
                // The null-forgiving operator relies on the callers, which only reach this point
                // after checking that MillingCutter is not null.
                MillingCutter!.ShankMaterial = material;
                // The object and the file path are set together, so the stored path names the
                // material that was actually loaded.
                MillingCutter.ShankMaterialFile = relativePath;
                
                // Clear cache to reflect changes
                MillingCutter.ClearCache();
                
                MessageKit.AddMessage($"Loaded shank material: {relativePath}");
                // UpdateUI shows the new name, and then OnMaterialChanged notifies subscribers. An
                // exception earlier in the block skips both, leaving the controls unchanged.
                UpdateUI();
                OnMaterialChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for unsetting shank material.
        /// </summary>
        private void UnsetShankMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || MillingCutter == null)
                return;

            try
            {
                // Unsetting clears both the object and the path, then follows the same ClearCache,
                // UpdateUI and OnMaterialChanged order as loading.
                MillingCutter.ShankMaterial = null;
                MillingCutter.ShankMaterialFile = null;
                
                // Clear cache to reflect changes
                MillingCutter.ClearCache();
                
                UpdateUI();
                OnMaterialChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        #endregion

        #region Flute Material Handlers

        /// <summary>
        /// Handler for browsing flute material file.
        /// </summary>
        private void BrowseFluteMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || MillingCutter == null)
                return;

            try
            {
                // The flute dialog offers only the cutter material extension, matching the
                // CutterMaterial type it is loaded as.
                var dlg = new OpenFileDialog
                {
                    Title = "Select Flute Material",
                    Filter = $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|" +
                             "All Files (*.*)|*.*",
                    InitialDirectory = BaseDirectory ?? ""
                };

                if (dlg.ShowDialog() == true)
                {
                    LoadFluteMaterial(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for browsing flute material from resources.
        /// </summary>
        private void BrowseFlutResourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || MillingCutter == null)
                return;

            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Select Flute Material from Resources",
                    Filter = $"Cutter Material (*.{CutterMaterial.XName})|*.{CutterMaterial.XName}|" +
                             "All Files (*.*)|*.*",
                    InitialDirectory = GetResourceDirectory("CutterMaterial")
                };

                if (dlg.ShowDialog() == true)
                {
                    LoadFluteMaterial(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Loads a flute material from the specified file path.
        /// </summary>
        private void LoadFluteMaterial(string filePath)
        {
            try
            {
                // Unlike the shank load, which asks XFactory for IStructureMaterial, this load
                // requests CutterMaterial.
                string relativePath = GetRelativePath(filePath);
                
                // Load material using XFactory
                var material = XFactory.GenByFile<CutterMaterial>(
                    BaseDirectory, relativePath, GenMode.GenIf);
                
                MillingCutter!.FluteMaterial = material;
                MillingCutter.FluteMaterialFile = relativePath;
                
                // If IntegralMode is Integral, set shank material to the same as flute material
                if (MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Integral)
                {
                    // In Integral mode the shank mirrors the flute by taking the same material
                    // object and file path. In other modes the shank material is left as it was.
                    MillingCutter.ShankMaterial = MillingCutter.FluteMaterial;
                    MillingCutter.ShankMaterialFile = MillingCutter.FluteMaterialFile;
                }
                
                // Clear cache to reflect changes
                MillingCutter.ClearCache();
                
                MessageKit.AddMessage($"Loaded flute material: {relativePath}");
                UpdateUI();
                OnMaterialChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for unsetting flute material.
        /// </summary>
        private void UnsetFluteMaterialButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || MillingCutter == null)
                return;

            try
            {
                MillingCutter.FluteMaterial = null;
                MillingCutter.FluteMaterialFile = null;
                
                // If IntegralMode is Integral, also clear shank material
                if (MillingCutter.IntegralMode == MillingCutter.IntegralModeEnum.Integral)
                {
                    // Mirrors the load: in Integral mode the shank is cleared together with the
                    // flute, so the two stay matched.
                    MillingCutter.ShankMaterial = null;
                    MillingCutter.ShankMaterialFile = null;
                }
                
                // Clear cache to reflect changes
                MillingCutter.ClearCache();
                
                UpdateUI();
                OnMaterialChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        #endregion

        #region Coating Layers Handlers

        /// <summary>
        /// Handler for adding a new coating layer.
        /// </summary>
        private void AddCoatingButton_Click(object sender, RoutedEventArgs e)
        {
            if (MillingCutter == null)
                return;

            try
            {
                // Create new coating layer with default values
                var newLayer = new ThermalLayer1D
                {
                    Length_um = 1.0,
                    Material = null
                };

                // New layers are appended to both lists, so the list box order follows
                // CoatingLayerList order. A new layer starts at 1.0 µm thick with no material.
                _coatingLayers.Add(newLayer);
                
                // CoatingLayerList may be null on a cutter that has never had coatings, so it is
                // created on the first add.
                if (MillingCutter.CoatingLayerList == null)
                {
                    MillingCutter.CoatingLayerList = new System.Collections.Generic.List<ThermalLayer1D>();
                }
                // The same instance goes into both collections, which keeps them in step for the
                // remove handler.
                MillingCutter.CoatingLayerList.Add(newLayer);
                MillingCutter.ClearCache();
                OnMaterialChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for removing selected coating layer.
        /// </summary>
        private void RemoveCoatingButton_Click(object sender, RoutedEventArgs e)
        {
            // The handler does nothing when there is no cutter or no selected layer, as happens
            // when the list is empty.
            if (MillingCutter == null || CoatingLayersListBox.SelectedItem == null)
                return;

            try
            {
                var selectedLayer = CoatingLayersListBox.SelectedItem as ThermalLayer1D;
                if (selectedLayer != null)
                {
                    _coatingLayers.Remove(selectedLayer);
                    // Because the same instance sits in both lists, one selection removes the
                    // matching entry from each. The null-conditional call covers a cutter whose
                    // list is null.
                    MillingCutter.CoatingLayerList?.Remove(selectedLayer);
                    MillingCutter.ClearCache();
                    OnMaterialChanged?.Invoke();
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for coating layers list selection changed.
        /// </summary>
        private void CoatingLayersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enable/disable remove button based on selection
            RemoveCoatingButton.IsEnabled = CoatingLayersListBox.SelectedItem != null;
        }

        /// <summary>
        /// Handler for browsing coating material file context menu.
        /// </summary>
        private void BrowseCoatingMaterial_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag must hold the ThermalLayer1D to edit; with any other sender or
            // Tag, the click is ignored.
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is ThermalLayer1D layer))
                return;

            try
            {
                // Coating dialogs filter on the coating material extension and, for this handler,
                // open in BaseDirectory when one is set.
                var dlg = new OpenFileDialog
                {
                    Title = "Select Coating Material",
                    Filter = $"Coating Material (*.{CoatingMaterial.XName})|*.{CoatingMaterial.XName}|" +
                             "All Files (*.*)|*.*",
                    InitialDirectory = BaseDirectory ?? ""
                };

                if (dlg.ShowDialog() == true)
                {
                    LoadCoatingMaterial(layer, dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Handler for browsing coating material from resources context menu.
        /// </summary>
        private void BrowseCoatingResource_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is ThermalLayer1D layer))
                return;

            try
            {
                // Opens in the CoatingMaterial resource folder chosen by GetResourceDirectory.
                var dlg = new OpenFileDialog
                {
                    Title = "Select Coating Material from Resources",
                    Filter = $"Coating Material (*.{CoatingMaterial.XName})|*.{CoatingMaterial.XName}|" +
                             "All Files (*.*)|*.*",
                    InitialDirectory = GetResourceDirectory("CoatingMaterial")
                };

                if (dlg.ShowDialog() == true)
                {
                    LoadCoatingMaterial(layer, dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Loads a coating material into a thermal layer from the specified file path.
        /// </summary>
        private void LoadCoatingMaterial(ThermalLayer1D layer, string filePath)
        {
            try
            {
                // Only the loaded material object is kept on the layer; the relative path is used
                // for loading and for the message.
                string relativePath = GetRelativePath(filePath);
                
                // Load material using XFactory
                layer.Material = XFactory.GenByFile<CoatingMaterial>(
                    BaseDirectory, relativePath, GenMode.GenIf);
                
                // Set preferred thickness if available
                if (layer.Material is CoatingMaterial cm && cm.PreferedThickness_um > 0)
                {
                    // A positive preferred thickness replaces the layer's thickness. For example,
                    // a 1.0 µm layer becomes 3.0 µm when the material's PreferedThickness_um is
                    // 3.0, while zero or a negative value keeps the current thickness.
                    layer.Length_um = cm.PreferedThickness_um;
                }
                
                // Refresh layer display
                var index = _coatingLayers.IndexOf(layer);
                if (index >= 0)
                {
                    // The layer was changed in place, so assigning it back to its own slot raises
                    // a Replace notification, and Items.Refresh redraws the items to show the new
                    // material and thickness. A layer not in the collection (index -1) is skipped.
                    _coatingLayers[index] = layer; // Trigger UI update
                    CoatingLayersListBox.Items.Refresh();
                }
                
                // ClearCache and OnMaterialChanged also follow a coating change; UpdateUI is not
                // called because the list was refreshed directly above.
                MillingCutter!.ClearCache();
                OnMaterialChanged?.Invoke();
                MessageKit.AddMessage($"Loaded coating material: {relativePath}");
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Gets the resource directory for a given resource type.
        /// </summary>
        private string GetResourceDirectory(string subFolder)
        {
            // Try application directory first
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Example: for subFolder "CutterMaterial", the first candidate is <application
            // folder>\Resource\CutterMaterial.
            var resourceDir = System.IO.Path.Combine(appDir, "Resource", subFolder);
            
            if (System.IO.Directory.Exists(resourceDir))
                return resourceDir;
            
            // Fall back to base directory
            if (!string.IsNullOrEmpty(BaseDirectory))
            {
                // Second candidate: the same Resource\subFolder path under BaseDirectory, tried
                // only when BaseDirectory is set and the first candidate does not exist.
                resourceDir = System.IO.Path.Combine(BaseDirectory, "Resource", subFolder);
                if (System.IO.Directory.Exists(resourceDir))
                    return resourceDir;
            }
            
            // When neither resource folder exists, the dialog opens in the application folder
            // itself.
            return appDir;
        }

        /// <summary>
        /// Converts an absolute path to a relative path based on BaseDirectory.
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            // Without a BaseDirectory the path stays absolute. Otherwise, for example, base
            // C:\Data with C:\Data\Mat\x gives Mat\x, and C:\Other\x gives ..\Other\x.
            if (string.IsNullOrEmpty(BaseDirectory))
                return fullPath;
            
            try
            {
                return System.IO.Path.GetRelativePath(BaseDirectory, fullPath);
            }
            catch
            {
                // Any exception from Path.GetRelativePath falls back to the absolute path instead
                // of failing the load.
                return fullPath;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Event raised when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Event raised when material configuration changes.
        /// This can be used by parent tabs to trigger repaint operations.
        /// </summary>
        public event Action? OnMaterialChanged;

        /// <summary>
        /// In this class it is called only by the MillingCutter setter; BaseDirectory changes raise
        /// no notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
