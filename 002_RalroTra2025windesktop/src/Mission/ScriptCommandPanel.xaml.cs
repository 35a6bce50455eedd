/*
 * Raises TitleChanged when typing changes the script title text box. The last seen title is kept
 * in _lastTitle. That baseline is refreshed on load and whenever the data context changes. Each
 * key release compares against it, so the event fires only when the text actually differs.
 */
using Hi.MachiningProcs;
using Hi.SessionCommands;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RalroTra_2025_win_desktop.Mission
{
    /// <summary>
    /// ScriptCommandPanel.xaml の相互作用ロジック
    /// </summary>
    public partial class ScriptCommandPanel : UserControl
    {
        public LocalProjectService MachiningProjectService { get; }
        private MachiningProject MachiningProject => MachiningProjectService.MachiningProject!;
        /// <summary>
        /// Prefers a ScriptCommand given as DataContext; otherwise it uses the project's player
        /// command when that is one, and is null when neither is.
        /// </summary>
        private ScriptCommand? ScriptCommand => (this.DataContext as ScriptCommand) ?? (MachiningProject?.PlayerCommand as ScriptCommand);

        public event EventHandler? TitleChanged;
        private string _lastTitle = string.Empty;

        public ScriptCommandPanel()
        {
            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
            this.Loaded += ScriptCommandPanel_Loaded;
        }

        private void ScriptCommandPanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (ScriptTitleTextBox != null)
            {
                ScriptTitleTextBox.KeyUp += ScriptTitleTextBox_KeyUp;
                // Takes the text shown at load as the baseline, so bound text is not reported as
                // an edit.
                _lastTitle = ScriptTitleTextBox.Text ?? string.Empty;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateUI();
            if (ScriptTitleTextBox != null)
            {
                // Takes the current text as the new baseline, so later differences are measured
                // from here.
                _lastTitle = ScriptTitleTextBox.Text ?? string.Empty;
            }
        }
        /// <summary>
        /// UIを更新
        /// </summary>
        private void UpdateUI()
        {
        }

        /// <summary>
        /// タイトルTextBox変更時イベントハンドラ
        /// </summary>
        private void ScriptTitleTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            var currentTitle = ScriptTitleTextBox.Text ?? string.Empty;
            // Keys that leave the text unchanged, such as arrows, raise nothing, and edits made
            // without a key release are only noticed on the next one.
            if (currentTitle != _lastTitle)
            {
                _lastTitle = currentTitle;
                TitleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

    }
}
