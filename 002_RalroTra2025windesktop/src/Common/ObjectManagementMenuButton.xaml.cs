/*
 * A WPF control that lets a host load, save, copy, paste, drag and drop, and hand-edit an object
 * it does not own. The host exposes that object only through getter and setter delegates. Every
 * input source ends in an object built by XFactory: a chosen file, a dropped file or text,
 * clipboard XML, or the built-in XML editor. IsOfLoadType checks that object, and
 * TargetObjectSetter stores it. Copy and paste share AppService.SelectedItem as an in-app
 * clipboard alongside the system clipboard. XML mode swaps EditorPanel's content for an AvalonEdit
 * editor and keeps the replaced content in _originalEditorContent until GUI mode puts it back.
 */
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.RalroTraKits;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

namespace RalroTra_2025_win_desktop.Common
{
    public partial class ObjectManagementMenuButton : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Only a change of the delegate itself triggers OnTargetObjectGetterChanged; a different
        /// object returned by the same delegate is noticed only through the 500 ms timer or the
        /// next explicit call.
        /// </summary>
        public static readonly DependencyProperty TargetObjectGetterProperty =
            DependencyProperty.Register("TargetObjectGetter", typeof(Func<object>), typeof(ObjectManagementMenuButton), new PropertyMetadata(null, OnTargetObjectGetterChanged));

        /// <summary>
        /// TargetObject's setter goes through this delegate, so while it is null every load, paste
        /// or XML apply that passes validation leaves the host unchanged.
        /// </summary>
        public static readonly DependencyProperty TargetObjectSetterProperty =
            DependencyProperty.Register("TargetObjectSetter", typeof(Action<object>), typeof(ObjectManagementMenuButton), new PropertyMetadata(null));

