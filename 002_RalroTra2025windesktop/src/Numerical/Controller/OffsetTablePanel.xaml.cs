using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Numerical.Controller
{
    /// <summary>
    /// The controller's Offset tab.
    /// </summary>
    public partial class OffsetTablePanel : UserControl
    {
        public OffsetTablePanel()
        {
            InitializeComponent();
        }
    }
}
