using System.Windows.Controls;
using Hi.Geom;

namespace RalroTra_2025_win_desktop.Geom
{
    /// <summary>
    /// Shows the corners of the box its getter returns; a typed number is written into that box and
    /// reported through <see cref="BoxEdited"/>.
    /// </summary>
    public partial class Box3dControl : UserControl
    {
        /// <summary>
        /// Set while UpdateUI writes the text boxes, so their TextChanged handler does not write
        /// the shown values back into the box.
        /// </summary>
        private bool _isUpdating;

        public Func<Box3d>? GetterFunc { get; set; }

        public event Action? BoxEdited;

        public Box3dControl()
        {
            InitializeComponent();
        }

        public void UpdateUI()
        {
            var box = GetterFunc?.Invoke();
            _isUpdating = true;
            try
            {
                // G6 shows at most six significant digits, e.g. 12.3456789 as 12.3457; with no box
                // every field is empty.
                MinXTextBox.Text = box?.Min.X.ToString("G6") ?? "";
                MinYTextBox.Text = box?.Min.Y.ToString("G6") ?? "";
                MinZTextBox.Text = box?.Min.Z.ToString("G6") ?? "";
                MaxXTextBox.Text = box?.Max.X.ToString("G6") ?? "";
                MaxYTextBox.Text = box?.Max.Y.ToString("G6") ?? "";
                MaxZTextBox.Text = box?.Max.Z.ToString("G6") ?? "";
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void BoxTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = GetterFunc?.Invoke();
            // Text that does not parse, such as an empty or half-typed number, changes nothing and
            // raises no event.
            if (_isUpdating || box == null || sender is not TextBox textBox || !double.TryParse(textBox.Text, out double value))
                return;
            // The getter's box is changed in place, so the host already holds the value when
            // BoxEdited runs.
            if (textBox == MinXTextBox) box.Min.X = value;
            else if (textBox == MinYTextBox) box.Min.Y = value;
            else if (textBox == MinZTextBox) box.Min.Z = value;
            else if (textBox == MaxXTextBox) box.Max.X = value;
            else if (textBox == MaxYTextBox) box.Max.Y = value;
            else if (textBox == MaxZTextBox) box.Max.Z = value;
            BoxEdited?.Invoke();
        }
    }
}
