using System.Windows;
using System.Windows.Controls;
using Hi.Common;
using Hi.Geom;
using Hi.Mech.Topo;

namespace RalroTra_2025_win_desktop.Mech.Topo;

/// <summary>
/// Picks the kind of a transformer (none, translation, rotation) and edits its values: the host
/// reads it through <see cref="GetTransformerFunc"/>, takes a new one through
/// <see cref="SetTransformerFunc"/> and is told of an edit in place through
/// <see cref="UpdateByTransformerFunc"/>.
/// </summary>
public partial class TransformerSelectPanel : UserControl
{
    /// <summary>
    /// True while UpdateUI fills the controls, so the events those assignments raise do not write
    /// back.
    /// </summary>
    private bool _isUpdating;

    public Func<ITransformer?>? GetTransformerFunc { get; set; }
    public Func<ITransformer?, Task>? SetTransformerFunc { get; set; }
    public Func<Task>? UpdateByTransformerFunc { get; set; }

    public TransformerSelectPanel()
    {
        InitializeComponent();
    }

    public void UpdateUI()
    {
        _isUpdating = true;
        try
        {
            var transformer = GetTransformerFunc?.Invoke();
            // The index must follow the order of the combo box items: none, translation, rotation.
            // A transformer of another kind clears the selection.
            TransformerTypeComboBox.SelectedIndex = transformer switch
            {
                null => 0,
                StaticTranslation => 1,
                StaticRotation => 2,
                _ => -1
            };
            bool isRotation = transformer is StaticRotation;
            // Kind "none" or another kind hides all value rows.
            VectorGrid.Visibility = transformer is StaticTranslation or StaticRotation ? Visibility.Visible : Visibility.Collapsed;
            foreach (UIElement e in new UIElement[] { PivotLabel, PivotXTextBox, PivotYTextBox, PivotZTextBox, AngleLabel, AngleTextBox })
                e.Visibility = isRotation ? Visibility.Visible : Visibility.Collapsed;
            // The first row is shared: the translation vector, or the rotation axis.
            FirstRowLabel.Text = isRotation ? "Axis" : "Translation";
            Vec3d? first = (transformer as StaticTranslation)?.Trans ?? (transformer as StaticRotation)?.Axis;
            FirstXTextBox.Text = first?.X.ToString("G6") ?? "";
            FirstYTextBox.Text = first?.Y.ToString("G6") ?? "";
            FirstZTextBox.Text = first?.Z.ToString("G6") ?? "";
            // For other kinds the pivot and angle boxes keep their old text; they are hidden.
            if (transformer is StaticRotation rotation)
            {
                PivotXTextBox.Text = rotation.Pivot.X.ToString("G6");
                PivotYTextBox.Text = rotation.Pivot.Y.ToString("G6");
                PivotZTextBox.Text = rotation.Pivot.Z.ToString("G6");
                AngleTextBox.Text = rotation.Angle_deg.ToString("G6");
            }
        }
        finally
        {
            _isUpdating = false;
        }
    }

    private async void TransformerTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Without a setter the choice is neither applied nor refreshed.
        if (_isUpdating || SetTransformerFunc == null)
            return;
        try
        {
            // A new transformer of the chosen kind replaces the host's one; choosing the kind it
            // already has keeps it.
            var current = GetTransformerFunc?.Invoke();
            ITransformer? transformer = ((TransformerTypeComboBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
            {
                "StaticTranslation" => current as StaticTranslation ?? new StaticTranslation(),
                "StaticRotation" => current as StaticRotation ?? new StaticRotation(),
                _ => null
            };
            // Same object: the host is not told, so it keeps its transformer and its values.
            if (!ReferenceEquals(transformer, current))
                await SetTransformerFunc(transformer);
            // Refreshes the rows for the new kind.
            UpdateUI();
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }

    private async void ValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var transformer = GetTransformerFunc?.Invoke();
        // Text that does not parse in the current culture (empty, "-", "1e") is ignored; the
        // transformer keeps its last value.
        if (_isUpdating || transformer == null || sender is not TextBox textBox || !double.TryParse(textBox.Text, out double value))
            return;
        try
        {
            Vec3d? first = (transformer as StaticTranslation)?.Trans ?? (transformer as StaticRotation)?.Axis;
            var rotation = transformer as StaticRotation;
            if (textBox == FirstXTextBox && first != null) first.X = value;
            else if (textBox == FirstYTextBox && first != null) first.Y = value;
            else if (textBox == FirstZTextBox && first != null) first.Z = value;
            else if (textBox == PivotXTextBox && rotation != null) rotation.Pivot.X = value;
            else if (textBox == PivotYTextBox && rotation != null) rotation.Pivot.Y = value;
            else if (textBox == PivotZTextBox && rotation != null) rotation.Pivot.Z = value;
            else if (textBox == AngleTextBox && rotation != null) rotation.Angle_deg = value;
            else return;
            // The transformer was edited in place, so the host is only told, not given a new one.
            if (UpdateByTransformerFunc != null)
                await UpdateByTransformerFunc();
        }
        catch (Exception ex)
        {
            ExceptionUtil.ShowException(ex, this);
        }
    }
}
