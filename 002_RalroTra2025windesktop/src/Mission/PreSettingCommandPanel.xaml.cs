/*
 * Edits the PreSettingCommand found in the DataContext. A browse button stores a runtime geometry
 * file path on it, and a three-item combo box chooses which machining motion resolution object it
 * holds. A user selection creates a new resolution and then calls UpdateResolutionUI, which
 * rebuilds the parameter area from the command and moves the combo to match. The
 * isSyncingSelection flag marks selection changes made by code, so the SelectionChanged handler
 * ignores them.
 */
using Hi.Common;
using Hi.RalroTraKits;
using Hi.MachiningProcs;
using Hi.Numerical;
using Hi.SessionCommands;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Mission
{
    /// <summary>
    /// PreSettingCommandを編集するためのUserControl
    /// </summary>
    public partial class PreSettingCommandPanel : UserControl
    {
        #region プロパティ
        public LocalProjectService MachiningProjectService { get; }
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;
        public UserService AppService { get; }
        public string? BaseDirectory => MachiningProject?.BaseDirectory;
        /// <summary>
        /// Set just before and cleared just after each SelectedIndex assignment made by code.
        /// </summary>
        private bool isSyncingSelection;
        #endregion

        #region コンストラクタ
        public PreSettingCommandPanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            AppService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();

            // The combo box is filled on Loaded, and UpdateResolutionUI reads whatever DataContext
            // the control has at that moment; only this event and user selections refresh the UI.
            this.Loaded += PreSettingCommandPanel_Loaded;
        }
        #endregion

        #region 初期化メソッド
        private void PreSettingCommandPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Items must exist first, because UpdateResolutionUI skips its combo sync when the
            // list is empty.
            PopulateResolutionTypeComboBox();
            UpdateResolutionUI();
        }

        /// <summary>
        /// 解像度タイプのコンボボックスに項目を設定します。
        /// </summary>
        private void PopulateResolutionTypeComboBox()
        {
            // Clearing first keeps a repeated Loaded from appending a second set of items.
            ResolutionTypeComboBox.Items.Clear();

            // The item order fixes the indices 0 Feed Per Cycle, 1 Feed Per Tooth and 2 Fixed,
            // which both the switch and UpdateResolutionUI assume.
            var feedPerCycleItem = new ComboBoxItem();
            feedPerCycleItem.SetResourceReference(ContentControl.ContentProperty, "PreSetting_FeedPerCycle");
            ResolutionTypeComboBox.Items.Add(feedPerCycleItem);

            var feedPerToothItem = new ComboBoxItem();
            feedPerToothItem.SetResourceReference(ContentControl.ContentProperty, "PreSetting_FeedPerTooth");
            ResolutionTypeComboBox.Items.Add(feedPerToothItem);

            var fixedItem = new ComboBoxItem();
            fixedItem.SetResourceReference(ContentControl.ContentProperty, "PreSetting_Fixed");
            ResolutionTypeComboBox.Items.Add(fixedItem);

            // 初期選択
            isSyncingSelection = true;
            // Index 0 is only a placeholder; with the flag set the command is left unchanged, and
            // UpdateResolutionUI then moves the selection to the command's actual type.
            ResolutionTypeComboBox.SelectedIndex = 0;
            isSyncingSelection = false;
        }
        #endregion

        #region イベントハンドラ
        /// <summary>
        /// 参照ボタンクリックイベントハンドラ
        /// </summary>
        private void BrowseRuntimeGeomFile_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the dialog or from assigning the path is passed to
            // ExceptionUtil.ShowException with this control instead of leaving the handler.
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select Runtime Geometry File",
                    Filter = "Geometry Files (*.wct;*.stl)|*.wct;*.stl|All Files (*.*)|*.*",
                    FilterIndex = 1
                };

                // The dialog opens in the project folder only when one is set and exists on disk.
                if (!string.IsNullOrEmpty(BaseDirectory) && Directory.Exists(BaseDirectory))
                {
                    dialog.InitialDirectory = BaseDirectory;
                }

                if (dialog.ShowDialog() == true)
                {
                    // Without a bound PreSettingCommand the chosen file is dropped without notice.
                    if (this.DataContext is PreSettingCommand command)
                    {
                        string selectedPath = dialog.FileName;
                        // Paths under the project folder are stored relative to it, with case
                        // ignored: base C:\Proj and file C:\Proj\parts\a.stl give parts\a.stl.
                        if (!string.IsNullOrEmpty(BaseDirectory) && selectedPath.StartsWith(BaseDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            string relativePath = Path.GetRelativePath(BaseDirectory, selectedPath);
                            command.MeshedGeomFile = relativePath;
                        }
                        else
                        {
                            // With no project folder, or a file outside it, the absolute path is
                            // stored.
                            command.MeshedGeomFile = selectedPath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Hi.Common.ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// 解像度タイプコンボボックス変更時イベントハンドラ
        /// </summary>
        private void ResolutionTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // This also runs while the items are being filled in on load or while the
                // selection is synchronised to the bound command; returning here keeps that from
                // replacing the command's resolution.
                if (isSyncingSelection || this.DataContext is not PreSettingCommand command) return;

                // SelectedIndex -1 matches no case, so the command keeps its resolution.
                switch (ResolutionTypeComboBox.SelectedIndex)
                {
                    case 0: // Feed Per Cycle
                        command.MachiningMotionResolution = new Hi.Numerical.MachiningMotionResolutionUtils.FeedPerCycleMachiningMotionResolution();
                        break;
                    case 1: // Feed Per Tooth
                        command.MachiningMotionResolution = new Hi.Numerical.MachiningMotionResolutionUtils.FeedPerToothMachiningMotionResolution();
                        break;
                    case 2: // Fixed
                        // Each selection creates a new object, so values typed into the Fixed
                        // fields are lost after switching away and back.
                        command.MachiningMotionResolution = new Hi.Numerical.MachiningMotionResolutionUtils.FixedMachiningMotionResolution();
                        break;
                }
                // Setting SelectedIndex inside UpdateResolutionUI does not replace the resolution
                // again, because the handler returns while the selection is being synchronised.
                UpdateResolutionUI();
            }
            catch (Exception ex)
            {
                Hi.Common.ExceptionUtil.ShowException(ex, this);
            }
        }
        #endregion

        #region 補助メソッド
        /// <summary>
        /// 解像度設定UIの表示を、現在のPreSettingCommandの状態に合わせて更新します。
        /// </summary>
        private void UpdateResolutionUI()
        {
            // When there is no PreSettingCommand or no resolution, nothing is rebuilt or synced,
            // and the previous controls stay.
            if (this.DataContext is not PreSettingCommand command || command.MachiningMotionResolution == null) return;

            // パラメータパネルをクリア
            ResolutionParametersPanel.Content = null;

            // Only the Fixed type gets editable fields; for the feed types the area stays empty.
            if (command.MachiningMotionResolution is Hi.Numerical.MachiningMotionResolutionUtils.FixedMachiningMotionResolution fixedRes)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                var linearLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
                linearLabel.SetResourceReference(Label.ContentProperty, "PreSetting_LinearResolution");
                // The starting text is formatted with the current culture, which is also the
                // culture TryParse uses to read it back.
                var linearTextBox = new TextBox { Width = 80, VerticalAlignment = VerticalAlignment.Center, Text = fixedRes.LinearResolution_mm.ToString(), Margin = new Thickness(0, 0, 15, 0) };
                // Every edit writes straight into the captured fixedRes. Text that does not parse,
                // such as an empty box, keeps the last valid value, so typing 15 stores 1 and then
                // 15.
                linearTextBox.TextChanged += (s, e) => {
                    if (double.TryParse(linearTextBox.Text, out double val))
                        fixedRes.LinearResolution_mm = val;
                };
                var angleLabel = new Label { VerticalAlignment = VerticalAlignment.Center };
                angleLabel.SetResourceReference(Label.ContentProperty, "PreSetting_AngleResolution");
                var angleTextBox = new TextBox { Width = 80, VerticalAlignment = VerticalAlignment.Center, Text = fixedRes.RotaryResolution_deg.ToString() };
                angleTextBox.TextChanged += (s, e) => {
                    if (double.TryParse(angleTextBox.Text, out double val))
                        fixedRes.RotaryResolution_deg = val;
                };
                panel.Children.Add(linearLabel);
                panel.Children.Add(linearTextBox);
                panel.Children.Add(angleLabel);
                panel.Children.Add(angleTextBox);
                // The text boxes in a panel edit only the resolution object it was built for.
                ResolutionParametersPanel.Content = panel;
            }

            // コンボボックスの表示を更新
            if (ResolutionTypeComboBox.Items.Count > 0)
            {
                isSyncingSelection = true;
                // A resolution of any other type matches no branch and leaves the selection as it
                // is.
                if (command.MachiningMotionResolution is Hi.Numerical.MachiningMotionResolutionUtils.FeedPerCycleMachiningMotionResolution)
                {
                    ResolutionTypeComboBox.SelectedIndex = 0;
                }
                else if (command.MachiningMotionResolution is Hi.Numerical.MachiningMotionResolutionUtils.FeedPerToothMachiningMotionResolution)
                {
                    ResolutionTypeComboBox.SelectedIndex = 1;
                }
                else if (command.MachiningMotionResolution is Hi.Numerical.MachiningMotionResolutionUtils.FixedMachiningMotionResolution)
                {
                    ResolutionTypeComboBox.SelectedIndex = 2;
                }
                isSyncingSelection = false;
            }
        }
        #endregion
    }
}
