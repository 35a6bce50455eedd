/*
 * Shows the session messages of the current project's SessionMessageHost, filtered by three
 * category check boxes and a text filter, and exports them to a file. A project switch moves the
 * subscription to the new project's host. Host changes and filter edits both request a redraw
 * through a LooseRunner, and each run pads itself to about 200 ms. A redraw reads the filters on
 * the UI thread and takes the last 20 filtered messages. It rebuilds a FlowDocument table with the
 * newest entry at the top. Export writes the whole filtered list, not only those 20. Unloading
 * unsubscribes from the service, from the host and disposes the runner.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Hi.Common;
using Hi.MachiningProcs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace RalroTra_2025_win_desktop.Play
{
    /// <summary>
    /// SessionMessagePanel.xaml 的交互逻辑
    /// </summary>
    public partial class SessionMessagePanel : UserControl, IDisposable
    {
        LocalProjectService MachiningProjectService { get; }
        public MachiningProject? MachiningProject => MachiningProjectService?.MachiningProject;

        /// <summary>
        /// Tracked so its CollectionItemChanged subscription can be removed when the project
        /// changes or the panel is disposed.
        /// </summary>
        SessionMessageHost? _messageHost;
        readonly LooseRunner _looseRunner;

        public SessionMessagePanel()
        {
            InitializeComponent();
            // Created before the filter boxes are checked, because checking them raises
            // Filter_Changed, which already uses the runner.
            _looseRunner = new();

            MachiningProjectService = App.ServiceProvider.GetRequiredService<LocalProjectService>();

            // 初始化过滤器状态
            NcFilterCheckBox.IsChecked = true;
            ProgressFilterCheckBox.IsChecked = true;
            ErrorFilterCheckBox.IsChecked = true;

            this.Loaded += SessionMessagePanel_Loaded;
            this.Unloaded += SessionMessagePanel_Unloaded;

            // All filter inputs share one handler, since any change needs the same redraw.
            this.MessageFilterTextBox.TextChanged += Filter_Changed;
            this.NcFilterCheckBox.Checked += Filter_Changed;
            this.NcFilterCheckBox.Unchecked += Filter_Changed;
            this.ProgressFilterCheckBox.Checked += Filter_Changed;
            this.ProgressFilterCheckBox.Unchecked += Filter_Changed;
            this.ErrorFilterCheckBox.Checked += Filter_Changed;
            this.ErrorFilterCheckBox.Unchecked += Filter_Changed;
            this.ResetFilterButton.Click += ResetFilterButton_Click;
            this.ExportButton.Click += ExportButton_Click;

            // These second Loaded/Unloaded handlers run after the ones added above, in
            // subscription order.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // In the designer there is no running application, so service access is skipped.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
            MachiningProjectService.MachiningProjectChanged += OnServiceProjectChanged;
            OnServiceProjectChanged(MachiningProject, MachiningProjectService?.MachiningProjectPath);
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            MachiningProjectService.MachiningProjectChanged -= OnServiceProjectChanged;
        }

        void OnServiceProjectChanged(MachiningProject? project, string? path)
        {
            // 取消旧 host 订阅
            if (_messageHost is not null)
            {
                // Unsubscribing the old host first stops a previous project from triggering
                // redraws of the new one.
                _messageHost.CollectionItemChanged -= OnCollectionItemChanged;
            }

            // A null project leaves _messageHost null, and UpdateMessageList then returns without
            // changing the shown text.
            _messageHost = project?.SessionMessageHost;

            // 订阅新 host
            if (_messageHost is not null)
            {
                _messageHost.CollectionItemChanged += OnCollectionItemChanged;
            }

            // 初始化显示
            LooseUpdateMessageList();
        }

        private void SessionMessagePanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            if (_messageHost is not null)
            {
                LooseUpdateMessageList();
            }
        }

        private void SessionMessagePanel_Unloaded(object sender, RoutedEventArgs e)
        {
            Dispose();
        }

        void OnCollectionItemChanged()
        {
            LooseUpdateMessageList();
        }

        /// <summary>
        /// 获取当前过滤器设置
        /// </summary>
        (SessionMessageHost.FilterFlag filterFlag, string filterText) GetCurrentFilterSettings()
        {
            // Starts with all three categories and clears each whose box is not explicitly
            // checked. For example, only the error box unchecked leaves ShowNc | ShowInfo.
            var filterFlag = SessionMessageHost.FilterFlag.ShowNc
                | SessionMessageHost.FilterFlag.ShowInfo
                | SessionMessageHost.FilterFlag.ShowError;
            string filterText = "";

            // Dispatcher.Invoke lets this run from a non-UI thread such as the runner's delegate;
            // on the UI thread it runs directly.
            Dispatcher.Invoke(() =>
            {
                if (NcFilterCheckBox.IsChecked != true)
                    filterFlag &= ~SessionMessageHost.FilterFlag.ShowNc;

                if (ProgressFilterCheckBox.IsChecked != true)
                    filterFlag &= ~SessionMessageHost.FilterFlag.ShowInfo;

                if (ErrorFilterCheckBox.IsChecked != true)
                    filterFlag &= ~SessionMessageHost.FilterFlag.ShowError;

                filterText = MessageFilterTextBox.Text;
            });
            return (filterFlag, filterText);
        }

        void LooseUpdateMessageList()
        {
            // The delegate receives a cancellation token and stops early once cancellation is
            // requested.
            _looseRunner.TryRun(token =>
            {
                if (!token.IsCancellationRequested)
                {
                    var start = DateTime.Now;

                    UpdateMessageList();

                    // 间隔一段时间，避免过于频繁的更新
                    try
                    {
                        // A cancelled wait throws, and the exception is swallowed so the run ends
                        // quietly.
                        Task.Delay(TimeSpan.FromMilliseconds(20), token).Wait(token);
                    }
                    catch
                    {
                        // ignored
                    }

                    var spend = DateTime.Now - start;
                    // Pads each run to about 200 ms. If the update plus the 20 ms pause takes 70
                    // ms, it sleeps 130 ms more. Past 200 ms it does not sleep.
                    var sleep = TimeSpan.FromMilliseconds(200) - spend;
                    if (sleep > TimeSpan.Zero)
                    {
                        try
                        {
                            Task.Delay(sleep, token).Wait(token);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            });
        }

        void UpdateMessageList()
        {
            if (_messageHost is null)
                return;

            // 获取过滤器设置
            var (filterFlag, filterText) = GetCurrentFilterSettings();

            // 获取所有消息并过滤
            var messages = _messageHost.GetFliteredList(filterFlag, filterText);
            // Keeps the last 20 entries in list order and reverses them, so with 50 messages it
            // shows indexes 49 down to 30.
            messages = messages.TakeLast(20).Reverse().ToList();

            // 更新UI
            Dispatcher.Invoke(() =>
            {
                // Errors while building the document are swallowed, leaving the previous document
                // on screen.
                try
                {
                    // 创建FlowDocument用于分隔线显示
                    var documentSimple = new FlowDocument
                    {
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 14,
                        Foreground = Brushes.White,
                        PagePadding = new Thickness(10),
                        PageWidth = 10000
                    };


                    // 添加顶部分隔线
                    var topBorderLine = new Paragraph { Margin = new Thickness(0) };
                    topBorderLine.Inlines.Add(new Run("────────────────") { Foreground = Brushes.Gray });
                    documentSimple.Blocks.Add(topBorderLine);

                    // 添加标题行
                    var headerText_Type = (string)FindResource("Player_Grid_Column_Role");
                    var headerText_NC = (string)FindResource("Player_Grid_Column_NCMessage");
                    var headerParagraph = new Paragraph { Margin = new Thickness(0) };
                    // The header label pads to 12 characters like the rows, but it is not
                    // truncated, so a longer label shifts its separator.
                    headerParagraph.Inlines.Add(new Run($"{headerText_Type,-12} │ {headerText_NC}") { Foreground = Brushes.LightGray });
                    documentSimple.Blocks.Add(headerParagraph);

                    // 添加标题分隔线
                    var headerBorderLine = new Paragraph { Margin = new Thickness(0) };
                    headerBorderLine.Inlines.Add(new Run("────────────────") { Foreground = Brushes.Gray });
                    documentSimple.Blocks.Add(headerBorderLine);


                    foreach (var message in messages)
                    {
                        // 添加消息行 [类型]后使用"│"分隔符
                        var messageParagraph = new Paragraph { Margin = new Thickness(0) };

                        // 格式化类型字段，使用更小的对齐
                        var typeText = message.MessageRoleText ?? string.Empty;
                        // Fixes the role column at exactly 10 characters. "Error" becomes "Error"
                        // plus five spaces, and a longer role is cut. The -12 format then adds two
                        // spaces, so every separator lines up.
                        if (typeText.Length > 10)
                        {
                            typeText = typeText[..10];
                        }
                        else
                        {
                            typeText = typeText.PadRight(10);
                        }

                        messageParagraph.Inlines.Add(new Run($"{typeText,-12} │ ") { Foreground = Brushes.LightBlue }); // Blue for type text
                        messageParagraph.Inlines.Add(new Run(message.MessageOrNcText ?? string.Empty) { Foreground = Brushes.White }); // White for message text
                        documentSimple.Blocks.Add(messageParagraph);
                    }

                    // Replaces the whole document on each redraw rather than appending to it.
                    MessageRichTextBox.Document = documentSimple;
                }
                catch (Exception)
                {
                    // ignored
                }
            });
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            LooseUpdateMessageList();
        }

        private void ResetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Each of these assignments raises its change event only if the value actually
            // changes, and that event drives the redraw.
            MessageFilterTextBox.Clear();
            NcFilterCheckBox.IsChecked = true;
            ProgressFilterCheckBox.IsChecked = true;
            ErrorFilterCheckBox.IsChecked = true;
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (_messageHost is null)
                return;

            var saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".csv",
                Filter = (string)FindResource("SessionMessage_Export_FileType")
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Disabled while writing so a second export cannot start before this one ends;
                    // the finally block re-enables it even after a failure.
                    ExportButton.IsEnabled = false;

                    var (filterFlag, filterText) = GetCurrentFilterSettings();
                    // Uses the same filter as the display but the full list, in host order and not
                    // reversed.
                    var messages = _messageHost.GetFliteredList(filterFlag, filterText);

                    // Each line holds the index, role and text joined by commas.
                    await File.WriteAllLinesAsync(
                        saveFileDialog.FileName,
                        messages.Select(m => $"{m.Index},{m.MessageRoleText},{m.MessageOrNcText}"));

                    MessageBox.Show(
                        (string)FindResource("SessionMessage_Export_Success_Message"),
                        (string)FindResource("SessionMessage_Export_Success_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        string.Format((string)FindResource("SessionMessage_Export_Error_Message"), ex.Message),
                        (string)FindResource("SessionMessage_Export_Error_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    ExportButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Called from Unloaded. The service subscription itself is removed separately in
        /// OnUnloaded.
        /// </summary>
        public void Dispose()
        {
            if (_messageHost is not null)
            {
                _messageHost.CollectionItemChanged -= OnCollectionItemChanged;
            }

            _looseRunner.Dispose();
        }
    }
}
