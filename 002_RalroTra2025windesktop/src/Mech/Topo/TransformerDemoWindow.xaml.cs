using System.Windows;
using Hi.Mech.Topo;

namespace RalroTra_2025_win_desktop.Mech.Topo;

/// <summary>
/// Debug window: edits one transformer with the transformer panel and shows its XML.
/// </summary>
public partial class TransformerDemoWindow : Window
{
    /// <summary>
    /// Starts as a translation, so the panel opens on that kind.
    /// </summary>
    private ITransformer? _transformer = new StaticTranslation();

    public TransformerDemoWindow()
    {
        InitializeComponent();
        TransformerSelectPanel.GetTransformerFunc = () => _transformer;
        TransformerSelectPanel.SetTransformerFunc = transformer =>
        {
            _transformer = transformer;
            UpdateXml();
            return Task.CompletedTask;
        };
        TransformerSelectPanel.UpdateByTransformerFunc = () =>
        {
            UpdateXml();
            return Task.CompletedTask;
        };
        TransformerSelectPanel.UpdateUI();
        UpdateXml();
    }

    private void UpdateXml()
    {
        // With no transformer (kind "none") the box is empty.
        XmlTextBox.Text = _transformer?.MakeXmlSource(null, null, false).ToString() ?? "";
    }
}
