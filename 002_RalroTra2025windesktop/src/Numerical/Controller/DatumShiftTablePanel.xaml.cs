/*
 * Shows the project's Heidenhain datum shift table in an editable grid and links it to the display
 * entry that draws the datum shift. On load and on each project change, the grid is rebuilt from
 * NcEnv, and the selected row is restored by its table key. An edit to X, Y or Z in a row writes
 * that row straight back to the table. Selecting a row, or setting a row to the P0 position,
 * passes its key to the display entry as DatumTableId. The check box turns the display on and off.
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

namespace RalroTra_2025_win_desktop.Numerical.Controller;

/// <summary>
/// Datum Shift表面板，用于管理Heidenhain Datum Shift数据表
/// </summary>
public partial class DatumShiftTablePanel : UserControl
{
    /// <summary>
    /// Datum Shift数据项
    /// </summary>
    public class DatumShiftEntry : INotifyPropertyChanged
    {
        /// <summary>
        /// These backing values start at 0, so giving a setter 0 on a new entry counts as no
        /// change: nothing is notified and nothing is written back.
        /// </summary>
        private double _x;
        private double _y;
        private double _z;

        /// <summary>
        /// This is the row's key in HeidenhainDatumShiftTable, and SyncToNcEnv writes to this key.
        /// It must therefore be set before X, Y or Z, which is the order the object initializer
        /// uses.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// The parent panel is used to reach NcEnv at the moment of each write, and as the owner
        /// when an error is shown.
        /// </summary>
        private DatumShiftTablePanel _parentPanel;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 初始化Datum Shift数据项
        /// </summary>
        public DatumShiftEntry(DatumShiftTablePanel parentPanel)
        {
            _parentPanel = parentPanel;
        }

        public double X
        {
            get => _x;
            set
            {
                // Only a real change notifies the grid and rewrites the table row. Assigning the
                // value already held does nothing.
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
                // NcEnv is looked up on every call, so the write goes to the current project. All
                // three fields are written as one Vec3d, so one changed axis replaces the whole
                // row: setting X to 5 on row (1,2,3) stores (5,2,3).
                var ncEnv = _parentPanel?.NcEnv;
                if (ncEnv?.HeidenhainDatumShiftTable != null)
                {
                    var vec3d = new Vec3d(_x, _y, _z);
                    ncEnv.HeidenhainDatumShiftTable[Index] = vec3d;
                }
            }
            catch (Exception ex)
            {
                // A failing write is shown instead of thrown, and the field keeps its new value in
                // the grid.
                ExceptionUtil.ShowException(ex, _parentPanel);
            }
        }

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The same collection instance is only cleared and refilled, so the ItemsSource set in the
    /// constructor stays bound.
    /// </summary>
    private ObservableCollection<DatumShiftEntry> _datumShiftEntries;
    /// <summary>
    /// This holds the table key of the last selected row, or -1 for none. It is kept across reloads
    /// so the selection can be restored.
    /// </summary>
    private int _selectedDatumShiftId = -1;

    public MachiningProject MachiningProject => MachiningProjectService?.MachiningProject;
    private LocalProjectService MachiningProjectService { get; }
    /// <summary>
    /// Each access walks service, project and runner again, and gives null as soon as any link is
    /// missing.
    /// </summary>
    private NcEnv NcEnv => MachiningProject?.NcRunner?.NcEnv;
    /// <summary>
    /// Window.GetWindow gives null until the control is inside a window. Until then, both display
    /// lookups below give null and their users return early.
    /// </summary>
    private ControllerWindow ParentControllerWindow => Window.GetWindow(this) as ControllerWindow;
    private MachiningProjectDisplayee MachiningProjectDisplayee => ParentControllerWindow?.MainCanvas?.DispEngine?.Displayee as MachiningProjectDisplayee;
    private HeidenhainCoordinateEntryDisplayee HeidenhainCoordinateEntryDisplayee => MachiningProjectDisplayee?.HeidenhainCoordinateEntryDisplayee;

    /// <summary>
    /// 初始化Datum Shift表面板
    /// </summary>
    public DatumShiftTablePanel()
    {
        // GetRequiredService throws if LocalProjectService is not registered, so the service
        // container must be set up before this panel is built.
        MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

        InitializeComponent();

        _datumShiftEntries = [];
        DatumShiftTableDataGrid.ItemsSource = _datumShiftEntries;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// 控件加载时处理
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it keeps it registered only once, even when Loaded
        // fires more than once.
        MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;

        // The table is loaded once right away, because the project may already have been set
        // before the panel loaded.
        OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
    }

    /// <summary>
    /// 控件卸载时处理
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // The handler is detached while the panel is not shown, and OnLoaded attaches it again.
        MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
    }

    /// <summary>
    /// Both arguments are ignored, and the current project is read through the properties instead.
    /// </summary>
    private void OnServiceProjectChanged(MachiningProject project, string path)
    {
        LoadDatumShiftTable();
        UpdateToggleState();
    }

    /// <summary>
    /// 加载Datum Shift表
    /// </summary>
    private void LoadDatumShiftTable()
    {
        try
        {
            // The grid is cleared first, so a missing table leaves it empty instead of showing the
            // previous project's rows.
            _datumShiftEntries.Clear();

            if (NcEnv?.HeidenhainDatumShiftTable == null)
                return;

            foreach (var entry in NcEnv.HeidenhainDatumShiftTable)
            {
                // Index is assigned first here, so each nonzero X, Y or Z assignment goes through
                // SyncToNcEnv to this same key. For example, a stored (1,0,3) writes (1,0,0) and
                // then (1,0,3).
                _datumShiftEntries.Add(new DatumShiftEntry(this)
                {
                    Index = entry.Key,
                    X = entry.Value.X,
                    Y = entry.Value.Y,
                    Z = entry.Value.Z
                });
            }

            // 高亮显示当前选中的DATUM SHIFT
            if (_selectedDatumShiftId >= 0)
            {
                // Setting SelectedItem raises SelectionChanged, which passes the key to the
                // display again. If no row has the remembered key, the grid stays unselected.
                foreach (var entry in _datumShiftEntries)
                {
                    if (entry.Index == _selectedDatumShiftId)
                    {
                        DatumShiftTableDataGrid.SelectedItem = entry;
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
    /// 更新复选框状态
    /// </summary>
    private void UpdateToggleState()
    {
        try
        {
            var heidenhainEntry = HeidenhainCoordinateEntryDisplayee;
            if (heidenhainEntry == null)
            {
                // Without a display entry the box is shown as unchecked.
                ShowDatumShiftToggle.IsChecked = false;
                return;
            }

            ShowDatumShiftToggle.IsChecked = heidenhainEntry.ShowHeidenhainDatumShift;
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// 复选框状态改变时处理
    /// </summary>
    private void ShowDatumShiftToggle_CheckedChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            var heidenhainEntry = HeidenhainCoordinateEntryDisplayee;
            if (heidenhainEntry == null)
                return;

            // A null IsChecked counts as off. Only turning the display on sets flag 8 of
            // RenderingFlagBitArray; turning it off sets no flag here.
            heidenhainEntry.ShowHeidenhainDatumShift = ShowDatumShiftToggle.IsChecked ?? false;

            // 显示状态改变时，标记需要重新渲染
            if (heidenhainEntry.ShowHeidenhainDatumShift)
            {
                var mcDisp = MachiningProjectDisplayee;
                if (mcDisp != null)
                {
                    mcDisp.RenderingFlagBitArray[8] = true;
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
    private void DatumShiftTableDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Changes that leave no entry selected, such as clearing the grid, fall through and
            // keep the remembered key.
            if (DatumShiftTableDataGrid.SelectedItem is DatumShiftEntry selectedItem)
            {
                // The key is stored before the display lookup, so it is kept for later reloads
                // even when no display entry exists.
                _selectedDatumShiftId = selectedItem.Index;

                var heidenhainEntry = HeidenhainCoordinateEntryDisplayee;
                if (heidenhainEntry == null)
                    return;

                // 确保HeidenhainCycleDef7Arg已初始化
                if (heidenhainEntry.HeidenhainCycleDef7Arg == null)
                {
                    heidenhainEntry.HeidenhainCycleDef7Arg = new Hi.Numerical.NcArgs.HeidenhainCycleDef7Arg();
                }

                // 更新DatumTableId
                heidenhainEntry.HeidenhainCycleDef7Arg.DatumTableId = _selectedDatumShiftId;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    /// <summary>
    /// 设置Datum Shift到P0参考点
    /// </summary>
    private void SetDatumShift_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clicked element's DataContext identifies the row, and clicks from any other
            // source are ignored.
            if (sender is not FrameworkElement element || element.DataContext is not DatumShiftEntry entry)
                return;

            if (MachiningProject?.MachiningEquipment == null)
                return;

            // NcEnv.HeidenhainDatumShiftTable未初始化时不处理
            if (NcEnv?.HeidenhainDatumShiftTable == null)
                return;

            // P0程序原点在机床坐标系下的坐标, as the ISO table's program-zero button takes it
            var p0Position = MachiningProject.MachiningEquipment.GetMcXyz_AttacherAtProgramZero();
            // If there is no program-zero position, the table and the grid are left as they were.
            if (p0Position == null)
                return;

            // 更新Datum Shift表中对应行的数据
            NcEnv.HeidenhainDatumShiftTable[entry.Index] = p0Position;

            // 更新界面显示
            entry.X = p0Position.X;
            // The X assignment above and these two each rewrite the whole row from the entry's
            // fields when they change a value, so the row ends equal to P0. For example, row
            // (1,2,3) with P0 (10,20,3) goes to (10,2,3), then (10,20,3), and Z writes nothing.
            entry.Y = p0Position.Y;
            entry.Z = p0Position.Z;

            // 自动打开Heidenhain Datum Shift显示
            var heidenhainEntry = HeidenhainCoordinateEntryDisplayee;
            if (heidenhainEntry != null)
            {
                // The box is checked as well, so the toggle matches the display that was just
                // turned on.
                heidenhainEntry.ShowHeidenhainDatumShift = true;
                ShowDatumShiftToggle.IsChecked = true;

                // 通知显示对象需要重新渲染以显示坐标系
                var mcDisp = MachiningProjectDisplayee;
                if (mcDisp != null)
                {
                    mcDisp.RenderingFlagBitArray[8] = true;
                }

                // 确保HeidenhainCycleDef7Arg已初始化
                if (heidenhainEntry.HeidenhainCycleDef7Arg == null)
                {
                    // The argument is created on demand so that DatumTableId can be set, the same
                    // way the selection handler does it.
                    heidenhainEntry.HeidenhainCycleDef7Arg = new Hi.Numerical.NcArgs.HeidenhainCycleDef7Arg();
                }

                // 设置DatumTableId为当前编辑的条目
                heidenhainEntry.HeidenhainCycleDef7Arg.DatumTableId = entry.Index;

                // The confirmation appears only when a displayee exists; otherwise the row is
                // still set but no message is shown.
                MessageKit.AddMessage($"已将Datum Shift #{entry.Index}设置为P0参考点");
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
}
