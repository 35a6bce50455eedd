/*
 * Lets the user pick which step-present keys are shown and in what order. The candidate keys and
 * the current displayed list are copied from UserService when the window is built. Edits change
 * only the local _displayedKeys list and reach UserConfig only on Save, so Cancel discards them.
 * Each candidate becomes a ToggleButton in one of seven category panels, and the list box is
 * rebuilt from _displayedKeys after each change. The move and remove buttons work by index, which
 * relies on row i of the list box being entry i of _displayedKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Hi.Common;
using Hi.RalroTraKits;
using Hi.MachiningSteps;
using Microsoft.Extensions.DependencyInjection;

namespace RalroTra_2025_win_desktop.Preference;

public partial class StepPresentPreferenceWindow : Window
{
    /// <summary>
    /// GetRequiredService throws if UserService is not registered. The constructor's catch then
    /// leaves this null, and the null checks below cover that case.
    /// </summary>
    public UserService AppService { get; }

    /// <summary>
    /// Filled once in the constructor. Unlike the displayed list, it never changes afterwards.
    /// </summary>
    private readonly List<string> _candidateKeys = new();
    /// <summary>
    /// The order of this list is the display order that Save writes to UserConfig.
    /// </summary>
    private readonly List<string> _displayedKeys = new();
    private ResourceManager? _machiningStepResourceManager;

    /// <summary>
    /// Set to false only after InitializeUI completes. If the constructor throws before then, it
    /// stays true and every toggle click is ignored.
    /// </summary>
    private bool _isInitializing = true;

    public StepPresentPreferenceWindow()
    {
        try
        {
            InitializeComponent();

            AppService = App.ServiceProvider.GetRequiredService<UserService>();

            // 初始化ResourceManager用于本地化
            try
            {
                // No lookup happens here. Lookups run in GetLocalizedPropertyName, which catches
                // their failures. A null manager makes every name fall back to its unlocalized
                // form.
                _machiningStepResourceManager = new System.Resources.ResourceManager(
                    "Hi.MachiningSteps.MachiningStep",
                    typeof(MachiningStep).Assembly);
            }
            catch (Exception)
            {
                _machiningStepResourceManager = null;
            }

            // A null source list is skipped, which leaves the matching local list empty.
            if (AppService != null)
            {
                if (AppService.CandidateStepPresentKeyList != null)
                {
                    _candidateKeys.AddRange(AppService.CandidateStepPresentKeyList);
                }

                if (AppService.UserConfig != null && AppService.UserConfig.DisplayedStepPresentKeyList != null)
                {
                    _displayedKeys.AddRange(AppService.UserConfig.DisplayedStepPresentKeyList);
                }
            }

            InitializeUI();
            _isInitializing = false;
        }
        catch (Exception ex)
        {
            // 捕获构造函数中的异常并显示给用户
            ExceptionUtil.ShowException(ex, this);
            // 不尝试关闭窗口，让构造函数正常完成
        }
    }

    private void InitializeUI()
    {
        // 按分类填充候选键面板
        PopulateCandidateKeysByCategory();

        // 更新已显示键的列表
        UpdateDisplayedKeysList();
    }

    /// <summary>
    /// GetKeyCategory matches exact key strings, except that any key starting with "MC." goes to
    /// Coordinate / Move. Anything unmatched is "Custom". For example, "Feedrate_mmdmin" gives the
    /// tool panel and "MC.X" gives Coordinate / Move. Each returned string must equal a panelMap
    /// key, or the indexer below throws KeyNotFoundException.
    /// </summary>
    private void PopulateCandidateKeysByCategory()
    {
        // 定义分类逻辑
        string GetKeyCategory(string key)
        {
            // 文件、命令、标志、时间和系统信息
            if (key == "StepIndex" || key == "FileNo" || key == "LineNo" ||
                key == "FilePath" || key == "LineText" || key == "FlagsText" ||
                key == "AccumulatedTime" || key == "StepDuration")
            {
                return "File / Command / Flag / Time / System";
            }

            // 刀具、进给速度和主轴速度
            if (key == "ToolId" || key == "SpindleSpeed_rpm" || key == "Feedrate_mmdmin" ||
                key == "FeedPerTooth_mm" || key == "FeedPerCycle_mm" || key == "ToothArcDuration_s" ||
                key == "SpindleCyclePeriod_s" || key == "CuttingSpeed_mmds" || key == "BeginSpindleAngle_deg")
            {
                return "Tool / Feedrate / Spindle Speed";
            }

            // 坐标和移动相关
            if (key == "Cl" || key.StartsWith("MC.") || key == "MoveOnProgramCoordinate" || key == "MovingLength_mm")
            {
                return "Coordinate / Move";
            }

            // 切削几何、切屑、偏差和粗糙度
            if (key == "IsTouched" || key == "CuttingWidth_mm" || key == "CuttingDepth_mm" ||
                key == "Mrr_mm3ds" || key == "ChipThickness_um" || key == "ChipThickness_mm" || key == "ChipVolume_mm3" ||
                key == "ChipMass_mg" || key == "ProgramSideCusp_um" || key == "ReCutDepth_um" ||
                key == "DeltaTipDeflectionOnToolRunningCoordinate_um" ||
                key == "MaxTipDeflectionOnToolRunningCoordinate_um")
            {
                return "Cutting Geometry / Chip / Bias / Roughness";
            }

            // 力学、功率和能量
            if (key == "MaxAbsForce_N" || key == "MaxForceOnToolRunningCoordinate_N" ||
                key == "AvgForceToToolOnToolRunningCoordinate_N" || key == "AvgMomentAboutSensor_Nm" ||
                key == "AvgAbsMomentAboutSensorVec3d_Nm" || key == "ThermalStress_MPa" ||
                key == "WorkpiecePlasticDepth_um" || key == "SpindleInputPower_W" ||
                key == "SpindleOutputPower_W" || key == "AccumulatedSpindleEnergyConsumption_kWh" ||
                key == "MaxMomentAboutToolTip_Nm" || key == "MaxMomentAboutSensor_Nm" ||
                key == "YieldingStressRatio" || key == "AvgMomentAboutToolTip_Nm" ||
                key == "AvgAbsTorque_Nm" || key == "AvgMomentAboutToolTipOnToolRunningCoordinate_Nm" ||
                key == "AvgMomentAboutToolTipOnProgramCoordinate_Nm" ||
                key == "AvgMomentXyAboutObservationPoint_Nm" || key == "AvgMomentXyByMapping_Nm" ||
                key == "AvgAbsTorqueByMapping_Nm" || key == "AvgMomentXyErrorRatioWithMapping" ||
                key == "AvgAbsTorqueErrorRatioWithMapping" ||
                key == "AvgAbsMomentXAboutToolTipOnSpindleRotationCoordinate_Nm" ||
                key == "AvgAbsMomentXAboutSensorOnSpindleRotationCoordinate_Nm" ||
                key == "MaxSpindleTorqueRatio" || key == "InfInsistentSpindleTorqueRatio" ||
                key == "MaxSpindlePowerRatio" || key == "InfInsistentSpindlePowerRatio")
            {
                return "Mechanics / Power / Energy";
            }

            // 温度和磨损
            if (key == "ChipTemperature_C" || key == "CutterDermisTemperature_C" ||
                key == "CutterBodyTemperature_C" || key == "WorkpieceDermisTemperature_C" ||
                key == "InstantCraterWear_um" || key == "AccumulatedCraterWear_um" ||
                key == "AccumulatedFlankWearDepth_um" || key == "AccumulatedFlankWearWidth_um" ||
                key == "SpindleTemperature_C" || key == "SpindleWorkingTemperatureRatio" ||
                key == "ThermalYieldRatio")
            {
                return "Temperature / Wear";
            }

            return "Custom";
        }

        // 清除所有面板内容
        FileCmdFlagTimeSystemPanel.Children.Clear();
        // All seven panels are cleared so that repopulating does not leave duplicate buttons.
        ToolFeedrateSpindleSpeedPanel.Children.Clear();
        CoordinateMovePanel.Children.Clear();
        CuttingGeometryPanel.Children.Clear();
        MechanicsPowerEnergyPanel.Children.Clear();
        TemperatureWearPanel.Children.Clear();
        CustomPanel.Children.Clear();

        // 创建类别到面板的映射
        var panelMap = new Dictionary<string, WrapPanel>
        {
            { "File / Command / Flag / Time / System", FileCmdFlagTimeSystemPanel },
            { "Tool / Feedrate / Spindle Speed", ToolFeedrateSpindleSpeedPanel },
            { "Coordinate / Move", CoordinateMovePanel },
            { "Cutting Geometry / Chip / Bias / Roughness", CuttingGeometryPanel },
            { "Mechanics / Power / Energy", MechanicsPowerEnergyPanel },
            { "Temperature / Wear", TemperatureWearPanel },
            { "Custom", CustomPanel }
        };

        // 为每个候选键创建一个ToggleButton并按分类放置到相应面板中
        foreach (var key in _candidateKeys)
        {
            var category = GetKeyCategory(key);
            var panel = panelMap[category];

            // The buttons get their starting checked state from here. That state is set before the
            // handlers are attached, so it is not treated as a user toggle.
            var isInDisplayList = _displayedKeys.Contains(key);

            // 获取本地化名称
            var displayName = key;
            var tooltipName = key;
            if (AppService != null && AppService.StepPresentAccessDictionary != null && 
                AppService.StepPresentAccessDictionary.TryGetValue(key, out var access) && 
                access != null && access.Present != null)
            {
                // Present.Name is localized through the MachiningStep resources. If there is no
                // access entry or Present, the raw key is shown.
                displayName = access.Present.Name ?? key;
                displayName = GetLocalizedPropertyName(displayName, displayName);
                tooltipName = displayName;
            }

            // In WPF content a single underscore marks an access key and is hidden. Doubling it
            // shows it literally, so "Mrr_mm3ds" displays as "Mrr_mm3ds". The tooltip is not
            // access text and needs no escaping. Tag keeps the raw key, which the handlers use.
            var button = new ToggleButton
            {
                Content = displayName.Replace("_", "__"),
                ToolTip = tooltipName, // This will remain the localized name
                Margin = new Thickness(5),
                Padding = new Thickness(5),
                MinWidth = 120,
                Tag = key,
                IsChecked = isInDisplayList
            };

            button.Checked += OnCandidateKeyToggled!;
            button.Unchecked += OnCandidateKeyToggled!;

            panel.Children.Add(button);
        }
    }

    /// <summary>
    /// Rebuilds every row, which drops the selection, so callers restore SelectedIndex afterwards.
    /// Each row's Tag holds the raw key, and row order matches _displayedKeys.
    /// </summary>
    private void UpdateDisplayedKeysList()
    {
        // 清除当前列表
        DisplayedKeysListBox.Items.Clear();

        // 添加当前显示的键
        foreach (var key in _displayedKeys)
        {
            // 尝试获取本地化名称
            var displayName = key;
            if (AppService != null && AppService.StepPresentAccessDictionary != null && 
                AppService.StepPresentAccessDictionary.TryGetValue(key, out var access) && 
                access != null && access.Present != null)
            {
                displayName = access.Present.Name ?? key;
                displayName = GetLocalizedPropertyName(displayName, displayName);
            }

            var textBlock = new TextBlock
            {
                Text = displayName.Replace("_", "__"),
                Tag = key,
                Padding = new Thickness(3),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            DisplayedKeysListBox.Items.Add(textBlock);
        }
    }

    /// <summary>
    /// The Contains checks keep _displayedKeys free of duplicates and skip a rebuild when nothing
    /// changed. This matters when a toggle is cleared after its key has already been removed.
    /// </summary>
    private void OnCandidateKeyToggled(object sender, RoutedEventArgs e)
    {
        // 在初始化期间忽略事件
        if (_isInitializing)
            return;

        if (sender is not ToggleButton button || button.Tag is not string key)
            return;

        if (button.IsChecked == true)
        {
            // 添加到显示列表
            if (!_displayedKeys.Contains(key))
            {
                _displayedKeys.Add(key);
                UpdateDisplayedKeysList();
            }
        }
        else
        {
            // 从显示列表中移除
            if (_displayedKeys.Contains(key))
            {
                _displayedKeys.Remove(key);
                UpdateDisplayedKeysList();
            }
        }
    }

    /// <summary>
    /// Move up is enabled only when the selection is not first, and move down only when it is not
    /// last. For example, with 3 rows and index 2 selected, move down is disabled.
    /// </summary>
    private void OnDisplayedKeysListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var hasSelection = DisplayedKeysListBox.SelectedItem != null;

        MoveUpButton.IsEnabled = hasSelection && DisplayedKeysListBox.SelectedIndex > 0;
        MoveDownButton.IsEnabled = hasSelection && DisplayedKeysListBox.SelectedIndex < DisplayedKeysListBox.Items.Count - 1;
        RemoveButton.IsEnabled = hasSelection;
    }

    /// <summary>
    /// Example: [A,B,C] with B at index 1 selected becomes [B,A,C], and the selection moves to
    /// index 0 so it stays on B.
    /// </summary>
    private void OnMoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIndex = DisplayedKeysListBox.SelectedIndex;
        if (selectedIndex <= 0) return;

        var textBlock = DisplayedKeysListBox.SelectedItem as TextBlock;
        if (textBlock == null) return;

        var key = textBlock.Tag as string;
        if (key == null) return;

        // 在显示列表中将键上移
        _displayedKeys.RemoveAt(selectedIndex);
        _displayedKeys.Insert(selectedIndex - 1, key);

        // 更新列表
        UpdateDisplayedKeysList();

        // 恢复选择
        DisplayedKeysListBox.SelectedIndex = selectedIndex - 1;
    }

    private void OnMoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIndex = DisplayedKeysListBox.SelectedIndex;
        // The upper bound Count - 1 keeps the item at index + 1 inside the list.
        if (selectedIndex < 0 || selectedIndex >= DisplayedKeysListBox.Items.Count - 1) return;

        var textBlock = DisplayedKeysListBox.SelectedItem as TextBlock;
        if (textBlock == null) return;

        var key = textBlock.Tag as string;
        if (key == null) return;

        // 在显示列表中将键下移
        _displayedKeys.RemoveAt(selectedIndex);
        _displayedKeys.Insert(selectedIndex + 1, key);

        // 更新列表
        UpdateDisplayedKeysList();

        // 恢复选择
        DisplayedKeysListBox.SelectedIndex = selectedIndex + 1;
    }

    /// <summary>
    /// The key is removed from _displayedKeys before its toggle is unchecked. The Unchecked event
    /// then reaches OnCandidateKeyToggled, finds the key already gone and does not rebuild a second
    /// time.
    /// </summary>
    private void OnRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedIndex = DisplayedKeysListBox.SelectedIndex;
        if (selectedIndex < 0) return;

        var textBlock = DisplayedKeysListBox.SelectedItem as TextBlock;
        if (textBlock == null) return;

        var key = textBlock.Tag as string;
        if (key == null) return;

        // 从显示列表中移除
        _displayedKeys.RemoveAt(selectedIndex);

        // 更新相应的切换按钮状态
        UpdateToggleButtonState(key, false);

        // 更新列表
        UpdateDisplayedKeysList();

        // 选择下一个项目
        if (DisplayedKeysListBox.Items.Count > 0)
        {
            // Selects the row that moved into the removed slot, or the last row if the removed one
            // was last. For example, removing index 2 of 3 leaves 2 rows, and Min(2, 1) gives 1.
            var newIndex = Math.Min(selectedIndex, DisplayedKeysListBox.Items.Count - 1);
            DisplayedKeysListBox.SelectedIndex = newIndex;
        }
    }

    /// <summary>
    /// Searches the panels in order and stops at the first button whose Tag equals the key. If no
    /// button matches, nothing happens.
    /// </summary>
    private void UpdateToggleButtonState(string key, bool isChecked)
    {
        // 在所有面板中查找匹配的切换按钮并更新其状态
        var panels = new[] { FileCmdFlagTimeSystemPanel, ToolFeedrateSpindleSpeedPanel,
                           CoordinateMovePanel, CuttingGeometryPanel,
                           MechanicsPowerEnergyPanel, TemperatureWearPanel, CustomPanel };

        foreach (var panel in panels)
        {
            foreach (var child in panel.Children)
            {
                if (child is ToggleButton button && button.Tag as string == key)
                {
                    button.IsChecked = isChecked;
                    return; // 找到后退出循环
                }
            }
        }
    }

    private void OnSaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 更新应用程序配置
            if (AppService != null && AppService.UserConfig != null && AppService.UserConfig.DisplayedStepPresentKeyList != null)
            {
                // The config list is replaced in place by Clear and AddRange rather than by
                // assigning a new list.
                AppService.UserConfig.DisplayedStepPresentKeyList.Clear();
                AppService.UserConfig.DisplayedStepPresentKeyList.AddRange(_displayedKeys);

                // 保存配置到文件
                AppService.SaveUserConfig();

                // 显示成功消息
                Hi.Common.Messages.MessageKit.AddMessage("Step presentation preferences saved successfully.");
            }

            // Runs even when the config list is missing, in which case nothing is saved. If saving
            // throws, the catch shows the error and the window stays open.
            Close();
        }
        catch (Exception ex)
        {
            // 显示异常错误
            Hi.Common.ExceptionUtil.ShowException(ex, this);
        }
    }

    private void OnCancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without copying _displayedKeys anywhere, so unsaved edits are lost.
        Close();
    }

    /// <summary>
    /// Tries propertyName and then defaultName under CurrentUICulture, and returns defaultName if
    /// both are null or empty. Any exception from the lookup, such as a missing resource manifest,
    /// also gives defaultName.
    /// </summary>
    private string? GetLocalizedPropertyName(string propertyName, string defaultName)
    {
        try
        {
            if (_machiningStepResourceManager == null)
                return defaultName;

            // 首先尝试获取与属性名匹配的本地化字符串
            var localizedName = _machiningStepResourceManager.GetString(propertyName, System.Globalization.CultureInfo.CurrentUICulture);

            // 如果没有找到属性名的资源，尝试使用Name字段
            if (string.IsNullOrEmpty(localizedName))
            {
                localizedName = _machiningStepResourceManager.GetString(defaultName, System.Globalization.CultureInfo.CurrentUICulture);
            }

            return !string.IsNullOrEmpty(localizedName) ? localizedName : defaultName;
        }
        catch (Exception)
        {
            // 如果本地化失败，使用默认名称
            return defaultName;
        }
    }
}
