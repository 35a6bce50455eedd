/*
 * Lets the user choose and edit the holder held in CurrentHolder, which can be none, a
 * CylindroidHolder or a FreeformHolder. The combo box picks the kind. Choosing a different kind
 * creates a fresh holder and places a matching editor panel in HolderSubManagementPanel. Assigning
 * CurrentHolder from outside, or loading or pasting through ObjectManagementButton, moves the
 * combo box and the editor to match the holder instead. Edits made inside an editor panel are
 * relayed outward through OnHolderChanged. UpdateUI and the combo handler share the _isUpdating
 * flag, so each one's changes to the other's control do not start the other path in turn.
 */
using Hi.Common;
using Hi.Geom;
using Hi.Machining;
using Hi.Mech.Topo;
using Hi.NcMech.Holders;
using RalroTra_2025_win_desktop.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse
{
    /// <summary>
    /// HolderPanel.xaml 的交互逻辑
    /// </summary>
    public partial class HolderPanel : UserControl, INotifyPropertyChanged
    {        
        private IHolder? _currentHolder;
        /// <summary>
        /// True while UpdateUI or the combo handler runs. Both return at once when it is set, so
        /// setting SelectedIndex from code creates no holder, and assigning CurrentHolder inside
        /// the handler does not rebuild the editor.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Delegates that UpdateHolderSubPanel subscribes to the editor panels it builds; kept so
        /// the same instance can be passed to -=.
        /// </summary>
        private Action? _cylindroidPanelHandler;
        private Action? _freeformPanelHandler;

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action? OnHolderChanged;

        private string _baseDirectory;

        public string BaseDirectory
        {
            get
            {
                return _baseDirectory;
            }
            set
            {
                _baseDirectory = value;
                // The null check covers a set that happens before InitializeComponent has created
                // the button.
                if (ObjectManagementButton != null)
                    ObjectManagementButton.BaseDirectory = _baseDirectory;
            }
        }

        public IHolder? CurrentHolder
        {
            get { return _currentHolder; }
            set
            {
                // Reference comparison: reassigning the same holder raises no PropertyChanged and
                // does not refresh the UI.
                if (_currentHolder != value)
                {
                    _currentHolder = value;
                    OnPropertyChanged(nameof(CurrentHolder));
                    UpdateUI();
                }
            }
        }


        /// <summary>
        /// Compared with the Tag of the selected item; starts as None, matching the default index
        /// 0.
        /// </summary>
        private string _currentHolderType="None";
        public HolderPanel()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it configures named XAML controls.
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // 设置对象获取和设置回调
            ObjectManagementButton.TargetObjectGetter = () => _currentHolder;
            ObjectManagementButton.TargetObjectSetter = value =>
            {
                if (value is IHolder newHolder)
                {
                    CurrentHolder = newHolder;
                }
            };

            // During construction _baseDirectory is still null; the BaseDirectory setter forwards
            // any later value to the button.
            ObjectManagementButton.BaseDirectory = BaseDirectory;
            
            
            // 初始化ObjectManagementButton配置
            ObjectManagementButton.FileExtension = ".Holder";
            ObjectManagementButton.FileDescription = GetResource("Holder_FileDescription");
            ObjectManagementButton.LoadType = typeof(IHolder);
            ObjectManagementButton.LoadResources = Array.Empty<object>();
            ObjectManagementButton.SetFileDelegate = null;
            // The button is given the host that holds the type-specific editor.
            ObjectManagementButton.EditorPanel = HolderSubManagementPanel;
            
            // 设置事件处理
            ObjectManagementButton.ObjectLoaded += OnObjectLoaded;
            ObjectManagementButton.ObjectPasted += OnObjectPasted;
            
            // 初始化下拉菜单
            HolderTypeComboBox.SelectedIndex = 0; // 默认选择"None"            
        }
        /// <summary>
        /// Loaded and pasted holders are handled the same way: they replace CurrentHolder, which
        /// refreshes the combo box and the editor, and then listeners are notified.
        /// </summary>
        private void OnObjectLoaded(object? obj)
        {
            if (obj is IHolder holder)
            {
                // If the loaded object is the current instance, the setter does nothing, but
                // OnHolderChanged is still raised.
                CurrentHolder = holder;
                OnHolderChanged?.Invoke();
            }
        }

        private void OnObjectPasted(object? obj)
        {
            if (obj is IHolder holder)
            {
                CurrentHolder = holder;
                OnHolderChanged?.Invoke();
            }
        }
        private void UpdateUI()
        {
            // Returns when called from inside the combo handler, whose assignment to CurrentHolder
            // would otherwise rebuild the editor a second time.
            if (_isUpdating)
                return;
            try
            {
                _isUpdating = true;
                
                // 更新下拉菜单选择
                if (_currentHolder == null)
                {
                    // Indices 0, 1 and 2 must match the None, Cylindroid and Freeform items of the
                    // combo box. The SelectionChanged event this raises returns early because
                    // _isUpdating is set.
                    HolderTypeComboBox.SelectedIndex = 0; // "None"
                    HolderSubManagementPanel.Content = null;
                }
                else if (_currentHolder is CylindroidHolder cylindroidHolder)
                {
                    HolderTypeComboBox.SelectedIndex = 1; // "Cylindroid"
                    
                    // 更新或创建CylindroidHolderPanel
                    if (HolderSubManagementPanel.Content is CylindroidHolderPanel cylindroidPanel)
                    {
                        // An editor of the right kind is reused and only given the new holder, so
                        // its existing subscription stays in place.
                        cylindroidPanel.CylindroidHolder = cylindroidHolder;
                    }
                    else
                    {
                        var panel = new CylindroidHolderPanel();
                        panel.CylindroidHolder = cylindroidHolder;
                        // The new editor's changes are relayed outward; unlike
                        // UpdateHolderSubPanel, this path does not copy the panel's holder back
                        // into _currentHolder.
                        panel.OnHolderChanged += () => OnHolderChanged?.Invoke();
                        HolderSubManagementPanel.Content = panel;
                    }
                }
                else if (_currentHolder is FreeformHolder freeformHolder)
                {
                    HolderTypeComboBox.SelectedIndex = 2; // "Freeform"
                    
                    // 更新或创建FreeformHolderPanel
                    if (HolderSubManagementPanel.Content is FreeformHolderPanel freeformPanel)
                    {
                        freeformPanel.FreeformHolder = freeformHolder;
                    }
                    else
                    {
                        var panel = new FreeformHolderPanel();
                        panel.FreeformHolder = freeformHolder;
                        panel.OnHolderChanged += () => OnHolderChanged?.Invoke();
                        HolderSubManagementPanel.Content = panel;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user instead of propagating to whoever assigned
                // CurrentHolder.
                ExceptionUtil.ShowException(ex, this);
            }
            finally
            {
                // Cleared in finally, so a failure does not leave both paths blocked.
                _isUpdating = false;
            }
        }

        private void HolderTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating)
                return;

            try
            {
                _isUpdating = true;
                
                var selectedItem = HolderTypeComboBox.SelectedItem as ComboBoxItem;
                // An item with no Tag counts as None.
                var selectedType = selectedItem?.Tag?.ToString() ?? "None";
                
                bool holderChanged = false;

                // Each branch runs only when the kind actually changes, so reselecting the current
                // kind keeps the existing holder and its edits.
                if (selectedType == "None" && _currentHolder != null)
                {
                    CurrentHolder = null;
                    holderChanged = true;
                }
                else if (selectedType == "Cylindroid" && !(_currentHolder is CylindroidHolder))
                {
                    // A new CylindroidHolder gets a default Cylindroid built from PairZr(0,10) and
                    // PairZr(50,10); UpdateHolderSubPanel uses the same default.
                    CurrentHolder = new CylindroidHolder()
                    {
                        Cylindroid = new Cylindroid(new PairZr[]
                        {
                            new PairZr(0,10),
                            new PairZr(50,10)
                        })
                    };
                    holderChanged = true;
                }
                else if (selectedType == "Freeform" && !(_currentHolder is FreeformHolder))
                {
                    CurrentHolder = new FreeformHolder();
                    holderChanged = true;
                }

                // OnHolderChanged fires only when a different holder object was assigned. A
                // matching selection just records the type name. The CurrentHolder setter's
                // UpdateUI returns at once while _isUpdating is set, so the sub panel for the new
                // holder is built here.
                if (holderChanged)
                {
                    _currentHolderType = selectedType;
                    UpdateHolderSubPanel(selectedType);
                    OnHolderChanged?.Invoke();
                }                
                else if (_currentHolderType != selectedType)
                {
                    // Reselecting the kind already held changes no holder and raises no event.
                    _currentHolderType = selectedType;
                }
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

        private void UpdateHolderSubPanel(string holderType)
        {
            // Every call clears the host; the Cylindroid and Freeform cases then build a new
            // editor instead of reusing one.
            HolderSubManagementPanel.Content = null;
            switch (holderType)
            {
                case "None":
                    // Writes the field directly, bypassing the CurrentHolder setter, so neither
                    // PropertyChanged nor UpdateUI runs.
                    _currentHolder = null;
                    OnHolderChanged?.Invoke();
                    break;
                case "Cylindroid":
                    var cylindroidPanel = new CylindroidHolderPanel();
                    // The current holder is kept if it is already a CylindroidHolder; from the
                    // combo handler it always is, because CurrentHolder was just set, so the
                    // default applies only on other calls.
                    var cylindroidHolder = _currentHolder as CylindroidHolder ?? new CylindroidHolder()
                    {
                        Cylindroid = new Cylindroid(new PairZr[]
                        {
                            new PairZr(0,10),
                            new PairZr(50,10)
                        })
                    };
                    cylindroidPanel.CylindroidHolder = cylindroidHolder;
                    
                    // 移除旧的事件处理器（如果存在）
                    if (_cylindroidPanelHandler != null)
                    {
                        var oldCylindroidPanel = HolderSubManagementPanel.Content as CylindroidHolderPanel;
                        if (oldCylindroidPanel != null)
                        {
                            oldCylindroidPanel.OnHolderChanged -= _cylindroidPanelHandler;
                        }
                    }
                    
                    // 创建新的事件处理器闭包，捕获当前的cylindroidPanel引用
                    _cylindroidPanelHandler = () => 
                    {   
                        // 获取当前panel中的holder对象并更新_currentHolder
                        _currentHolder = cylindroidPanel.CylindroidHolder;
                        OnHolderChanged?.Invoke();
                    };
                    // Stored in the field before it is subscribed, so a later call can pass the
                    // same instance to -=. On each edit the closure copies this panel's
                    // CylindroidHolder into _currentHolder, which picks up a holder the panel
                    // replaced, then raises OnHolderChanged.
                    cylindroidPanel.OnHolderChanged += _cylindroidPanelHandler;
                    
                    HolderSubManagementPanel.Content = cylindroidPanel;
                    // Set directly rather than through CurrentHolder, so no PropertyChanged is
                    // raised here.
                    _currentHolder = cylindroidHolder;
                    break;
                    
                case "Freeform":
                    var freeformPanel = new FreeformHolderPanel();
                    // Same reuse rule as the cylindroid case: a new empty FreeformHolder is
                    // created only when the current holder is of another kind.
                    var freeformHolder = _currentHolder as FreeformHolder ?? new FreeformHolder();
                    freeformPanel.FreeformHolder = freeformHolder;
                    
                    // 移除旧的事件处理器（如果存在）
                    if (_freeformPanelHandler != null)
                    {
                        var oldFreeformPanel = HolderSubManagementPanel.Content as FreeformHolderPanel;
                        if (oldFreeformPanel != null)
                        {
                            oldFreeformPanel.OnHolderChanged -= _freeformPanelHandler;
                        }
                    }
                    
                    // 创建新的事件处理器闭包，捕获当前的freeformPanel引用
                    _freeformPanelHandler = () => 
                    {
                        // 获取当前panel中的holder对象并更新_currentHolder
                        _currentHolder = freeformPanel.FreeformHolder;
                        OnHolderChanged?.Invoke();
                    };
                    freeformPanel.OnHolderChanged += _freeformPanelHandler;
                    
                    HolderSubManagementPanel.Content = freeformPanel;
                    _currentHolder = freeformHolder;
                    break;
            }
        }




        private string GetResource(string key)
        {
            try
            {
                // FindResource throws for a missing key, and the catch returns the key. A resource
                // that is not a string also falls back to the key, so the result is never null.
                return Application.Current.FindResource(key) as string ?? key;
            }
            catch
            {
                return key;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