        /// <summary>
        /// Used as the starting folder of the Load and Save As dialogs, but only when the folder
        /// exists. It is also the base directory passed to MakeXmlSource and XFactory.Gen.
        /// </summary>
        public static readonly DependencyProperty BaseDirectoryProperty =
            DependencyProperty.Register(nameof(BaseDirectory), typeof(string), typeof(ObjectManagementMenuButton), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Used by GetFileFilter only when FileDescription is null, and appended to the Save As
        /// default name: a RelFile of "sub/part.cfg" with ".xml" suggests "part.xml".
        /// </summary>
        public static readonly DependencyProperty FileExtensionProperty =
            DependencyProperty.Register(nameof(FileExtension), typeof(string), typeof(ObjectManagementMenuButton), new PropertyMetadata(".xml"));

        /// <summary>
        /// Passed to the dialogs as their filter; GetFileFilter adds an all-files entry unless this
        /// string already contains "*.*".
        /// </summary>
        public static readonly DependencyProperty FileDescriptionProperty =
            DependencyProperty.Register(nameof(FileDescription), typeof(string), typeof(ObjectManagementMenuButton), new PropertyMetadata("XML Files (*.xml)|*.xml"));

        /// <summary>
        /// When null, IsOfLoadType falls back to the current target's runtime type; when both are
        /// null, any type is accepted.
        /// </summary>
        public static readonly DependencyProperty LoadTypeProperty =
            DependencyProperty.Register(nameof(LoadType), typeof(Type), typeof(ObjectManagementMenuButton), new PropertyMetadata(null));

        /// <summary>
        /// The presenter whose Content is replaced by the XML editor in XML mode;
        /// XmlModeMenuItem_Click refuses to switch while this is null.
        /// </summary>
        public static readonly DependencyProperty EditorPanelProperty =
            DependencyProperty.Register(nameof(EditorPanel), typeof(ContentPresenter), typeof(ObjectManagementMenuButton), new PropertyMetadata(null, OnEditorPanelChanged));

        /// <summary>
        /// Passed to MakeXmlSource for copy, drag, save and the editor text, and its file name
        /// without extension seeds the Save As dialog.
        /// </summary>
        public static readonly DependencyProperty RelFileProperty =
            DependencyProperty.Register(nameof(RelFile), typeof(string), typeof(ObjectManagementMenuButton), new PropertyMetadata(string.Empty));

        /// <summary>
        /// A non-empty value makes the resource-load menu item visible and becomes that dialog's
        /// starting folder if it exists.
        /// </summary>
        public static readonly DependencyProperty ResourceDirectoryProperty =
            DependencyProperty.Register(nameof(ResourceDirectory), typeof(string), typeof(ObjectManagementMenuButton), new PropertyMetadata(string.Empty, OnResourceDirectoryChanged));

        /// <summary>
        /// Extra objects forwarded to XFactory for text-based loads and resource file loads; a null
        /// value is replaced by an empty array, and plain file loads never receive it.
        /// </summary>
        public static readonly DependencyProperty LoadResourcesProperty =
            DependencyProperty.Register(nameof(LoadResources), typeof(object[]), typeof(ObjectManagementMenuButton), new PropertyMetadata(null));

        /// <summary>
        /// Forwarded to XFactory.Gen for XML text from drops, clipboard and the editor; file loads
        /// through GenByFile do not use it.
        /// </summary>
        public static readonly DependencyProperty SetFileDelegateProperty =
            DependencyProperty.Register(nameof(SetFileDelegate), typeof(SetFileDelegate), typeof(ObjectManagementMenuButton), new PropertyMetadata(null));

        public Func<object> TargetObjectGetter
        {
            get => (Func<object>)GetValue(TargetObjectGetterProperty);
            set => SetValue(TargetObjectGetterProperty, value);
        }

        public Action<object> TargetObjectSetter
        {
            get => (Action<object>)GetValue(TargetObjectSetterProperty);
            set => SetValue(TargetObjectSetterProperty, value);
        }

        /// <summary>
        /// Has no storage of its own: reading returns null without a getter, and writing does
        /// nothing without a setter.
        /// </summary>
        public object TargetObject
        {
            get => TargetObjectGetter?.Invoke();
            set => TargetObjectSetter?.Invoke(value);
        }

        public string BaseDirectory
        {
            get => (string)GetValue(BaseDirectoryProperty);
            set => SetValue(BaseDirectoryProperty, value);
        }

        public string FileExtension
        {
            get => (string)GetValue(FileExtensionProperty);
            set => SetValue(FileExtensionProperty, value);
        }

        public string FileDescription
        {
            get => (string)GetValue(FileDescriptionProperty);
            set => SetValue(FileDescriptionProperty, value);
        }

        public Type LoadType
        {
            get => (Type)GetValue(LoadTypeProperty);
            set => SetValue(LoadTypeProperty, value);
        }

        public ContentPresenter EditorPanel
        {
            get => (ContentPresenter)GetValue(EditorPanelProperty);
            set => SetValue(EditorPanelProperty, value);
        }

        public string RelFile
        {
            get => (string)GetValue(RelFileProperty);
            set => SetValue(RelFileProperty, value);
        }

        public string ResourceDirectory
        {
            get => (string)GetValue(ResourceDirectoryProperty);
            set => SetValue(ResourceDirectoryProperty, value);
        }

        public object[] LoadResources
        {
            get => (object[])GetValue(LoadResourcesProperty);
            set => SetValue(LoadResourcesProperty, value);
        }

        public SetFileDelegate SetFileDelegate
        {
            get => (SetFileDelegate)GetValue(SetFileDelegateProperty);
            set => SetValue(SetFileDelegateProperty, value);
        }

        /// <summary>
        /// Both commands are created in the constructor with CanExecute predicates and are reached
        /// from XAML through DataContext.
        /// </summary>
        public ICommand CopyCommand { get; private set; }
        public ICommand PasteCommand { get; private set; }

        private bool _isObjectSelected;
        /// <summary>
        /// True only when the current target is non-null and the same instance as
        /// AppService.SelectedItem. Every set raises PropertyChanged, even when the value is
        /// unchanged.
        /// </summary>
        public bool IsObjectSelected
        {
            get => _isObjectSelected;
            set
            {
                _isObjectSelected = value;
                OnPropertyChanged(nameof(IsObjectSelected));
            }
        }

        /// <summary>
        /// _xmlEditorContent is built once and reused for every XML-mode session.
        /// _originalEditorContent is null whenever the panel is not swapped.
        /// </summary>
        private ContentControl _xmlEditorContent;
        private TextEditor _xmlEditor;
        private bool _isXmlMode;
        /// <summary>
        /// True only while DoDragDrop blocks, so OnDragOver and OnDrop can refuse a drag that
        /// started here and is dropped back onto this control.
        /// </summary>
        private bool _isDragging;
        private object _originalEditorContent;

        /// <summary>
        /// ObjectLoaded is raised after a successful load or apply. ObjectPasted is raised after a
        /// paste passes AcceptPasted.
        /// </summary>
        public event Action<object> ObjectLoaded;
        public event Action<object> ObjectPasted;

        /// <summary>
        /// Resolved from App.ServiceProvider with GetRequiredService, which throws when UserService
        /// is not registered, so the control cannot be constructed without it.
        /// </summary>
        public UserService AppService { get; }

        public ObjectManagementMenuButton()
        {
            InitializeComponent();
            // Pointing DataContext at the control itself lets the XAML bind directly to
            // CopyCommand, PasteCommand and IsObjectSelected.
            DataContext = this;

            AppService = App.ServiceProvider.GetRequiredService<UserService>();
            CopyCommand = new RelayCommand(ExecuteCopy, CanExecuteCopy);
            PasteCommand = new RelayCommand(ExecutePaste, CanExecutePaste);
            InitializeXmlEditor();
            InitializeDragDrop();
            UpdateIsObjectSelected();

            // Computed from the value present during construction; later changes to
            // ResourceDirectory are applied by OnResourceDirectoryChanged.
            LoadResourceMenuItem.Visibility = !string.IsNullOrEmpty(ResourceDirectory)
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Polls every 500 ms so the XML menu item follows a target that changes behind an
            // unchanged getter delegate; UpdateXmlModeAvailability does nothing when the state is
            // the same.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            timer.Tick += (s, e) => UpdateXmlModeAvailability();
            timer.Start();
        }

        /// <summary>
        /// Builds the XML editing surface once: a star-sized row holds the line-numbered,
        /// XML-highlighted editor and an auto-sized row holds Cancel and Apply. The result is kept
        /// in _xmlEditorContent and shown only when XML mode places it in EditorPanel.
        /// </summary>
        private void InitializeXmlEditor()
        {
            _xmlEditor = new TextEditor
            {
                ShowLineNumbers = true,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("XML")
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _xmlEditor.Margin = new Thickness(2);
            Grid.SetRow(_xmlEditor, 0);
            mainGrid.Children.Add(_xmlEditor);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(5)
            };
            var cancelButton = new Button { Content = "Cancel", Width = 75, Margin = new Thickness(0, 0, 5, 0) };
            cancelButton.Click += CancelXmlButton_Click;
            var applyButton = new Button { Content = "Apply", Width = 75 };
            applyButton.Click += ApplyXmlButton_Click;
            buttonPanel.Children.Add(cancelButton);
            buttonPanel.Children.Add(applyButton);
            Grid.SetRow(buttonPanel, 1);
            mainGrid.Children.Add(buttonPanel);

            _xmlEditorContent = new ContentControl { Content = mainGrid };
        }

        private void InitializeDragDrop()
        {
            MouseMove += OnMouseMove;
            AllowDrop = true;
            Drop += OnDrop;
            DragOver += OnDragOver;
        }

        /// <summary>
        /// Starts a copy drag on any mouse move with the left button held and a non-null target. An
        /// IMakeXmlSource target also offers its XML as text and as a temporary file, so receivers
        /// that accept only text or only files can take it. If producing that XML throws, the drag
        /// is abandoned with a message.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && TargetObject != null)
            {
                var dataObject = new DataObject();
                if (TargetObject is IMakeXmlSource make)
                {
                    try
                    {
                        var element = make.MakeXmlSource(BaseDirectory, RelFile, false);
                        dataObject.SetData(DataFormats.Text, element.ToString());

                        // The file goes to the system temp folder with a unique name, so a target
                        // of type Foo produces Foo_<guid>.xml.
                        string tempFile = Path.Combine(Path.GetTempPath(), $"{TargetObject.GetType().Name}_{Guid.NewGuid()}.xml");
                        XmlUtil.MakeXmlSourceFile(make, tempFile, false);
                        dataObject.SetFileDropList(new StringCollection { tempFile });
                    }
                    catch (Exception ex)
                    {
                        MessageKit.AddMessage($"拖曳失敗: {ex.Message}");
                        return;
                    }
                }

                // The live object is always added under its full type name, whether or not XML
                // could be produced.
                dataObject.SetData(TargetObject.GetType().FullName, TargetObject);
                _isDragging = true;
                try
                {
                    // DoDragDrop blocks until the drop completes; the finally block clears
                    // _isDragging even if the drag throws.
                    DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Copy);
                }
                finally
                {
                    _isDragging = false;
                }
            }
        }

        /// <summary>
        /// Offers Copy for files or text from other sources and None otherwise, including this
        /// control's own drag. Marking the event handled stops the default handling from overriding
        /// the effect.
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (!_isDragging && (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text)))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// A file list wins over text, and only the first dropped file is loaded. LoadFromFile
        /// rethrows after its own message, so the catch here also shows a dialog, while
        /// LoadFromXmlText reports its errors itself.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            if (_isDragging)
                return;
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files.Length > 0)
                        LoadFromFile(files[0]);
                }
                else if (e.Data.GetDataPresent(DataFormats.Text))
                {
                    string text = (string)e.Data.GetData(DataFormats.Text);
                    LoadFromXmlText(text);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Refreshes the editor text and the selection flag, then enables the XML item only for
        /// IMakeXmlSource targets. A target that cannot produce XML while XML mode is active forces
        /// a return to GUI mode, which restores the panel's original content.
        /// </summary>
        private static void OnTargetObjectGetterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ObjectManagementMenuButton)d;
            control.UpdateXmlEditorIfNeeded();
            control.UpdateIsObjectSelected();

            var newValue = control.TargetObject;
            control.XmlModeMenuItem.IsEnabled = newValue is IMakeXmlSource;

            if (!(newValue is IMakeXmlSource) && control._isXmlMode)
            {
                control.GuiModeMenuItem_Click(null, null);
            }
        }

        private static void OnResourceDirectoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ObjectManagementMenuButton)d;
            // Uses the new value from the event args, so clearing the directory collapses the menu
            // item again.
            control.LoadResourceMenuItem.Visibility = !string.IsNullOrEmpty(e.NewValue as string)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// A new panel re-runs the availability check; it does not move an already swapped editor
        /// between panels.
        /// </summary>
        private static void OnEditorPanelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ObjectManagementMenuButton)d;
            control.UpdateXmlModeAvailability();
        }

        private void UpdateIsObjectSelected()
        {
            var target = TargetObject;
            IsObjectSelected = target != null && AppService.SelectedItem == target;
        }

        /// <summary>
        /// Acts only when the enabled state actually flips, so repeated timer ticks cost one type
        /// check. Losing XML support while in XML mode falls back to GUI mode.
        /// </summary>
        private void UpdateXmlModeAvailability()
        {
            bool newState = TargetObject is IMakeXmlSource;
            if (XmlModeMenuItem.IsEnabled != newState)
            {
                XmlModeMenuItem.IsEnabled = newState;
                if (!newState && _isXmlMode)
                {
                    GuiModeMenuItem_Click(null, null);
                }
            }
        }

        /// <summary>
        /// With the default description, the result is "XML Files (*.xml)|*.xml|All Files
        /// (*.*)|*.*". With a null description and ".cfg", it is "Files (*.cfg)|*.cfg|All Files
        /// (*.*)|*.*".
        /// </summary>
        private string GetFileFilter()
        {
            var description = FileDescription ?? "Files (*" + FileExtension + ")|*" + FileExtension;
            if (!description.Contains("*.*"))
            {
                description += "|All Files (*.*)|*.*";
            }
            return description;
        }

        /// <summary>
        /// A cancelled dialog changes nothing. Errors from LoadFromFile surface twice: once as a
        /// message from LoadFromFile and once as the dialog shown by this catch.
        /// </summary>
        private void LoadMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = GetFileFilter(),
                    DefaultExt = FileExtension,
                };

                if (!string.IsNullOrEmpty(BaseDirectory) && Directory.Exists(BaseDirectory))
                    dialog.InitialDirectory = BaseDirectory;

                if (dialog.ShowDialog() == true)
                {
                    LoadFromFile(dialog.FileName);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Same as LoadMenuItem_Click except for the starting folder and the isResource flag, which
        /// makes LoadFromFile forward LoadResources to XFactory.
        /// </summary>
        private void LoadResourceMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = GetFileFilter(),
                    DefaultExt = FileExtension,
                };

                if (!string.IsNullOrEmpty(ResourceDirectory) && Directory.Exists(ResourceDirectory))
                    dialog.InitialDirectory = ResourceDirectory;

                if (dialog.ShowDialog() == true)
                {
                    LoadFromFile(dialog.FileName, true);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Splits the path so XFactory.GenByFile reads the file by folder and name in
        /// FileNameIsResource mode. A null result or a type mismatch leaves the target untouched.
        /// Failures are reported as a message and then rethrown, so every caller must catch.
        /// </summary>
        private void LoadFromFile(string filePath, bool isResource = false)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                var file = Path.GetFileName(filePath);
                var obj = XFactory.GenByFile<object>(dir, file, GenMode.FileNameIsResource,
                    isResource ? (LoadResources ?? Array.Empty<object>()) : Array.Empty<object>());

                if (obj != null && ValidateAndSetObject(obj))
                {
                    MessageKit.AddMessage(isResource
                        ? string.Format((string)Application.Current.FindResource("ObjectManagement_LoadSuccess"), file)
                        : string.Format((string)Application.Current.FindResource("ObjectManagement_LoadSuccess"), file));
                }
            }
            catch (Exception ex)
            {
                MessageKit.AddMessage("載入檔案失敗: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Relative references in the text resolve against BaseDirectory, not the text's own
        /// origin. Unlike LoadFromFile, every failure, including a parse error, ends here with only
        /// a message.
        /// </summary>
        private void LoadFromXmlText(string xmlText)
        {
            try
            {
                XElement elem = XElement.Parse(xmlText);
                object obj = XFactory.Gen<object>(elem, BaseDirectory, SetFileDelegate,
                    GenMode.FileNameIsResource, LoadResources ?? Array.Empty<object>());

                if (obj != null && ValidateAndSetObject(obj))
                {
                    MessageKit.AddMessage("成功從 XML 文字載入物件");
                }
            }
            catch (Exception ex)
            {
                MessageKit.AddMessage("從 XML 文字載入失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks assignability against the declared or current type. For example, with LoadType
        /// null and a target of type Derived, loading a plain Base is rejected. The callers check
        /// obj for null first, because obj.GetType() would throw on null.
        /// </summary>
        private bool IsOfLoadType(object obj)
        {
            var loadType = LoadType ?? TargetObject?.GetType();
            if (loadType != null && !loadType.IsAssignableFrom(obj.GetType()))
            {
                MessageKit.AddMessage($"類型不符: 預期 {loadType.Name} 但載入的是 {obj.GetType().Name}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A host that handles ObjectPasted takes the pasted object in itself (the tool house
        /// merges it), so the target is not replaced first.
        /// </summary>
        private bool AcceptPasted(object obj) =>
            ObjectPasted != null ? IsOfLoadType(obj) : ValidateAndSetObject(obj);

        /// <summary>
        /// Runs the type check, pushes the object through TargetObjectSetter, raises ObjectLoaded,
        /// and then refreshes the XML editor text and menu state from the new target.
        /// </summary>
        private bool ValidateAndSetObject(object obj)
        {
            if (!IsOfLoadType(obj))
                return false;

            TargetObject = obj;
            ObjectLoaded?.Invoke(obj);

            UpdateXmlEditorIfNeeded();
            UpdateXmlModeAvailability();
            return true;
        }

        /// <summary>
        /// Only IMakeXmlSource targets can be saved; others get a message and no dialog. The file
        /// is written through XmlUtil.MakeXmlSourceFile with the same false flag used for drag temp
        /// files.
        /// </summary>
        private void SaveAsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TargetObject is IMakeXmlSource makeXml)
                {
                    var dialog = new SaveFileDialog
                    {
                        Filter = GetFileFilter(),
                        DefaultExt = FileExtension,
                        FileName = Path.GetFileNameWithoutExtension(RelFile) + FileExtension
                    };

                    if (!string.IsNullOrEmpty(BaseDirectory) && Directory.Exists(BaseDirectory))
                        dialog.InitialDirectory = BaseDirectory;

                    if (dialog.ShowDialog() == true)
                    {
                        XmlUtil.MakeXmlSourceFile(makeXml, dialog.FileName, false);
                        MessageKit.AddMessage(string.Format((string)Application.Current.FindResource("ObjectManagement_SaveSuccess"), Path.GetFileName(dialog.FileName)));
                    }
                }
                else
                {
                    MessageKit.AddMessage("目前的物件無法儲存為 XML");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Mirrors ExecuteCopy, which does nothing useful without a target.
        /// </summary>
        private bool CanExecuteCopy() => TargetObject != null;

        /// <summary>
        /// Copies on two levels. The instance goes into AppService.SelectedItem for in-app paste,
        /// and for IMakeXmlSource targets its XML goes onto the system clipboard as both Text and
        /// UnicodeText. The true argument keeps the clipboard data after the application exits. If
        /// XML generation fails, the in-app copy still stands and only the message changes.
        /// </summary>
        private void ExecuteCopy()
        {
            try
            {
                var target = TargetObject;
                if (target != null)
                {
                    AppService.SelectedItem = target;
                    UpdateIsObjectSelected();

                    if (target is IMakeXmlSource make)
                    {
                        try
                        {
                            string xmlText = make.MakeXmlSource(BaseDirectory, RelFile, false).ToString();
                            var dataObject = new DataObject();
                            dataObject.SetData(DataFormats.Text, xmlText);
                            dataObject.SetData(DataFormats.UnicodeText, xmlText);
                            Clipboard.SetDataObject(dataObject, true);
                            MessageKit.AddMessage($"已複製 {target.GetType().Name} (含 XML 到剪貼簿)");
                        }
                        catch (Exception ex)
                        {
                            MessageKit.AddMessage($"已複製 {target.GetType().Name} (XML 產生失敗: {ex.Message})");
                        }
                    }
                    else
                    {
                        MessageKit.AddMessage($"已複製 {target.GetType().Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Enabled by either paste source, so the button stays active while only clipboard text
        /// exists, even if that text is not XML.
        /// </summary>
        private bool CanExecutePaste() =>
            AppService.SelectedItem != null || Clipboard.ContainsText();

        /// <summary>
        /// Prefers the in-app object. If AcceptPasted rejects it by type, the method falls through
        /// to clipboard text. Only XmlException is caught locally; other errors from XFactory.Gen
        /// reach the outer catch and show a dialog. The no-object message appears only when the
        /// clipboard holds no text at all.
        /// </summary>
        private void ExecutePaste()
        {
            try
            {
                if (AppService.SelectedItem != null)
                {
                    // The reference held in SelectedItem is pasted as is; no clone is made here,
                    // so the source and destination share one instance.
                    object obj = AppService.SelectedItem;
                    if (AcceptPasted(obj))
                    {
                        ObjectPasted?.Invoke(obj);
                        MessageKit.AddMessage($"已貼上 {obj.GetType().Name}");
                        return;
                    }
                }

                if (Clipboard.ContainsText())
                {
                    string xmlText = Clipboard.GetText();
                    if (!string.IsNullOrWhiteSpace(xmlText))
                    {
                        try
                        {
                            var elem = XElement.Parse(xmlText);
                            object obj = XFactory.Gen<object>(elem, BaseDirectory, SetFileDelegate,
                                GenMode.FileNameIsResource, LoadResources ?? Array.Empty<object>());

                            if (obj != null && AcceptPasted(obj))
                            {
                                ObjectPasted?.Invoke(obj);
                                MessageKit.AddMessage($"已從剪貼簿 XML 貼上 {obj.GetType().Name}");
                            }
                        }
                        catch (XmlException)
                        {
                            MessageKit.AddMessage("剪貼簿中沒有有效的 XML 或物件");
                        }
                    }
                }
                else
                {
                    MessageKit.AddMessage("沒有可貼上的物件");
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Menu items call the execute methods directly without consulting CanExecute; both methods
        /// handle the missing-source cases themselves.
        /// </summary>
        private void CopyMenuItem_Click(object sender, RoutedEventArgs e) => ExecuteCopy();

        private void PasteMenuItem_Click(object sender, RoutedEventArgs e) => ExecutePaste();

        /// <summary>
        /// Restores the panel only when content was saved, then clears the saved value so the next
        /// XML session captures the panel fresh. Change handlers call it with null arguments, which
        /// it never reads.
        /// </summary>
        private void GuiModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GuiModeMenuItem.IsChecked = true;
                XmlModeMenuItem.IsChecked = false;
                _isXmlMode = false;

                if (EditorPanel != null && _originalEditorContent != null)
                {
                    EditorPanel.Content = _originalEditorContent;
                    _originalEditorContent = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Refuses to switch for targets without XML support or without a panel. The original
        /// content is captured only when none is held, so choosing XML mode twice does not record
        /// the editor itself as the original. The editor text is filled before it is shown.
        /// </summary>
        private void XmlModeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (TargetObject is not IMakeXmlSource)
                {
                    MessageKit.AddMessage("目前的物件不支援 XML 編輯");
                    return;
                }

                if (EditorPanel == null)
                {
                    MessageKit.AddMessage("XML 模式需要 ContentPresenter 類型的編輯面板");
                    return;
                }

                GuiModeMenuItem.IsChecked = false;
                XmlModeMenuItem.IsChecked = true;
                _isXmlMode = true;

                if (_originalEditorContent == null)
                {
                    _originalEditorContent = EditorPanel.Content;
                }

                UpdateXmlEditorIfNeeded();
                EditorPanel.Content = _xmlEditorContent;
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// A parse error is reported and the editor stays open, so the text can be corrected. A
        /// successful build that passes validation returns to GUI mode. Generation errors are shown
        /// both as a message and as a dialog.
        /// </summary>
        private void ApplyXmlButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string xmlText = _xmlEditor.Text;
                XElement elem;
                try
                {
                    elem = XElement.Parse(xmlText);
                }
                catch (XmlException xmlEx)
                {
                    MessageKit.AddMessage("無效的 XML: " + xmlEx.Message);
                    return;
                }

                try
                {
                    object obj = XFactory.Gen<object>(elem, BaseDirectory, SetFileDelegate,
                        GenMode.FileNameIsResource, LoadResources ?? Array.Empty<object>());

                    if (obj != null)
                    {
                        if (ValidateAndSetObject(obj))
                        {
                            ObjectLoaded?.Invoke(obj);
                            MessageKit.AddMessage("XML 已成功套用");
                            GuiModeMenuItem_Click(this, new RoutedEventArgs());
                        }
                    }
                    else
                    {
                        MessageKit.AddMessage("無法從 XML 建立物件");
                    }
                }
                catch (Exception ex)
                {
                    MessageKit.AddMessage("套用 XML 失敗: " + ex.Message);
                    ExceptionUtil.ShowException(ex, this);
                }
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }

        /// <summary>
        /// Discards any edits by returning to GUI mode without parsing the editor text.
        /// </summary>
        private void CancelXmlButton_Click(object sender, RoutedEventArgs e) =>
            GuiModeMenuItem_Click(this, new RoutedEventArgs());

        /// <summary>
        /// Does nothing outside XML mode and leaves the text unchanged for targets without XML
        /// support. Unlike copy, drag and save, it passes true as MakeXmlSource's third argument. A
        /// generation error is shown inside the editor as an XML comment, so pressing Apply on it
        /// fails to parse.
        /// </summary>
        private void UpdateXmlEditorIfNeeded()
        {
            var target = TargetObject;
            if (_isXmlMode)
            {
                if (target is IMakeXmlSource make)
                {
                    try
                    {
                        XElement elem = make.MakeXmlSource(BaseDirectory, RelFile, true);
                        _xmlEditor.Text = elem.ToString();
                    }
                    catch (Exception ex)
                    {
                        _xmlEditor.Text = "<!-- 取得 XML 時發生錯誤: " + ex.Message + " -->";
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name when called from a property setter; IsObjectSelected
        /// passes it explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
