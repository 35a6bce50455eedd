/*
 * Shows the project's ISO coordinate table in an editable grid and keeps it tied to NcEnv and to
 * the ISO coordinate display entry. The grid is rebuilt from IsoCoordinateTable on load and on
 * each project change, and the previously selected key is selected again. An edit to X, Y or Z
 * writes the whole row back to the table. Selecting a row sets that key as IsoCoordinateId on the
 * display entry. Two row buttons overwrite a row with either the program-zero position or the zero
 * vector.
 */
using Hi.Common;
using Hi.Geom;
using Hi.MachiningProcs;
using Hi.Numerical;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Numerical.Controller;

/// <summary>
/// ISO坐标系表面板，用于管理坐标平移数据表
/// </summary>
public partial class IsoCoordinateTablePanel : UserControl
{
    /// <summary>
    /// 坐标表数据项
    /// </summary>
    public class CoordinateEntry : INotifyPropertyChanged
    {
        private double _x;
        private double _y;
        private double _z;

        /// <summary>
        /// This is the row's key in IsoCoordinateTable, and SyncToNcEnv writes to it. It must be
        /// set before X, Y and Z.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// This label comes from the table's GetCoordinateString for the key. It raises no change
        /// notice, so it stays as it was when the row was built.
        /// </summary>
        public string IndexDisplay { get; set; }
        private IsoCoordinateTablePanel _parentPanel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 初始化坐标表数据项
        /// </summary>
        public CoordinateEntry(IsoCoordinateTablePanel parentPanel)
        {
            _parentPanel = parentPanel;
        }

        public double X
        {
            get => _x;
            set
            {
                // Only a changed value notifies the grid and writes to the table.
                if (_x != value)
                {
                    _x = value;
                    OnPropertyChanged(nameof(X));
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
                    OnPropertyChanged(nameof(Y));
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
                    OnPropertyChanged(nameof(Z));
                    SyncToNcEnv();
                }
            }
        }

        /// <summary>
        /// 通过父面板同步回NcEnv
        /// </summary>
        private void SyncToNcEnv()
        {
            try
            {
                var ncEnv = _parentPanel?.NcEnv;
                if (ncEnv?.IsoCoordinateTable != null)
                {
                    var vec3d = new Vec3d(_x, _y, _z);
                    // All three fields are stored as one Vec3d at Index: changing Y to 4 on row
                    // (1,2,3) stores (1,4,3). Errors are shown, not thrown.
                    ncEnv.IsoCoordinateTable[Index] = vec3d;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, _parentPanel);
            }
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private ObservableCollection<CoordinateEntry> _coordinateEntries;
    /// <summary>
    /// This holds the key of the last selected row, or -1 for none, and it survives reloads.
    /// </summary>
    private int _selectedCoordinateId = -1;

    public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;
    private LocalProjectService MachiningProjectService { get; }
    private NcEnv NcEnv => MachiningProject?.NcRunner?.NcEnv;
    private ControllerWindow ParentControllerWindow => Window.GetWindow(this) as ControllerWindow;
    /// <summary>
    /// This is null when the panel is not in a ControllerWindow or when the displayee is not a
    /// MachiningProjectDisplayee.
    /// </summary>
    private IsoCoordinateEntryDisplayee IsoCoordinateEntryDisplayee => (ParentControllerWindow?.MainCanvas?.DispEngine?.Displayee as MachiningProjectDisplayee)?.IsoCoordinateEntryDisplayee;

    /// <summary>
    /// 初始化坐标平移表面板
    /// </summary>
    public IsoCoordinateTablePanel()
    {
        MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

        InitializeComponent();

        _coordinateEntries = [];
        CoordinateTableDataGrid.ItemsSource = _coordinateEntries;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// 控件加载时处理
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handler is removed before it is added, so repeated Loaded events do not register it
        // twice. The table is then loaded once for the current project.
        MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;

        OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
    }

    /// <summary>
    /// 控件卸载时处理
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
    }

