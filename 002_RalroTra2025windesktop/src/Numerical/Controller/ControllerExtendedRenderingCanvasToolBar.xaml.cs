/*
 * Toolbar that keeps a display engine and hands it on to its rendering-flag submenu. It also lets
 * the owning window refresh that submenu's check boxes through UpdateStates.
 */
using Hi.Disp;
using RalroTra_2025_win_desktop.Play;
using System.Windows.Controls;

namespace RalroTra_2025_win_desktop.Numerical.Controller
{
    public partial class ControllerExtendedRenderingCanvasToolBar : ToolBar
    {
        private DispEngine _dispEngine;
        public DispEngine DispEngine
        {
            get => _dispEngine;
            set
            {
                _dispEngine = value;
                // The submenu is a XAML element, so it can be null if the setter runs before
                // InitializeComponent. In that case only the field is stored.
                if (RenderingFlagSubmenu != null)
                {
                    RenderingFlagSubmenu.DispEngine = value;
                }
            }
        }
        public ControllerExtendedRenderingCanvasToolBar()
        {
            InitializeComponent();
        }
        public ControllerExtendedRenderingCanvasToolBar(DispEngine dispEngine)
            : this()
        {
            DispEngine = dispEngine;
        }
        public void UpdateStates()
        {
            RenderingFlagSubmenu.UpdateCheckBoxStates();
        }
    }
}
