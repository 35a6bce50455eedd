/*
 * Builds a panel that resolves the project and user services when it is constructed. It then shows
 * or collapses two group boxes depending on whether physics is enabled for the user. The
 * visibility is decided once, in the constructor, and nothing here re-evaluates it later.
 */
using Hi.Common;
using Hi.RalroTraKits;
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Mission
{
    /// <summary>
    /// PostExecutionCommandPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class PostExecutionCommandPanel : UserControl
    {
        #region プロパティ
        public LocalProjectService MachiningProjectService { get; }
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;
        public UserService AppService { get; }

        /// <summary>
        /// プロジェクトのベースディレクトリを取得します。
        /// </summary>
        public string? BaseDirectory => MachiningProject?.BaseDirectory;
        #endregion

        #region コンストラクタ
        public PostExecutionCommandPanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();
            AppService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();

            // Must run after InitializeComponent, because the group boxes it changes are created
            // there.
            UpdateVisibility();
        }
        #endregion

        #region UI更新メソッド
        /// <summary>
        /// 物理演算機能の有効/無効に応じて、関連するUI要素の表示/非表示を更新します。
        /// </summary>
        private void UpdateVisibility()
        {
            // A null result counts as disabled, so both boxes collapse.
            var isPhysicsEnabled = AppService?.EnablePhysics ?? false;

            // 物理演算関連の要素は、物理演算機能が無効な場合は非表示にします。
            ShotFilesGroupBox.Visibility = isPhysicsEnabled ? Visibility.Visible : Visibility.Collapsed;
            OptimizationGroupBox.Visibility = isPhysicsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