    private void OnServiceProjectChanged(MachiningProject project, string path)
    {
        // Unlike the datum shift panel, this panel has no toggle to refresh, so a project change
        // only reloads the table.
        LoadCoordinateTable();
    }

    /// <summary>
    /// 加载坐标表
    /// </summary>
    private void LoadCoordinateTable()
    {
        try
        {
            // Clearing first means a missing table shows an empty grid.
            _coordinateEntries.Clear();

            if (NcEnv?.IsoCoordinateTable == null)
                return;

            foreach (var entry in NcEnv.IsoCoordinateTable)
            {
                // Index is assigned before X, Y and Z, so each nonzero coordinate written in the
                // initializer is synced to the same key.
                _coordinateEntries.Add(new CoordinateEntry(this)
                {
                    Index = entry.Key,
                    IndexDisplay = NcEnv.IsoCoordinateTable.GetCoordinateString(entry.Key),
                    X = entry.Value.X,
                    Y = entry.Value.Y,
                    Z = entry.Value.Z
                });
            }

            // 高亮显示当前选中的坐标系
            if (_selectedCoordinateId >= 0)
            {
                // Selecting the remembered row raises SelectionChanged, which sets IsoCoordinateId
                // again. If no row has that key, nothing is selected.
                foreach (var entry in _coordinateEntries)
                {
                    if (entry.Index == _selectedCoordinateId)
                    {
                        CoordinateTableDataGrid.SelectedItem = entry;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// 表格选择改变时处理
    /// </summary>
    private void CoordinateTableDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (CoordinateTableDataGrid.SelectedItem is CoordinateEntry selectedItem)
            {
                // The key is kept even when no display entry is found.
                _selectedCoordinateId = selectedItem.Index;

                var isoEntry = IsoCoordinateEntryDisplayee;
                if (isoEntry == null)
                    return;

                isoEntry.IsoCoordinateId = _selectedCoordinateId;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// 将坐标设置为P0程序原点（G54位置）
    /// </summary>
    private void SetToProgramZero_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not FrameworkElement element || element.DataContext is not CoordinateEntry entry)
                return;

            // 获取P0程序原点在机床坐标系下的坐标
            var p0Position = MachiningProject?.MachiningEquipment?.GetMcXyz_AttacherAtProgramZero();
            // If the project, equipment or program-zero position is missing, nothing changes.
            if (p0Position == null)
                return;

            // 更新坐标系表中对应行的数据
            if (NcEnv?.IsoCoordinateTable != null)
            {
                // With no table, the grid row keeps its old values.
                NcEnv.IsoCoordinateTable[entry.Index] = p0Position;

                // 更新界面显示
                entry.X = p0Position.X;
                // After the direct write, each setter that changes a value rewrites the row from
                // the entry. Row (1,2,3) with P0 (10,2,5) goes to (10,2,3), then Y writes nothing,
                // then (10,2,5).
                entry.Y = p0Position.Y;
                entry.Z = p0Position.Z;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// 将坐标设置为机床原点
    /// </summary>
    private void SetToMachineZero_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not FrameworkElement element || element.DataContext is not CoordinateEntry entry)
                return;

            // 更新坐标系表中对应行的数据
            if (NcEnv?.IsoCoordinateTable != null)
            {
                // 使用Vec3d.Zero作为机床原点坐标
                var machineZeroPosition = Hi.Geom.Vec3d.Zero;
                // The setters below then zero the entry, and each one that changes a value
                // rewrites the row. Row (5,0,7) goes to (0,0,7), Y writes nothing, then (0,0,0).
                NcEnv.IsoCoordinateTable[entry.Index] = machineZeroPosition;

                // 更新界面显示
                entry.X = machineZeroPosition.X;
                entry.Y = machineZeroPosition.Y;
                entry.Z = machineZeroPosition.Z;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
}
