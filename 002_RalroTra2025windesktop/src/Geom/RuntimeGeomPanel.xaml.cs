/*
 * Shows which runtime geometry file a CubeTreeFile comes from and lets the user pick or reload it.
 * The object is fetched through GetterFunc on each use and loaded in place, and then the owner is
 * told to refresh through UpdateByContentFunc. Paths inside BaseDirectory are stored relative to
 * it, and other paths are stored in full. Display refreshes run through a LooseRunner and are
 * posted back to the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hi.Cbtr;
using Hi.Common;
using Hi.Common.Messages;
using Microsoft.Win32;

namespace RalroTra_2025_win_desktop.Geom
{
    public partial class RuntimeGeomPanel : UserControl
    {
        private readonly LooseRunner _looseRunner;

        public string? BaseDirectory { get; set; }
        /// <summary>
        /// Setting GetterFunc does not refresh the display, so UpdateUI must be called afterwards
        /// to show the new source path.
        /// </summary>
        public Func<CubeTreeFile?>? GetterFunc { get; set; }
        public Func<Task>? UpdateByContentFunc { get; set; }

        public RuntimeGeomPanel()
        {
            InitializeComponent();
            _looseRunner = new LooseRunner();
            UpdateUI();
        }

        public void UpdateUI()
        {
            // The getter is read inside the runner, and the text box and button are then updated
            // through Dispatcher.BeginInvoke so that the control writes happen on the UI thread; a
            // cancelled token skips both steps.
            _looseRunner.TryRun(token =>
            {
                if (!token.IsCancellationRequested)
                {
                    var cubeTreeFile = GetterFunc?.Invoke();

                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        FilePathTextBox.Text = cubeTreeFile?.SourceFile ?? string.Empty;
                        ReloadButton.IsEnabled = !string.IsNullOrEmpty(cubeTreeFile?.SourceFile);
                    }));
                }
            });
        }

        private async void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Runtime Geometry Files (*.wct)|*.wct|All Files (*.*)|*.*",
                    Title = "Select Runtime Geometry File"
                };

                if (dialog.ShowDialog() == true)
                {
                    var filePath = dialog.FileName;

                    // 使用GetterFunc获取CubeTreeFile对象
                    var cubeTreeFile = GetterFunc?.Invoke();

                    // If the getter yields no object, the chosen file is dropped without a
                    // message. LoadByFile takes no path argument, so the path fields below are
                    // filled before it is called.
                    if (cubeTreeFile != null)
                    {
                        // 设置BaseDirectory和SourceFile
                        if (!string.IsNullOrEmpty(BaseDirectory) && filePath.StartsWith(BaseDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            // The prefix test ignores case. For example, BaseDirectory C:\Proj
                            // with file C:\Proj\geo\a.wct gives SourceFile geo\a.wct and keeps
                            // BaseDirectory, while a file elsewhere is stored in full and
                            // BaseDirectory is cleared.
                            cubeTreeFile.BaseDirectory = BaseDirectory;
                            cubeTreeFile.SourceFile = Path.GetRelativePath(BaseDirectory, filePath);
                        }
                        else
                        {
                            cubeTreeFile.BaseDirectory = null;
                            cubeTreeFile.SourceFile = filePath;
                        }

                        // 加载所选文件
                        cubeTreeFile.LoadByFile();

                        // 触发统一的数据集刷新
                        if (UpdateByContentFunc != null)
                        {
                            // The owner's refresh is awaited before the success message and
                            // UpdateUI, so the shown path changes only after the new content has
                            // been taken in.
                            await UpdateByContentFunc.Invoke();
                        }

                        MessageKit.AddMessage($"Successfully loaded file: {dialog.FileName}");
                        UpdateUI();
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        private async void OnReloadClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var cubeTreeFile = GetterFunc?.Invoke();

                // Reload reuses the stored BaseDirectory and SourceFile unchanged, and it does
                // nothing when no path has been stored.
                if (cubeTreeFile != null && !string.IsNullOrEmpty(cubeTreeFile.SourceFile))
                {
                    // 重新加载文件
                    cubeTreeFile.LoadByFile();

                    // 触发统一的数据集刷新
                    if (UpdateByContentFunc != null)
                    {
                        await UpdateByContentFunc.Invoke();
                    }

                    MessageKit.AddMessage($"Successfully reloaded file: {cubeTreeFile.SourceFile}");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Releases the runner used by UpdateUI; the class does not implement IDisposable, so the
        /// owner must call this itself.
        /// </summary>
        public void Dispose()
        {
            _looseRunner?.Dispose();
        }
    }
}
