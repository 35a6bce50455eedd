using System.Windows.Controls;
using Hi.Common;
using Hi.Geom;

namespace RalroTra_2025_win_desktop.Geom
{
    /// <summary>
    /// Picks the kind of a geometry source (none, box, STL file) and edits it: the host reads the
    /// source through <see cref="GetterFunc"/>, takes a new one through <see cref="SetterFunc"/>
    /// and is told of an edit in place through <see cref="UpdateByContentFunc"/>.
    /// </summary>
    public partial class GeometryManagementPanel : UserControl
    {
        private bool _isUpdating;
        /// <summary>
        /// Both editors are built once and reused whenever their kind is shown.
        /// </summary>
        private readonly Box3dControl _box3dControl = new();
        private readonly StlFileControl _stlFileControl = new();

        public string? BaseDirectory { get; set; }
        public Func<IStlSource?>? GetterFunc { get; set; }
        public Func<IStlSource?, Task>? SetterFunc { get; set; }
        public Func<Task>? UpdateByContentFunc { get; set; }

        public GeometryManagementPanel()
        {
            InitializeComponent();
            // The editors read through the host's getter each time, so a replaced source reaches
            // them; a source of the other kind gives them null.
            _box3dControl.GetterFunc = () => GetterFunc?.Invoke() as Box3d;
            // An async event handler cannot pass a fault back to its raiser, so it is shown here.
            _box3dControl.BoxEdited += async () =>
            {
                try
                {
                    if (UpdateByContentFunc != null)
                        await UpdateByContentFunc();
                }
                catch (Exception ex)
                {
                    ExceptionUtil.ShowException(ex, this);
                }
            };
            _stlFileControl.GetterFunc = () => GetterFunc?.Invoke() as StlFile;
            // With no host callback, an edit completes at once.
            _stlFileControl.UpdateByContentFunc = () => UpdateByContentFunc?.Invoke() ?? Task.CompletedTask;
        }

        public void UpdateUI()
        {
            // Setting SelectedIndex below raises SelectionChanged; this flag stops that from
            // writing a source back to the host.
            _isUpdating = true;
            try
            {
                var geometry = GetterFunc?.Invoke();
                _stlFileControl.BaseDirectory = BaseDirectory;
                switch (geometry)
                {
                    case Box3d:
                        GeometryTypeComboBox.SelectedIndex = 1;
                        GeometryEditorPresenter.Content = _box3dControl;
                        _box3dControl.UpdateUI();
                        break;
                    case StlFile:
                        GeometryTypeComboBox.SelectedIndex = 2;
                        GeometryEditorPresenter.Content = _stlFileControl;
                        _stlFileControl.UpdateUI();
                        break;
                    default:
                        // Index 0 means no source; a source of another kind selects nothing.
                        GeometryTypeComboBox.SelectedIndex = geometry == null ? 0 : -1;
                        GeometryEditorPresenter.Content = null;
                        break;
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private async void GeometryTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without a setter the combo box keeps the choice, though the host's source is
            // unchanged.
            if (_isUpdating || SetterFunc == null)
                return;
            try
            {
                // A new source of the chosen kind replaces the host's one; choosing the kind it
                // already has keeps it.
                var current = GetterFunc?.Invoke();
                // The Tag strings must match the combo box items' tags; any other or missing tag
                // gives null. A new box spans -50 to 50 on each axis, a 100-unit cube about the
                // origin.
                IStlSource? geometry = ((GeometryTypeComboBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
                {
                    "Box" => current as Box3d ?? new Box3d(-50, -50, -50, 50, 50, 50),
                    "StlFile" => current as StlFile ?? new StlFile(),
                    _ => null
                };
                // Reselecting the current kind does not call the setter.
                if (!ReferenceEquals(geometry, current))
                    await SetterFunc(geometry);
                // Refreshes the combo box and editor from what the getter now returns.
                UpdateUI();
            }
            catch (Exception ex)
            {
                ExceptionUtil.ShowException(ex, this);
            }
        }
    }
}
