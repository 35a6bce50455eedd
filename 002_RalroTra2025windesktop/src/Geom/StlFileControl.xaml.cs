/*
 * Shows an STL file's path, load status, triangle count and bounding box, and lets the user browse
 * for the file or reload it. The StlFile object comes from GetterFunc on each access, so the owner
 * holds it; after a load, the owner's UpdateByContentFunc is awaited and then the display is
 * refreshed. Refreshes go through TriggerLooseUpdate, which reads the mesh and computes its box
 * inside a LooseRunner task and then applies the results on the UI thread in UpdateUICore. The
 * bounding box lives in a field that the child BoundingBoxControl reads through its getter.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.Common.PathUtils;
using Hi.Geom;
using Microsoft.Win32;
using Hi.Common.Messages;

namespace RalroTra_2025_win_desktop.Geom
{
    public partial class StlFileControl : UserControl, IDisposable
    {
        public string? BaseDirectory { get; set; }

        /// <summary>
        /// Guards UpdateUICore against re-entry while it writes to the controls.
        /// </summary>
        private bool _isUpdating;
        private Func<StlFile>? _getterFunc;
        private Func<Task>? _updateByContentFunc;
        /// <summary>
        /// Shared with BoundingBoxControl through the getter set in ConfigureControls; UpdateUICore
        /// replaces it and then calls that control's UpdateUI so that the new box is read.
        /// </summary>
        private Box3d _boundingBox;
        private readonly LooseRunner _uiUpdateRunner;

        public Func<StlFile>? GetterFunc
        {
            get => _getterFunc;
            set
            {
                // A new getter schedules a refresh right away, so the control shows the new file
                // without an explicit UpdateUI call.
                _getterFunc = value;
                TriggerLooseUpdate();
            }
        }

        public Func<Task>? UpdateByContentFunc
        {
            get => _updateByContentFunc;
            set => _updateByContentFunc = value;
        }

        private StlFile? StlFile => _getterFunc?.Invoke();

        /// <summary>
        /// Each instance gets its own random GUID string unless the owner assigns one.
        /// </summary>
        public string ControlId { get; set; } = Guid.NewGuid().ToString();

        public StlFileControl()
        {
            InitializeComponent();
            _boundingBox = new Box3d();
            _uiUpdateRunner = new LooseRunner();

            ConfigureControls();
        }

        private void ConfigureControls()
        {
            BoundingBoxControl.GetterFunc = () => _boundingBox;
        }

        public void UpdateUI()
        {
            TriggerLooseUpdate();
        }

        private void TriggerLooseUpdate()
        {
            _uiUpdateRunner.TryRun(async token =>
            {
                // Perform potentially expensive calculations off the UI thread.
                var stl = StlFile?.GetStl();
                Box3d? newBoundingBox = null;
                if (stl != null)
                {
                    newBoundingBox = GeomUtil.GetBox3d(stl);
                }

                // Switch to the UI thread to update the controls.
                await Dispatcher.InvokeAsync(() =>
                {
                    // If another update was queued, don't apply this one.
                    if (token.IsCancellationRequested) return;

                    UpdateUICore(stl, newBoundingBox);
                });
            });
        }

        private void UpdateUICore(Stl? stl, Box3d? newBoundingBox)
        {
            // With no StlFile, the controls keep whatever they showed before.
            if (_isUpdating || StlFile == null) return;

            try
            {
                _isUpdating = true;

                // A missing source path shows the StlFile_Status_NoFile text; the loaded status
                // inserts the file name into the StlFile_Status_Loaded format string.
                FilePathTextBox.Text = StlFile.SourceFile ?? Application.Current.FindResource("StlFile_Status_NoFile") as string;

                if (stl != null)
                {
                    StatusTextBlock.Text = string.Format(Application.Current.FindResource("StlFile_Status_Loaded") as string, Path.GetFileName(StlFile.SourceFile));
                    TriangleCountTextBlock.Text = stl.Tris?.Count.ToString() ?? "0";

                    // The box computed on the runner is used when present and is otherwise
                    // recomputed here from the mesh; a null mesh resets it to a default Box3d and
                    // the count to 0.
                    _boundingBox = newBoundingBox ?? GeomUtil.GetBox3d(stl);
                }
                else
                {
                    StatusTextBlock.Text = Application.Current.FindResource("StlFile_Status_NoFile") as string;
                    TriangleCountTextBlock.Text = "0";
                    _boundingBox = new Box3d();
                }
                BoundingBoxControl.UpdateUI();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the file object and the owner's refresh callback are required; if either is
            // missing, the button does nothing.
            if (StlFile == null || _updateByContentFunc == null) return;

            var dialog = new OpenFileDialog
            {
                Filter = Application.Current.FindResource("StlFile_Filter") as string,
                Title = Application.Current.FindResource("StlFile_Dialog_Title") as string
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var filePath = dialog.FileName;

                    // 确定是否需要使用相对路径
                    string? effectiveBaseDirectory = BaseDirectory;
                    // Files under BaseDirectory are stored relative to it, so D:\Work with
                    // D:\Work\parts\a.stl gives parts\a.stl. Otherwise the full path is stored and
                    // effectiveBaseDirectory is cleared, so that LoadStlByFile gets no base for an
                    // absolute path.
                    if (effectiveBaseDirectory is not null && PathUtil.IsDescendant(filePath, effectiveBaseDirectory))
                    {
                        StlFile.SourceFile = PathUtil.GetRelativePath(effectiveBaseDirectory, filePath);
                    }
                    else
                    {
                        // 不在BaseDirectory内或没有BaseDirectory，使用绝对路径
                        StlFile.SourceFile = filePath;
                        effectiveBaseDirectory = null;
                    }

                    // The existence check uses the absolute path from the dialog, not the stored
                    // one; a missing file only adds a warning and leaves the newly set SourceFile
                    // in place.
                    if (File.Exists(filePath))
                    {
                        StlFile.LoadStlByFile(effectiveBaseDirectory);
                        MessageKit.AddMessage(string.Format(Application.Current.FindResource("StlFile_Status_Loaded") as string, Path.GetFileName(filePath)));
                        // The owner's refresh is awaited before this control recomputes its own
                        // display.
                        await _updateByContentFunc();
                        TriggerLooseUpdate();
                    }
                    else
                    {
                        MessageKit.AddWarning(string.Format(Application.Current.FindResource("StlFile_Status_Error") as string, Path.GetFileName(filePath)));
                    }
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            }
        }

        private async void ReloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (StlFile == null || _updateByContentFunc == null) return;

            try
            {
                // A relative SourceFile is resolved against BaseDirectory, or against the working
                // directory when BaseDirectory is null; for example, parts\a.stl with D:\Work
                // becomes D:\Work\parts\a.stl.
                var fullPath = Path.IsPathRooted(StlFile.SourceFile) ? StlFile.SourceFile : Path.Combine(BaseDirectory ?? "", StlFile.SourceFile);

                if (!string.IsNullOrEmpty(StlFile.SourceFile) && File.Exists(fullPath))
                {
                    StlFile.LoadStlByFile(BaseDirectory);
                    MessageKit.AddMessage(string.Format(Application.Current.FindResource("StlFile_Status_Loaded") as string, Path.GetFileName(fullPath)));
                    await _updateByContentFunc();
                    TriggerLooseUpdate();
                }
                else
                {
                    MessageKit.AddWarning(string.Format(Application.Current.FindResource("StlFile_Status_Error") as string, Path.GetFileName(StlFile.SourceFile)));
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Releases the runner behind TriggerLooseUpdate.
        /// </summary>
        public void Dispose()
        {
            _uiUpdateRunner?.Dispose();
        }
    }
}
