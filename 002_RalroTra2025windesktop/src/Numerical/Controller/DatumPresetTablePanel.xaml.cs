/*
 * Panel that shows the Heidenhain datum preset table of the current project's NcEnv in a grid and
 * edits it in both directions. It listens to the project service only while loaded. Each project
 * change rebuilds the rows and re-reads the show toggle. Each row is a DatumPresetEntry that keeps
 * a reference to the panel, and its X, Y and Z setters write the row back into the table.
 * Selecting a row sets Q339 on the Heidenhain coordinate-entry displayee, the toggle switches
 * preset display, and the row button stores the program zero as that preset. The displayee is
 * reached through the parent ControllerWindow's canvas, so it is null unless the panel sits in
 * that window.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.Numerical;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Numerical.Controller
{
    public partial class DatumPresetTablePanel : System.Windows.Controls.UserControl
    {
        private LocalProjectService MachiningProjectService { get; }
        public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;
        private NcEnv NcEnv => MachiningProject?.NcRunner?.NcEnv;
        /// <summary>
        /// GetWindow yields null while the panel is not attached, so every property built on it
        /// then yields null as well.
        /// </summary>
        private ControllerWindow ParentControllerWindow => Window.GetWindow(this) as ControllerWindow;
        private MachiningProjectDisplayee MachiningProjectDisplayee => ParentControllerWindow?.MainCanvas?.DispEngine?.Displayee as MachiningProjectDisplayee;
        private HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee => MachiningProjectDisplayee?.HeidenhainCoordinateEntryDisplayee;
        private ObservableCollection<DatumPresetEntry> _datumPresetEntries;
        /// <summary>
        /// A value of -1 means no row has been chosen. The id outlives table reloads so the same
        /// preset can be reselected afterwards.
        /// </summary>
        private int _selectedDatumPresetId = -1;

        public DatumPresetTablePanel()
        {
            // Resolved from the application's service provider. GetRequiredService throws if
            // LocalProjectService is not registered.
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            InitializeComponent();
            _datumPresetEntries = new ObservableCollection<DatumPresetEntry>();
            // The grid stays bound to this one collection. Reloads clear and refill it rather than
            // replacing it.
            DatumPresetTableDataGrid.ItemsSource = _datumPresetEntries;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once.
            // Removing a handler that was never added has no effect.
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
            MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;
            // Catches up on any project change that happened while the panel was unloaded and not
            // subscribed.
            OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
        }
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        }
        private void OnServiceProjectChanged(MachiningProject project, string path)
        {
            LoadDatumPresetTable();
            UpdateToggleState();
        }
        private void LoadDatumPresetTable()
        {
            try
            {
                // Clearing first means a missing table leaves an empty grid rather than the
                // previous project's rows.
                _datumPresetEntries.Clear();
                if (NcEnv?.HeidenhainDatumPresetTable == null) return;
                foreach (var kvp in NcEnv.HeidenhainDatumPresetTable)
                {
                    // The initializer sets Index before the coordinates, and each coordinate that
                    // differs from 0 writes back through SyncToNcEnv. For example, with key 3
                    // holding (10, 0, 5): X=10 writes (10, 0, 0), Y=0 writes nothing, and Z=5
                    // writes (10, 0, 5), the original value.
                    _datumPresetEntries.Add(new DatumPresetEntry(this)
                    {
                        Index = kvp.Key,
                        X = kvp.Value.X,
                        Y = kvp.Value.Y,
                        Z = kvp.Value.Z
                    });
                }
                // Reselects the remembered preset by its key. If that key is gone, nothing is
                // selected and the remembered id stays.
                if (_selectedDatumPresetId >= 0)
                {
                    var selectedEntry = _datumPresetEntries.FirstOrDefault(e => e.Index == _selectedDatumPresetId);
                    if (selectedEntry != null)
                    {
                        // Setting SelectedItem runs the SelectionChanged handler, which writes
                        // Q339 again for this preset.
                        DatumPresetTableDataGrid.SelectedItem = selectedEntry;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
        private void UpdateToggleState()
        {
            try
            {
                var heidenhainEntryParams = HeidenhainCoordinateEntryDisplayee;
                // With no displayee the toggle is shown unchecked.
                if (heidenhainEntryParams == null)
                {
                    ShowDatumPresetToggle.IsChecked = false;
                    return;
                }
                ShowDatumPresetToggle.IsChecked = heidenhainEntryParams.ShowHeidenhainDatumPreset;
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
        private void ShowDatumPresetToggle_CheckedChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                var heidenhainEntryParams = HeidenhainCoordinateEntryDisplayee;
                if (heidenhainEntryParams == null) return;
                // A null (indeterminate) IsChecked counts as false.
                bool value = ShowDatumPresetToggle.IsChecked ?? false;
                heidenhainEntryParams.ShowHeidenhainDatumPreset = value;
                // Flag 8 is turned on when presets are shown. Hiding them leaves the flag as it
                // is.
                if (heidenhainEntryParams.ShowHeidenhainDatumPreset)
                {
                    MachiningProjectDisplayee.RenderingFlagBitArray[8] = true;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
        private void DatumPresetTableDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Selections that are not a row, such as the empty selection after a reload clears
                // the grid, leave the remembered id unchanged.
                if (DatumPresetTableDataGrid.SelectedItem is DatumPresetEntry selectedEntry)
                {
                    _selectedDatumPresetId = selectedEntry.Index;
                    var heidenhainEntryParams = HeidenhainCoordinateEntryDisplayee;
                    if (heidenhainEntryParams == null) return;
                    // The chosen preset number becomes Q339 on the displayee.
                    heidenhainEntryParams.HeidenhainCycleDef247Q339 = _selectedDatumPresetId;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
        /// <summary>
        /// Sets the row's preset to the program zero, writing the table first and then the row.
        /// </summary>
        private void SetDatumPosition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button sits inside a grid row, so its DataContext is the row's entry.
                if (sender is FrameworkElement element &&
                    element.DataContext is DatumPresetEntry entry)
                {
                    if (MachiningProject?.MachiningEquipment == null) return;
                    if (NcEnv?.HeidenhainDatumPresetTable == null) return;
                    // The program zero in machine coordinates, as the ISO table's program-zero
                    // button takes it.
                    Vec3d newPosition = MachiningProject.MachiningEquipment.GetMcXyz_AttacherAtProgramZero();
                    if (newPosition == null) return;
                    NcEnv.HeidenhainDatumPresetTable[entry.Index] = newPosition;
                    // Each of these setters also writes the row back to the table; with the values
                    // already stored the result is unchanged.
                    entry.X = newPosition.X;
                    entry.Y = newPosition.Y;
                    entry.Z = newPosition.Z;
                    var heidenhainEntryParams = HeidenhainCoordinateEntryDisplayee;
                    // The table and the row are updated even without a displayee. Only the display
                    // settings and the message depend on it.
                    if (heidenhainEntryParams != null)
                    {
                        heidenhainEntryParams.ShowHeidenhainDatumPreset = true;
                        ShowDatumPresetToggle.IsChecked = true;
                        MachiningProjectDisplayee.RenderingFlagBitArray[8] = true;
                        heidenhainEntryParams.HeidenhainCycleDef247Q339 = entry.Index;
                        MessageKit.AddMessage($"已将Datum Preset #{entry.Index}设置为P0参考点");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
        /// <summary>
        /// Row model for the grid. The back-reference to the panel lets the setters reach the
        /// current NcEnv.
        /// </summary>
        public class DatumPresetEntry : INotifyPropertyChanged
        {
            /// <summary>
            /// This is the preset's key in the table and raises no change notification. It must be
            /// set before X, Y or Z, or their writes go to key 0.
            /// </summary>
            public int Index { get; set; }
            private double _x;
            private double _y;
            private double _z;
            private DatumPresetTablePanel _parentPanel;
            public DatumPresetEntry(DatumPresetTablePanel parentPanel)
            {
                _parentPanel = parentPanel;
            }
            public double X
            {
                get => _x;
                set
                {
                    // Exact comparison: assigning an equal value neither notifies the grid nor
                    // writes to the table.
                    if (_x != value)
                    {
                        _x = value;
                        OnPropertyChanged();
                        SyncToNcEnv();
                    }
                }
            }
            public double Y
            {
                get => _y;
                set
                {
                    if (_y != value)
                    {
                        _y = value;
                        OnPropertyChanged();
                        SyncToNcEnv();
                    }
                }
            }
            public double Z
            {
                get => _z;
                set
                {
                    if (_z != value)
                    {
                        _z = value;
                        OnPropertyChanged();
                        SyncToNcEnv();
                    }
                }
            }
            /// <summary>
            /// Writes all three current coordinates as one new vector under Index. It does nothing
            /// when there is no table.
            /// </summary>
            private void SyncToNcEnv()
            {
                try
                {
                    var ncEnv = _parentPanel?.NcEnv;
                    if (ncEnv?.HeidenhainDatumPresetTable != null)
                    {
                        Vec3d newPosition = new Vec3d(_x, _y, _z);
                        ncEnv.HeidenhainDatumPresetTable[Index] = newPosition;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown against the owning panel, since the row itself has no
                    // window.
                    ExceptionUtil.ShowException(ex, _parentPanel);
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
