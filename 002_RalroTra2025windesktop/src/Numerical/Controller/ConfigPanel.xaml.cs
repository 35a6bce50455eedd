/*
 * Binds two check boxes to boolean options of the current project's NC environment. It follows the
 * same load and unload subscription pattern against the project service. Each project change
 * copies both values into the boxes. Each click writes the clicked box's state straight back into
 * the live NcEnv. Without an environment, nothing is read or written.
 */
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.MachiningProcs;
using Hi.Numerical;
using Microsoft.Extensions.DependencyInjection;

namespace RalroTra_2025_win_desktop.Numerical.Controller
{
    /// <summary>
    /// ConfigPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigPanel : UserControl
    {
        public LocalProjectService MachiningProjectService { get; }
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

        /// <summary>
        /// Null when there is no project, no runner or no environment; every handler checks this
        /// first.
        /// </summary>
        private NcEnv? NcEnv => MachiningProject?.NcRunner?.NcEnv;

        public ConfigPanel()
        {
            InitializeComponent();

            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription even if Loaded fires repeatedly.
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
            MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;
            // Refreshes immediately, since the event only reports later project switches.
            OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        }

        void OnServiceProjectChanged(MachiningProject? project, string? path)
        {
            UpdateUiFromProject();
        }

        /// <summary>
        /// 从当前NcEnv更新UI状态
        /// </summary>
        private void UpdateUiFromProject()
        {
            try
            {
                if (NcEnv is null)
                    return;

                // Setting IsChecked from code does not raise Click, so this refresh does not write
                // the values back into NcEnv.
                SetToolHeightCompensationOnFeatureNormalCheckBox.IsChecked = NcEnv.SetToolHeightCompensationOnFeatureNormal;
                EnableShortestRotaryCheckBox.IsChecked = NcEnv.EnableShortestRotary;
            }
            catch (Exception exp)
            {
                ExceptionUtil.ShowException(exp, this);
            }
        }

        /// <summary>
        /// 工作平面法线方向刀长补偿复选框点击事件
        /// </summary>
        private void SetToolHeightCompensationOnFeatureNormalCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NcEnv is null)
                    return;

                // An indeterminate (null) state counts as false, so NcEnv always receives a
                // definite value.
                NcEnv.SetToolHeightCompensationOnFeatureNormal = SetToolHeightCompensationOnFeatureNormalCheckBox.IsChecked == true;
            }
            catch (Exception exp)
            {
                ExceptionUtil.ShowException(exp, this);
            }
        }

        /// <summary>
        /// 旋轴最短路径插补复选框点击事件
        /// </summary>
        private void EnableShortestRotaryCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (NcEnv is null)
                    return;

                // As with the other box, only an explicit true enables the option.
                NcEnv.EnableShortestRotary = EnableShortestRotaryCheckBox.IsChecked == true;
            }
            catch (Exception exp)
            {
                ExceptionUtil.ShowException(exp, this);
            }
        }
    }
}
