/*
 * Edits a FreeformRemover through a WPF panel. Assigning the FreeformRemover property fills the
 * check boxes and text boxes, refreshes the two geometry controls and the transformer select
 * panel, and shows or hides the transformer border. User edits in those controls are written back
 * into the remover, and each write raises OnRemoverChanged. The geometry and transformer controls
 * get delegates once, at construction, and those delegates read whichever remover is current when
 * they run, so replacing the remover needs no rewiring. The shared _isUpdating flag is set while
 * UpdateUI fills the controls, and every write-back path checks it, so filling the panel never
 * writes values back into the remover or raises change events.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using Hi.Geom;
using Hi.Mech.Topo;
using RalroTra_2025_win_desktop.Common;
using Hi.Mech;
using RalroTra_2025_win_desktop.Geom;
using Hi.Common;
using Hi.NcMech.Holders;
using Hi.RalroTraKits;
using RalroTra_2025_win_desktop.Mech.Topo;
using Hi.Machining;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse
{
    /// <summary>
    /// FreeformRemoverPanel.xaml 的交互逻辑
    /// </summary>
    public partial class FreeformRemoverPanel : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised after an edit made in this panel has been written into the remover; replacing the
        /// remover through the FreeformRemover property does not raise it.
        /// </summary>
        public event Action? OnRemoverChanged;

        private FreeformRemover? _freeformRemover;
        /// <summary>
        /// True only while UpdateUI runs; every handler and write-back delegate returns early when
        /// it is set, so change events caused by filling controls from code are ignored.
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// 基础目录
        /// </summary>
        public string BaseDirectory
        {
            get { return _baseDirectory; }
            set
            {
                _baseDirectory = value;
                // Forwarded to both geometry controls, so they share whatever directory is set on
                // this panel.
                StrutGeomControl.BaseDirectory = value;
                ShaperGeomControl.BaseDirectory = value;
            }
        }
        private string _baseDirectory = null!;

        /// <summary>
        /// AppService服务
        /// </summary>
        private UserService AppService { get; set; } = null!;

        /// <summary>
        /// 当前FreeformRemover对象，支持数据绑定
        /// </summary>
        public FreeformRemover? FreeformRemover
        {
            get { return _freeformRemover; }
            set
            {
                // No equality check: assigning the same instance still raises PropertyChanged and
                // refreshes every control, so a caller can re-sync the panel after changing the
                // remover elsewhere.
                _freeformRemover = value;
                OnPropertyChanged(nameof(FreeformRemover));
                UpdateUI();
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public FreeformRemoverPanel()
        {
            // Resolved before InitializeComponent; GetRequiredService throws if UserService is not
            // registered, so the panel cannot be constructed without it.
            AppService = App.ServiceProvider.GetRequiredService<UserService>();
            InitializeComponent();
            // Must follow InitializeComponent, because it assigns delegates onto named controls
            // that the XAML load creates.
            InitializeComponents();
        }

        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponents()
        {
            // 初始化几何体管理控件
            StrutGeomControl.BaseDirectory = BaseDirectory;
            // Reads FreeformRemover on every call, so it returns null when no remover is set or
            // when StrutGeom is not an IStlSource.
            StrutGeomControl.GetterFunc = () => (FreeformRemover?.StrutGeom as IStlSource);
            StrutGeomControl.SetterFunc = async (geom) =>
            {
                if (!_isUpdating && FreeformRemover != null)
                {
                    // The explicit cast throws if geom does not implement IGetStl; the exception
                    // reaches whatever awaits this delegate.
                    FreeformRemover.StrutGeom = (IGetStl)geom;
                    // ClearCache runs before OnRemoverChanged, so listeners see the remover with
                    // its cache already cleared.
                    FreeformRemover.ClearCache();
                    OnRemoverChanged?.Invoke();
                }
                // The work is synchronous; awaiting a completed task only satisfies the async
                // delegate type the control expects.
                await Task.CompletedTask;
            };
            // Unlike the setter, this leaves StrutGeom in place and only clears the cache and
            // notifies listeners.
            StrutGeomControl.UpdateByContentFunc = async () =>
            {
                if (!_isUpdating && FreeformRemover != null)
                {
                    FreeformRemover.ClearCache();
                    OnRemoverChanged?.Invoke();
                }
                await Task.CompletedTask;
            };

            ShaperGeomControl.BaseDirectory = BaseDirectory;
            // Same wiring as the strut control, applied to ShaperGeom.
            ShaperGeomControl.GetterFunc = () => (FreeformRemover?.ShaperGeom as IStlSource);
            ShaperGeomControl.SetterFunc = async (geom) =>
            {
                if (!_isUpdating && FreeformRemover != null)
                {
                    FreeformRemover.ShaperGeom = (IGetStl)geom;
                    FreeformRemover.ClearCache();
                    OnRemoverChanged?.Invoke();
                }
                await Task.CompletedTask;
            };
            ShaperGeomControl.UpdateByContentFunc = async () =>
            {
                if (!_isUpdating && FreeformRemover != null)
                {
                    FreeformRemover.ClearCache();
                    OnRemoverChanged?.Invoke();
                }
                await Task.CompletedTask;
            };

            // 初始化变换器选择面板
            TransformerSelectPanel.GetTransformerFunc = () => FreeformRemover?.GeomToHolderTransformer;
            TransformerSelectPanel.SetTransformerFunc = async (transformer) =>
            {
                if (!_isUpdating && FreeformRemover != null)
                {
                    // Unlike the geometry setters, changing the transformer does not call
                    // ClearCache.
                    FreeformRemover.GeomToHolderTransformer = transformer;
                    OnRemoverChanged?.Invoke();
                }
                await Task.CompletedTask;
            };
            TransformerSelectPanel.UpdateByTransformerFunc = async () =>
            {
                if (!_isUpdating && FreeformRemover != null)
                {
                    OnRemoverChanged?.Invoke();
                }
                await Task.CompletedTask;
            };
        }

        /// <summary>
        /// 更新UI界面
        /// </summary>
        private void UpdateUI()
        {
            // Guards against reentry: a nested call made while the controls are being filled
            // returns at once.
            if (_isUpdating)
                return;

            try
            {
                // Set before any control is touched, so the Checked, TextChanged and delegate
                // callbacks triggered by the assignments below see it and skip writing back.
                _isUpdating = true;

                if (FreeformRemover != null)
                {
                    // 更新复选框
                    IsSpinningCutterCheckBox.IsChecked = FreeformRemover.IsSpinningCutter;
                    // Example: a remover with KeepHolderBuckleOnTop true ticks this box, and the
                    // border below becomes visible; false collapses the border.
                    KeepHolderBuckleOnTopCheckBox.IsChecked = FreeformRemover.KeepHolderBuckleOnTop;

                    // 更新几何体管理控件
                    StrutGeomControl.UpdateUI();
                    // The sub-controls refresh while _isUpdating is still true, so any setter or
                    // update delegate they trigger returns without changing the remover.
                    ShaperGeomControl.UpdateUI();

                    // 更新变换器面板可见性
                    TransformerPanelBorder.Visibility = FreeformRemover.KeepHolderBuckleOnTop ? Visibility.Visible : Visibility.Collapsed;

                    // 更新变换器选择面板
                    TransformerSelectPanel.UpdateUI();

                    // 更新文本框
                    NameTextBox.Text = FreeformRemover.Name ?? string.Empty;
                    // Null strings are shown as empty text, so a remover without notes clears the
                    // boxes instead of keeping the previous remover's text.
                    AbstractNoteTextBox.Text = FreeformRemover.AbstractNote ?? string.Empty;
                    NoteTextBox.Text = FreeformRemover.Note ?? string.Empty;
                }
                else
                {
                    // 清空UI
                    IsSpinningCutterCheckBox.IsChecked = false;
                    // With no remover, every check box and text box is reset, and the sub-controls
                    // are still refreshed.
                    KeepHolderBuckleOnTopCheckBox.IsChecked = false;

                    // 清空几何体管理控件
                    StrutGeomControl.UpdateUI();
                    ShaperGeomControl.UpdateUI();

                    // 隐藏变换器面板
                    TransformerPanelBorder.Visibility = Visibility.Collapsed;

                    // 清空变换器选择面板
                    TransformerSelectPanel.UpdateUI();

                    // 清空文本框
                    NameTextBox.Text = string.Empty;
                    AbstractNoteTextBox.Text = string.Empty;
                    NoteTextBox.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Errors while filling are shown to the user and do not propagate to the caller of
                // the property setter.
                ExceptionUtil.ShowException(ex, this);
            }
            finally
            {
                // Cleared in finally, so a failure partway through does not leave the panel
                // ignoring all later edits.
                _isUpdating = false;
            }
        }

        /// <summary>
        /// 转动刀选项改变事件
        /// </summary>
        private void IsSpinningCutterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Skips events raised while UpdateUI fills the box, and edits made while no remover is
            // loaded.
            if (_isUpdating || FreeformRemover == null)
                return;

            try
            {
                // An indeterminate (null) IsChecked is stored as false.
                FreeformRemover.IsSpinningCutter = IsSpinningCutterCheckBox.IsChecked ?? false;
                OnRemoverChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// 保持刀柄卡扣向上选项改变事件
        /// </summary>
        private void KeepHolderBuckleOnTopCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdating || FreeformRemover == null)
                return;

            try
            {
                // Visibility is set here directly because UpdateUI does not run after a user edit.
                FreeformRemover.KeepHolderBuckleOnTop = KeepHolderBuckleOnTopCheckBox.IsChecked ?? false;

                // 当KeepHolderBuckleOnTop为True时显示变换器面板
                TransformerPanelBorder.Visibility = FreeformRemover.KeepHolderBuckleOnTop ? Visibility.Visible : Visibility.Collapsed;

                OnRemoverChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// 名称文本框改变事件
        /// </summary>
        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || FreeformRemover == null)
                return;

            try
            {
                // Written on each text change, so OnRemoverChanged fires once per keystroke.
                FreeformRemover.Name = NameTextBox.Text;
                OnRemoverChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// 备注文本框改变事件
        /// </summary>
        private void NoteTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating || FreeformRemover == null)
                return;

            try
            {
                FreeformRemover.Note = NoteTextBox.Text;
                OnRemoverChanged?.Invoke();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }


        /// <summary>
        /// 属性改变通知
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
