/*
 * Edits a machining tool house, an integer-keyed store of milling tools, through a DataGrid of
 * rows, a StickToolPanel editor and a 3D viewer. Setting ToolHouse rebuilds the rows by scanning
 * keys 1 to 1000. Picking a row sets SelectedTool, which puts that tool into the editor panel and
 * clears the viewer cache. Edits made in the panel come back through OnStickToolChanged and are
 * stored under the highlighted row's key. Row checkboxes (IsSelected) are a separate selection
 * that drives the batch duplicate and delete commands and the status text. The constructor must
 * run in its set order, because later steps use the service, the named controls and the row
 * collection that earlier steps create.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Disp;
using Hi.RalroTraKits;
using Hi.Machining;
using Hi.MachiningProcs;
using Hi.Milling.Cutters;
using Hi.Milling.Holders;
using Hi.Milling.MillingTools;
using Hi.NcMech.Solids;
using RalroTra_2025_win_desktop.Common;
using RalroTra_2025_win_desktop.Disp;
using Microsoft.Extensions.DependencyInjection;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

public partial class ToolHousePage : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Copied to StickToolPanel once, while the constructor runs InitializeComponents; later
    /// assignments are not passed on to the panel.
    /// </summary>
    public string BaseDirectory { get; set; }
    
    /// <summary>
    /// InitializeComponents assigns this field directly, so the initial empty house raises no
    /// PropertyChanged and builds no rows.
    /// </summary>
    private Hi.Machining.MachiningToolHouse _toolHouse;
    /// <summary>
    /// The tool in the row highlighted in the grid; the checkbox selection on ToolViewModel is
    /// tracked separately.
    /// </summary>
    private Hi.Milling.MillingTools.MillingTool _selectedTool;
    
    /// <summary>
    /// Created once and reused: UpdateToolEditor swaps its MillingTool and puts it into the editor
    /// presenter.
    /// </summary>
    private StickToolPanel StickToolPanel {get;set;}
    
    public LocalProjectService MachiningProjectService { get; set; }
    
    public MachiningProject MachiningProject
    {
        get
        {
            // Null while MachiningProjectService is unset.
            return MachiningProjectService?.MachiningProject;
        }
    }
    
    /// <summary>
    /// Resolved in the constructor with GetRequiredService, which throws if no UserService is
    /// registered.
    /// </summary>
    private UserService AppService { get; }
    
    public Hi.Machining.MachiningToolHouse ToolHouse
    {
        get => _toolHouse;
        set
        {
            // Assigning a house notifies first and then rebuilds every row; SelectedTool keeps its
            // value, so callers that replace the house decide whether to clear it.
            _toolHouse = value;
            OnPropertyChanged(nameof(ToolHouse));
            UpdateToolList();
        }
    }
    
    public Hi.Milling.MillingTools.MillingTool SelectedTool
    {
        get => _selectedTool;
        set
        {
            // The editor panel is updated before the viewer cache is cleared; null hides the
            // editor.
            _selectedTool = value;
            OnPropertyChanged(nameof(SelectedTool));
            UpdateToolEditor();
            UpdateViewer();
        }
    }
    
    /// <summary>
    /// The grid's ItemsSource. UpdateToolList replaces its view models on every rebuild, so state
    /// held on the old ones, such as IsSelected, is not carried over.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<ToolViewModel> ToolListItems { get; set; }
    private Hi.Milling.MillingTools.MillingToolEditorDisplayee MillingToolEditorDisplayee { get; set; }
    
    public event PropertyChangedEventHandler PropertyChanged;
    
    public ToolHousePage()
    {
        // Resolved before the XAML loads because the end of the constructor reads EnablePhysics.
        AppService = App.ServiceProvider.GetRequiredService<Hi.RalroTraKits.UserService>();
        
        InitializeComponent();
        
        // Created before InitializeComponents binds it to the grid and before
        // UpdateSelectionStatus counts it.
        ToolListItems = new System.Collections.ObjectModel.ObservableCollection<ToolViewModel>();
        
        InitializeComponents();
        
        // 初始化状态显示
        UpdateSelectionStatus();
        UpdateBatchActionButtons();
        
        //是否启用物理模型
        if (AppService?.EnablePhysics == true)
        {
            // A null AppService counts as physics disabled because the test is "== true". With
            // physics off, the DetailPhysics menu item is collapsed so it cannot be chosen.
            MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode = Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.DetailPhysics;
            CutterDetailPhysicsShapeMenuItem.IsChecked = true;
            CutterSolidBoundingShapeMenuItem.IsChecked = false;
            CutterDetailPhysicsShapeMenuItem.Visibility = Visibility.Visible;
        }
        else
        {
            MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode = Hi.Milling.Cutters.MillingCutterEditorDisplayee.ShapeModeEnum.SolidBounding;
            CutterSolidBoundingShapeMenuItem.IsChecked = true;
            CutterDetailPhysicsShapeMenuItem.IsChecked = false;
            CutterDetailPhysicsShapeMenuItem.Visibility = Visibility.Collapsed;
        }
    }
    
    /// <summary>
    /// Wires the grid, the file management button, the 3D displayee and the editor panel; it needs
    /// the named controls, so it runs after InitializeComponent.
    /// </summary>
    private void InitializeComponents()
    {
        // 初始化工具库为新的空工具库
        _toolHouse = new Hi.Machining.MachiningToolHouse();
        
        // 设置工具列表数据源
        ToolListDataGrid.ItemsSource = ToolListItems;
        
        // 订阅CellEditEnding事件以处理ToolID修改
        ToolListDataGrid.CellEditEnding += ToolListDataGrid_CellEditEnding;
        
        // 初始化工具管理按钮
        ObjectManagementButton.TargetObjectGetter = () => _toolHouse;
        // Objects that are not a MachiningToolHouse are ignored; a house goes through the
        // ToolHouse setter, so the rows are rebuilt.
        ObjectManagementButton.TargetObjectSetter = (value) => { if (value is Hi.Machining.MachiningToolHouse toolHouse) ToolHouse = toolHouse; };
        ObjectManagementButton.BaseDirectory = null;
        ObjectManagementButton.FileExtension = ".MachiningToolHouse";
        ObjectManagementButton.FileDescription = GetResource("ToolHouse_FileDescription");
        ObjectManagementButton.LoadType = typeof(Hi.Machining.MachiningToolHouse);
        ObjectManagementButton.EditorPanel = ToolListContentPresenter;
        ObjectManagementButton.RelFile = "MachiningToolHouse.xml";
        ObjectManagementButton.LoadResources = new object[] { };
        ObjectManagementButton.SetFileDelegate = null;
        
        // 订阅ObjectManagementButton的事件
        ObjectManagementButton.ObjectLoaded += OnObjectLoaded;
        // A loaded house replaces the current one, while a pasted house is merged into it under
        // new IDs.
        ObjectManagementButton.ObjectPasted += OnObjectPasted;
        
        // 初始化立铣刀编辑显示工具
        MillingToolEditorDisplayee = new Hi.Milling.MillingTools.MillingToolEditorDisplayee();
        
        // 设置显示选项
        MillingToolEditorDisplayee.ShowCutter = ShowCutterMenuItem.IsChecked;
        // Seeded from the menu items' initial IsChecked so the display matches the XAML; later
        // toggles go through the Checked and Unchecked handlers.
        MillingToolEditorDisplayee.ShowHolder = ShowHolderMenuItem.IsChecked;
        
        // 设置工具获取器
        MillingToolEditorDisplayee.MillingToolGetter = () => SelectedTool;
        
        // 设置显示器的Displayee
        ToolViewerCanvas.DispEngine.Displayee = MillingToolEditorDisplayee;
        
        // 设置工具栏
        RenderingToolBar.DispEngine = ToolViewerCanvas.DispEngine;
        
        // OnToolChanged is how panel edits reach the house.
        StickToolPanel = new StickToolPanel();
        StickToolPanel.BaseDirectory = this.BaseDirectory;
        StickToolPanel.OnToolChanged += OnStickToolChanged;
    }
    
    private void OnObjectLoaded(object obj)
    {
        // Any other object type is ignored.
        if (obj is Hi.Machining.MachiningToolHouse toolHouse)
        {
            ToolHouse = toolHouse;
            RefreshToolList();
        }
    }
    
    private void OnObjectPasted(object obj)
    {
        if (obj is Hi.Machining.MachiningToolHouse pastedToolHouse)
        {
            // 合并工具，为粘贴的工具分配新ID
            // The pasted IDs are taken before any write, so pasting a house into itself copies
            // each tool once instead of reaching the IDs it has just written.
            int newToolId = GetNextAvailableToolId();
            // Pasted keys are read in ascending order within 1 to 1000 and stored one after
            // another from the next free ID. If the current rows hold keys 1, 2 and 5 and the
            // pasted house holds 1 and 3, they land at 6 and 7.
            foreach (int toolId in Enumerable.Range(1, 1000).Where(pastedToolHouse.ContainsKey).ToList())
            {
                _toolHouse[newToolId] = pastedToolHouse[toolId];
                newToolId++;
            }
            RefreshToolList();
        }
    }
    
    /// <summary>
    /// The whole body sits in try/catch because exceptions in an async void handler cannot reach a
    /// caller. The edit is stored only when a tool is selected, the panel holds a tool and a grid
    /// row is highlighted. Without a highlighted row the panel change stays out of the house.
    /// </summary>
    private async void OnStickToolChanged()
    {
        try
        {
            if (SelectedTool != null && StickToolPanel.MillingTool != null)
            {
                var selectedToolId = GetSelectedToolId();
                if (selectedToolId.HasValue && ToolHouse != null)
                {
                    // 更新ToolHouse中的工具
                    ToolHouse[selectedToolId.Value] = StickToolPanel.MillingTool;
                    
                    // 更新DataGrid中的Note显示
                    UpdateSelectedToolNote();
                    
                    // 更新3D显示
                    UpdateViewer();
                    
                    await System.Threading.Tasks.Task.CompletedTask;
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    /// <summary>
    /// Clearing the collection drops the grid's current row selection, which is why callers select
    /// a row again after a rebuild. Rows follow ascending key order because of the scan. Keys
    /// outside 1 to 1000, and entries that are not a MillingTool, stay in the house but get no row.
    /// </summary>
    private void UpdateToolList()
    {
        ToolListItems.Clear();
        
        if (ToolHouse != null)
        {
            for (int toolId = 1; toolId <= 1000; toolId++)
            {
                if (ToolHouse.ContainsKey(toolId))
                {
                    var tool = ToolHouse[toolId] as Hi.Milling.MillingTools.MillingTool;
                    if (tool != null)
                    {
                        var toolViewModel = new ToolViewModel()
                        {
                            Key = toolId,
                            Tool 
                                = tool
                        };
                        // 订阅ToolViewModel的属性变化事件，以便刷新选中状态显示
                        toolViewModel.PropertyChanged += ToolListItem_PropertyChanged;
                        ToolListItems.Add(toolViewModel);
                    }
                }
            }
        }
    }
    
    // 获取显示用Note
    private string GetDisplayNote(Hi.Milling.MillingTools.MillingTool tool)
    {
        // Null gives an empty string, not an exception.
        if (tool == null) return "";
        
        if (!string.IsNullOrEmpty(tool.Note))
        {
            return tool.Note;
        }
        else
        {
            // A tool without its own Note shows its AbstractNote behind a "#" marker: an
            // AbstractNote of X displays as "#X".
            return "#" + tool.AbstractNote;
        }
    }
    
    /// <summary>
    /// Refreshes only the highlighted row's note by raising DisplayNote on its view model, so the
    /// grid is not rebuilt and the selection is kept.
    /// </summary>
    private void UpdateSelectedToolNote()
    {
        // 获取当前选中的工具ID
        var toolId = GetSelectedToolId();
        if (toolId.HasValue && SelectedTool != null)
        {
            // 找到对应的ToolViewModel
            var toolViewModel = ToolListItems.FirstOrDefault(x => x.Key == toolId.Value);
            if (toolViewModel != null)
            {
                // 通过通知属性变化来触发DataGrid刷新DisplayNote
                toolViewModel.OnPropertyChanged(nameof(ToolViewModel.DisplayNote));
            }
        }
    }
    
    /// <summary>
    /// A null selection empties the editor area; the panel object itself is kept for the next
    /// selection.
    /// </summary>
    private void UpdateToolEditor()
    {
        if (SelectedTool != null)
        {
            // 更新自定义Panel的铣刀属性
            StickToolPanel.MillingTool = SelectedTool;
            
            // 显示自定义Panel
            ToolEditorContentPresenter.Content = StickToolPanel;
        }
        else
        {
            ToolEditorContentPresenter.Content = null;
        }
    }

    private void UpdateViewer()
    {
        // 清除缓存强制更新3D显示
        MillingToolEditorDisplayee?.ClearCache();
    }
    
    /// <summary>
    /// Uses the grid's highlighted row, not the checkboxes; null when no row is highlighted.
    /// </summary>
    private int? GetSelectedToolId()
    {
        if (ToolListDataGrid.SelectedItem is ToolViewModel toolVM)
        {
            return toolVM.Key;
        }
        return null;
    }
    
    private int GetNextToolId()
    {
        // With no rows the numbering starts at 1.
        if (ToolHouse == null || ToolListItems.Count == 0)
        {
            return 1;
        }
        // Gaps are not reused: rows with keys 1, 2 and 7 give 8. Only listed rows count, so
        // unlisted keys in the house are not considered.
        return ToolListItems.Max(x => x.Key) + 1;
    }
    
    private void CreateToolButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ToolHouse == null)
            {
                // Assigned through the setter so the empty list is bound and notified before the
                // tool is added.
                ToolHouse = new Hi.Machining.MachiningToolHouse();
            }
            
            int newToolId = GetNextToolId();
            
            // 创建新的铣刀并设置Note（用于文件名）
            var newTool = new Hi.Milling.MillingTools.MillingTool()
            {
                Note = GetResource("ToolHouse_NewToolNote")
            };
            
            // The new tool is stored first; the rebuild then creates its row so it can be found
            // and selected.
            ToolHouse[newToolId] = newTool;
            
            UpdateToolList();
            
            // 选中新创建的工具
            var newToolVM = ToolListItems.FirstOrDefault(x => x.Key == newToolId);
            if (newToolVM != null)
            {
                // Selecting the row raises SelectionChanged, which sets SelectedTool and loads the
                // editor panel.
                ToolListDataGrid.SelectedItem = newToolVM;
                if (ToolViewerCanvas?.DispEngine != null)
                {
                    ToolViewerCanvas.DispEngine.SetViewToHomeView();
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    /// <summary>
    /// A highlighted row sets SelectedTool and resets the camera to the home view. A cleared
    /// selection, such as after a rebuild, sets it to null.
    /// </summary>
    private void ToolListDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (ToolListDataGrid.SelectedItem is ToolViewModel toolVM)
            {
                SelectedTool = toolVM.Tool;
                if (ToolViewerCanvas?.DispEngine != null)
                {
                    ToolViewerCanvas.DispEngine.SetViewToHomeView();
                }
            }
            else
            {
                SelectedTool = null;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    private void ToolListDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        try
        {
            // 检查编辑的是否是ToolID列
            if (e.Column.Header.ToString() == GetResource("ToolHouse_ToolID"))
            {
                var textBox = e.EditingElement as TextBox;
                if (textBox != null)
                {
                    var toolViewModel = e.Row.Item as ToolViewModel;
                    if (toolViewModel != null)
                    {
                        int newToolId;
                        // The accepted range 1 to 1000 matches the keys UpdateToolList scans, so a
                        // renamed tool stays visible. Text such as "abc", 0 or 1001 is rejected
                        // and the edit is cancelled.
                        if (int.TryParse(textBox.Text, out newToolId) && newToolId >= 1 && newToolId <= 1000)
                        {
                            int oldToolId = toolViewModel.Key;
                            
                            // 检查新工具ID是否有效且不与其他工具冲突（相同ID则无需更改）
                            if (ToolHouse != null && ToolHouse.ContainsKey(newToolId) && newToolId != oldToolId)
                            {
                                MessageKit.AddMessage(string.Format(GetResource("ToolHouse_ToolIDExists"), newToolId));
                                e.Cancel = true;
                                return;
                            }

                            // 更新工具库中的键值
                            if (ToolHouse != null && ToolHouse.ContainsKey(oldToolId))
                            {
                                // The move is remove then insert: a row at 3 edited to a free 5
                                // leaves nothing at 3 and the tool at 5.
                                var tool = ToolHouse[oldToolId];
                                ToolHouse.Remove(oldToolId);
                                ToolHouse[newToolId] = tool;

                                // 更新ViewModel
                                toolViewModel.Key = newToolId;

                                // 重新排序ToolListItems
                                UpdateToolList();

                                // 重新选中刚编辑的项
                                var newToolVM = ToolListItems.FirstOrDefault(x => x.Key == newToolId);
                                if (newToolVM != null)
                                {
                                    ToolListDataGrid.SelectedItem = newToolVM;
                                }
                            }
                        }
                        else
                        {
                            MessageKit.AddMessage(GetResource("ToolHouse_InvalidToolID"));
                            e.Cancel = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
            // Cancelling here keeps the cell's old text after any failure.
            e.Cancel = true;
        }
    }
    
    private void DuplicateToolMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var toolId = GetSelectedToolId();
            if (toolId.HasValue && ToolHouse != null && ToolHouse.ContainsKey(toolId.Value))
            {
                var sourceTool = ToolHouse[toolId.Value] as Hi.Milling.MillingTools.MillingTool;
                if (sourceTool != null)
                {
                    // The ID is taken before copying. If Duplicate does not return a MillingTool,
                    // nothing is stored and no row is selected afterwards.
                    int newToolId = GetNextToolId();
                    // 克隆工具
                    var duplicatedTool = sourceTool.Duplicate() as Hi.Milling.MillingTools.MillingTool;
                    if (duplicatedTool != null)
                    {
                        // 设置新Note用于文件名
                        duplicatedTool.Note = sourceTool.Note + " - " + GetResource("ToolHouse_Copy");
                        ToolHouse[newToolId] = duplicatedTool;
                    }
                    
                    UpdateToolList();
                    
                    // 选中新复制的工具
                    var newToolVM = ToolListItems.FirstOrDefault(x => x.Key == newToolId);
                    if (newToolVM != null)
                    {
                        ToolListDataGrid.SelectedItem = newToolVM;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    private void DeleteToolMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var toolId = GetSelectedToolId();
            if (toolId.HasValue && ToolHouse != null && ToolHouse.ContainsKey(toolId.Value))
            {
                // Nothing is removed unless the user answers Yes.
                if (MessageBox.Show(GetResource("ToolHouse_ConfirmDelete"), GetResource("ToolHouse_Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    ToolHouse.Remove(toolId.Value);
                    UpdateToolList();
                    // Cleared after the rebuild so the editor and viewer drop the removed tool.
                    SelectedTool = null;
                }
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    private void ShowCutterMenuItem_Checked(object sender, RoutedEventArgs e)
    {
        // Covers calls made before InitializeComponents has created the displayee, such as Checked
        // raised while the XAML loads.
        if (MillingToolEditorDisplayee != null)
        {
            MillingToolEditorDisplayee.ShowCutter = true;
        }
    }
    
    private void ShowCutterMenuItem_Unchecked(object sender, RoutedEventArgs e)
    {
        if (MillingToolEditorDisplayee != null)
        {
            MillingToolEditorDisplayee.ShowCutter = false;
        }
    }
    
    private void ShowHolderMenuItem_Checked(object sender, RoutedEventArgs e)
    {
        if (MillingToolEditorDisplayee != null)
        {
            MillingToolEditorDisplayee.ShowHolder = true;
        }
    }
    
    private void ShowHolderMenuItem_Unchecked(object sender, RoutedEventArgs e)
    {
        if (MillingToolEditorDisplayee != null)
        {
            MillingToolEditorDisplayee.ShowHolder = false;
        }
    }
    
    /// <summary>
    /// Makes the two cutter shape items behave as one choice: both are unchecked, the clicked one
    /// is checked, and its shape mode is applied. The menu item's visibility is set only in the
    /// constructor.
    /// </summary>
    private void CutterShapeMode_Click(object sender, RoutedEventArgs e)
    {
        if (MillingToolEditorDisplayee?.MillingCutterEditorDisplayee != null)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                // 取消其他选项的选中状态
                CutterSolidBoundingShapeMenuItem.IsChecked = false;
                CutterDetailPhysicsShapeMenuItem.IsChecked = false;
                
                // 设置当前选项为选中状态
                menuItem.IsChecked = true;
                
                // 应用相应的形状模式
                if (menuItem == CutterSolidBoundingShapeMenuItem)
                {
                    MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode = MillingCutterEditorDisplayee.ShapeModeEnum.SolidBounding;
                }
                else if (menuItem == CutterDetailPhysicsShapeMenuItem)
                {
                    MillingToolEditorDisplayee.MillingCutterEditorDisplayee.ShapeMode = MillingCutterEditorDisplayee.ShapeModeEnum.DetailPhysics;
                }
            }
        }
    }
    
    /// <summary>
    /// One handler serves all three holder items by copying every flag on each call, whatever the
    /// sender.
    /// </summary>
    private void HolderOption_Changed(object sender, RoutedEventArgs e)
    {
        if (MillingToolEditorDisplayee?.HolderEditorDisplayee != null)
        {
            MillingToolEditorDisplayee.HolderEditorDisplayee.ShowGeomAnchor = ShowGeomAnchorMenuItem.IsChecked;
            MillingToolEditorDisplayee.HolderEditorDisplayee.ShowSpindleBuckle = ShowSpindleBuckleMenuItem.IsChecked;
            MillingToolEditorDisplayee.HolderEditorDisplayee.ShowCutterBuckle = ShowCutterBuckleMenuItem.IsChecked;
        }
    }
    
    /// <summary>
    /// Same one-choice pattern as the cutter shape items, across Solid, Edge and Hide.
    /// </summary>
    private void HolderRenderingMode_Click(object sender, RoutedEventArgs e)
    {
        if (MillingToolEditorDisplayee?.HolderEditorDisplayee != null)
        {
            if (sender is MenuItem menuItem)
            {
                // 取消其他选项的选中状态
                HolderRenderingSolidMenuItem.IsChecked = false;
                HolderRenderingEdgeMenuItem.IsChecked = false;
                HolderRenderingHideMenuItem.IsChecked = false;
                
                menuItem.IsChecked = true;
                
                if (menuItem == HolderRenderingSolidMenuItem)
                    MillingToolEditorDisplayee.HolderEditorDisplayee.RenderingMode = Solid.RenderingModeEnum.Solid;
                else if (menuItem == HolderRenderingEdgeMenuItem)
                    MillingToolEditorDisplayee.HolderEditorDisplayee.RenderingMode = Solid.RenderingModeEnum.Edge;
                else if (menuItem == HolderRenderingHideMenuItem)
                    MillingToolEditorDisplayee.HolderEditorDisplayee.RenderingMode = Solid.RenderingModeEnum.Hide;
            }
        }
    }
    
    private string GetResource(string key)
    {
        try
        {
            // FindResource throws when the key is missing, and the cast throws for a non-string
            // resource. Both fall back to the key text itself.
            return (string)Application.Current.FindResource(key);
        }
        catch
        {
            return key;
        }
    }
    
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// 当ToolViewModel的属性变化时触发
    /// </summary>
    private void ToolListItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // 当选中状态变化时，更新状态显示
        if (e.PropertyName == nameof(ToolViewModel.IsSelected))
        {
            // Only checkbox changes affect the status text and batch buttons; other property
            // changes are ignored.
            UpdateSelectionStatus();
        }
    }
    
    private void UpdateSelectionStatus()
    {
        // With 2 of 5 rows checked the text reads the localized "Selected" word followed by ":
        // 2/5". With none checked the text is empty and both batch items are disabled.
        var selectedCount = ToolListItems.Count(x => x.IsSelected);
        var totalCount = ToolListItems.Count;
        
        if (selectedCount == 0)
        {
            SelectionStatusTextBlock.Text = "";
        }
        else
        {
            SelectionStatusTextBlock.Text = $"{GetResource("ToolHouse_Selected")}: {selectedCount}/{totalCount}";
        }
        
        // 更新批量操作按钮状态
        BatchDuplicateMenuItem.IsEnabled = selectedCount > 0;
        BatchDeleteMenuItem.IsEnabled = selectedCount > 0;
    }
    
    private void ToolListDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var originalSource = e.OriginalSource as FrameworkElement;
        var checkBox = originalSource as CheckBox;
        // Neither path sets e.Handled, so the press goes on to the grid and the checkbox either
        // way.
        if (checkBox != null)
        {
            // CheckBox的Click事件已经会自动工作，不需要额外处理
            return;
        }
    }
    
    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The status updates through ToolListItem_PropertyChanged as each view model reports
            // its IsSelected change.
            foreach (var item in ToolListItems)
            {
                item.IsSelected = true;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            foreach (var item in ToolListItems)
            {
                item.IsSelected = false;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    private void BatchDuplicateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ToolHouse == null) return;
            
            var selectedItems = ToolListItems.Where(x => x.IsSelected).ToList();
            if (selectedItems.Count == 0) return;
            
            // Copies get consecutive IDs in row order. With keys 1, 2 and 3 and rows 1 and 3
            // checked, the copies go to 4 and 5. No row is selected afterwards.
            int nextToolId = GetNextToolId();
            
            foreach (var item in selectedItems)
            {
                if (ToolHouse.ContainsKey(item.Key))
                {
                    var sourceTool = ToolHouse[item.Key] as Hi.Milling.MillingTools.MillingTool;
                    if (sourceTool != null)
                    {
                        // 克隆工具
                        var duplicatedTool = sourceTool.Duplicate() as Hi.Milling.MillingTools.MillingTool;
                        if (duplicatedTool != null)
                        {
                            duplicatedTool.Note = sourceTool.Note + " - " + GetResource("ToolHouse_Copy");
                            ToolHouse[nextToolId] = duplicatedTool;
                            nextToolId++;
                        }
                    }
                }
            }
            
            // The rebuild creates new view models, so the checkbox selection is not carried over
            // to the new rows.
            UpdateToolList();
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    private void BatchDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ToolHouse == null) return;
            
            var selectedItems = ToolListItems.Where(x => x.IsSelected).ToList();
            if (selectedItems.Count == 0) return;
            
            // The count is passed into the localized confirmation text as {0}.
            if (MessageBox.Show(string.Format(GetResource("ToolHouse_ConfirmBatchDelete"), selectedItems.Count), 
                GetResource("ToolHouse_Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var item in selectedItems)
                {
                    // Guarded so a key already missing from the house is skipped.
                    if (ToolHouse.ContainsKey(item.Key))
                    {
                        ToolHouse.Remove(item.Key);
                    }
                }
                
                UpdateToolList();
                // Cleared because the highlighted tool may be among those removed.
                SelectedTool = null;
            }
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
    
    /// <summary>
    /// 更新批量操作按钮状态
    /// </summary>
    private void UpdateBatchActionButtons()
    {
        // Same enable rule as UpdateSelectionStatus without the status text; a null collection
        // counts as zero checked rows.
        var selectedCount = ToolListItems?.Count(t => t.IsSelected) ?? 0;
        BatchDuplicateMenuItem.IsEnabled = selectedCount > 0;
        BatchDeleteMenuItem.IsEnabled = selectedCount > 0;
    }
    
    /// <summary>
    /// 刷新工具列表显示
    /// </summary>
    private void RefreshToolList()
    {
        UpdateToolList();
    }
    
    private int GetNextAvailableToolId()
    {
        // Same numbering rule as GetNextToolId, but it checks the backing field; OnObjectPasted
        // uses it for the first pasted ID.
        if (_toolHouse == null || ToolListItems.Count == 0)
        {
            return 1;
        }
        return ToolListItems.Max(x => x.Key) + 1;
    }
}
