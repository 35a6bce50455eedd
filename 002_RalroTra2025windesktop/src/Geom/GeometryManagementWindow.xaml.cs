/*
 * Hosts a geometry editing panel beside a 3D preview and keeps the two in step through one shared
 * geometry field. The constructor builds the rendering canvas first, so the display engine exists
 * before the panel's getter, setter and refresh callbacks are wired. Those callbacks read or
 * replace _currentGeometry and then call UpdatePreview. UpdatePreview turns the geometry into an
 * STL mesh on a worker task and hands it to the display engine, and it clears the display when
 * there is no geometry or no mesh.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Hi.Disp;
using Hi.Geom;
using Hi.Wpf.Disp;

namespace RalroTra_2025_win_desktop.Geom
{
    /// <summary>
    /// GeometryManagementWindow.xaml 的交互逻辑
    /// 几何管理窗口，包含左侧的几何管理面板和右侧的预览面板
    /// </summary>
    public partial class GeometryManagementWindow : Window
    {
        /// <summary>
        /// Taken from the canvas, so it is the same engine that draws inside PreviewContainer.
        /// </summary>
        private DispEngine? _dispEngine;
        private RenderingCanvas? _renderingCanvas;
        private IStlSource? _currentGeometry;

        public GeometryManagementWindow()
        {
            InitializeComponent();
            InitializePreviewPane();
            SetupGeometryManagementPanel();
        }

        /// <summary>
        /// 初始化预览面板
        /// </summary>
        private void InitializePreviewPane()
        {
            _renderingCanvas = new RenderingCanvas();
            _dispEngine = _renderingCanvas.DispEngine;

            // The isometric view is applied only once the canvas has been loaded into the window,
            // not at construction.
            _renderingCanvas.Loaded += (s, e) =>
            {
                _dispEngine.SetViewToIsometricView();
            };

            PreviewContainer.Content = _renderingCanvas;
        }

        /// <summary>
        /// 设置几何管理面板数据连接
        /// </summary>
        private void SetupGeometryManagementPanel()
        {
            // 创建动态几何源（默认立方体）
            _currentGeometry = new Box3d(-50, -50, -50, 50, 50, 50);

            // 设置数据连接器
            geometryManagementPanel.GetterFunc = () => _currentGeometry;
            // The new geometry is stored before rendering starts, so GetterFunc and later content
            // refreshes see it even while the preview is still being built.
            geometryManagementPanel.SetterFunc = async (geometry) =>
            {
                _currentGeometry = geometry;
                await UpdatePreview(geometry);
            };
            geometryManagementPanel.UpdateByContentFunc = async () =>
            {
                await UpdatePreview(_currentGeometry);
            };

            // 初始化面板UI
            Dispatcher.Invoke(() => geometryManagementPanel.UpdateUI());

            // 加载初始几何体
            _ = Dispatcher.Invoke(async () =>
            {
                await UpdatePreview(_currentGeometry);
            });
            _ = UpdatePreview(_currentGeometry);
        }

        /// <summary>
        /// 更新预览
        /// </summary>
        private async Task UpdatePreview(IStlSource? geometry)
        {
            // 更新显示引擎
            if (_dispEngine != null && geometry != null)
            {
                // GetStl runs inside Task.Run, which keeps mesh generation off the UI thread; a
                // null mesh clears the display rather than leaving the previous shape on screen.
                await Task.Run(() =>
                {
                    var stl = geometry.GetStl();
                    if (stl != null)
                    {
                        _dispEngine.Displayee = new NativeTopoStld(stl);
                    }
                    else
                    {
                        _dispEngine.Displayee = null;
                    }
                });
            }
            else if (_dispEngine != null)
            {
                _dispEngine.Displayee = null;
            }
        }
    }
}
