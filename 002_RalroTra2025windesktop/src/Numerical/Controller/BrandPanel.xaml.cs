/*
 * Shows and edits the CNC brand of the current project's NC environment, plus the Heidenhain
 * master axis character when that brand is active. On load it subscribes to the project service's
 * change event and refreshes at once. Unload removes that subscription. A refresh selects the
 * combo item whose Tag matches the environment's brand, toggles the Heidenhain panel and fills the
 * text box. User edits write straight into the live NcEnv object. Every step returns early when
 * there is no project, runner or environment.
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
    /// BrandPanel.xaml 的交互逻辑
    /// </summary>
    public partial class BrandPanel : UserControl
    {
        /// <summary>
        /// Resolved once in the constructor from the application's service provider; the project it
        /// exposes can change later, so every read goes through it.
        /// </summary>
        public LocalProjectService MachiningProjectService { get; }
        /// <summary>
        /// Recomputed on each access, so handlers always see the service's current project rather
        /// than a cached one.
        /// </summary>
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

        // 当品牌变更时触发
        public event EventHandler? BrandChanged;

        // 直接获取当前项目的NcEnv
        private NcEnv? NcEnv => MachiningProject?.NcRunner?.NcEnv;

        /// <summary>
        /// Items are built before the service is resolved, so the combo box is filled even before
        /// any project exists.
        /// </summary>
        public BrandPanel()
        {
            InitializeComponent();

            // One item per brand; each Tag spells the CncBrand member that the handlers parse.
            foreach (CncBrand brand in Enum.GetValues<CncBrand>())
                BrandComboBox.Items.Add(new ComboBoxItem { Content = brand.ToString(), Tag = brand.ToString() });

            // 获取服务
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

            // 订阅加载和卸载事件
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once
            // for the same control.
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
            MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;

            // The change event only reports later switches, so the current project is pushed
            // through the same path once on load.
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

                // 更新品牌选择
                foreach (ComboBoxItem item in BrandComboBox.Items)
                {
                    // Compared as strings because each Tag holds the member name written by the
                    // constructor.
                    if (item.Tag.ToString() == NcEnv.CncBrand.ToString())
                    {
                        // Setting SelectedItem raises SelectionChanged, but that handler sees the
                        // brand already equal and writes nothing, so the refresh does not loop
                        // back.
                        BrandComboBox.SelectedItem = item;
                        break;
                    }
                }

                // 更新品牌特定设置的可见性
                UpdateBrandSpecificSettings();

                // 如果是海德汉，更新特定设置
                if (NcEnv.CncBrand == CncBrand.Heidenhain)
                {
                    // Assigning Text raises TextChanged, which writes the same single character
                    // back into NcEnv.
                    MasterAxisCharTextBox.Text = NcEnv.HeidenhainMasterAxisChar.ToString();
                }
            }
            catch (Exception exp)
            {
                ExceptionUtil.ShowException(exp, this);
            }
        }

        /// <summary>
        /// 根据当前选择的品牌更新特定设置的可见性
        /// </summary>
        private void UpdateBrandSpecificSettings()
        {
            if (NcEnv is null)
                return;

            // 显示或隐藏海德汉特定设置
            HeidenhainSettingsPanel.Visibility = NcEnv.CncBrand == CncBrand.Heidenhain
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// 品牌选择变更时，直接更新NcEnv
        /// </summary>
        private void BrandComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A cleared selection or a missing environment leaves NcEnv untouched.
                if (NcEnv is null || BrandComboBox.SelectedItem is null)
                    return;

                if (BrandComboBox.SelectedItem is not ComboBoxItem selectedItem)
                    return;

                // Parsing the Tag turns the selected item back into a CncBrand; an unparsable Tag
                // is ignored.
                if (Enum.TryParse<CncBrand>(selectedItem.Tag.ToString(), out var selectedBrand))
                {
                    // 直接修改当前项目的NcEnv对象
                    if (NcEnv.CncBrand != selectedBrand)
                    {
                        NcEnv.CncBrand = selectedBrand;
                        UpdateBrandSpecificSettings();
                        // Raised only after an actual brand change, and after the Heidenhain panel
                        // visibility has been updated.
                        BrandChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception exp)
            {
                ExceptionUtil.ShowException(exp, this);
            }
        }

        /// <summary>
        /// 主轴命令变更时，直接更新NcEnv
        /// </summary>
        private void MasterAxisCharTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // An empty box keeps the previous character. Otherwise only the first character is
                // stored, so typing "XY" stores 'X'.
                if (NcEnv is null || string.IsNullOrEmpty(MasterAxisCharTextBox.Text))
                    return;

                // 直接修改当前项目的NcEnv对象
                NcEnv.HeidenhainMasterAxisChar = MasterAxisCharTextBox.Text[0];
            }
            catch (Exception exp)
            {
                ExceptionUtil.ShowException(exp, this);
            }
        }
    }
}
