/*
 * Shows or hides the cutter-location strip and its dots on the displayed machining project, and
 * fits the view to that strip. The project and strip are reached through the engine's Displayee,
 * cast to MachiningProjectDisplayee, so every handler first checks that chain for null.
 * UpdateButtonStates reads the toggles from the displayee's rendering-flag bits and the strip, and
 * UpdateClStripVisibility writes them back when a toggle changes. Setting DispEngine also passes
 * the engine on to the rendering-flag submenu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalroTra_2025_win_desktop.RenderingFlagMenu;
using Hi.Disp;
using Hi.MachiningProcs;

namespace RalroTra_2025_win_desktop.Play;

public partial class PlayerExtendedRenderingCanvasToolBar : ToolBar
{
    /// <summary>
    /// The derived properties below are recomputed from this field on each access, so they follow a
    /// newly set engine, though the toggles only change when UpdateButtonStates runs.
    /// </summary>
    private DispEngine? _dispEngine;

    private MachiningProjectDisplayee? MachiningProjectDisplayee => _dispEngine?.Displayee as MachiningProjectDisplayee;

    private MachiningProject? MachiningProject => MachiningProjectDisplayee?.MachiningProject;

    private Hi.CutterLocations.ClStrips.ClStrip? ClStrip => MachiningProject?.ClStrip;

    /// <summary>
    /// Backed by the RenderingFlag.ClStrip bit of the displayee. It reads false with no displayee,
    /// and the setter then does nothing.
    /// </summary>
    private bool IsShowClStrip
    {
        get => MachiningProjectDisplayee?.RenderingFlagBitArray[(int)RenderingFlag.ClStrip] ?? false;
        set
        {
            var mpj = MachiningProjectDisplayee;
            if (mpj != null)
            {
                mpj.RenderingFlagBitArray[(int)RenderingFlag.ClStrip] = value;
            }
        }
    }

    public PlayerExtendedRenderingCanvasToolBar(DispEngine dispEngine)
    {
        InitializeComponent();

        DispEngine = dispEngine;

        // This runs before the handlers below are attached, so setting IsChecked here does not
        // write anything back to the displayee.
        UpdateButtonStates();

        // 绑定事件
        ShowClStripButton.Checked += (s, e) => UpdateClStripVisibility();
        ShowClStripButton.Unchecked += (s, e) => UpdateClStripVisibility();
        ShowClStripDotsButton.Checked += (s, e) => UpdateClStripVisibility();
        ShowClStripDotsButton.Unchecked += (s, e) => UpdateClStripVisibility();
        FitViewButton.Click += (s, e) => FitViewToRenderingCanvas();
    }

    public DispEngine? DispEngine
    {
        get => _dispEngine;
        set
        {
            _dispEngine = value;

            // Propagate to submenu
            if (RenderingFlagSubmenu != null)
            {
                RenderingFlagSubmenu.DispEngine = value;
            }
        }
    }

    /// <summary>
    /// With no project or no strip, both toggles fall back to checked and enabled.
    /// </summary>
    internal void UpdateButtonStates()
    {
        var mpj = MachiningProjectDisplayee;
        var cls = ClStrip;
        if (mpj != null && cls != null)
        {
            ShowClStripButton!.IsChecked = IsShowClStrip;
            ShowClStripDotsButton!.IsChecked = cls.IsShowDot;
            ShowClStripDotsButton!.IsEnabled = IsShowClStrip;

            // 更新渲染标志子菜单
            RenderingFlagSubmenu.UpdateCheckBoxStates();
        }
        else
        {
            ShowClStripButton!.IsChecked = true;
            ShowClStripDotsButton!.IsChecked = true;
            ShowClStripDotsButton!.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null IsChecked counts as shown. The dots toggle is enabled only while the strip itself is
    /// shown.
    /// </summary>
    private void UpdateClStripVisibility()
    {
        var mpj = MachiningProjectDisplayee;
        var cls = ClStrip;
        if (mpj != null && cls != null)
        {
            IsShowClStrip = ShowClStripButton!.IsChecked ?? true;
            cls.IsShowDot = ShowClStripDotsButton!.IsChecked ?? true;
            ShowClStripDotsButton!.IsEnabled = IsShowClStrip;
        }
    }

    private void FitViewToRenderingCanvas()
    {
        var mpj = MachiningProjectDisplayee;
        var mp = MachiningProject;
        var cls = ClStrip;
        // With no strip there is nothing to fit, so the view is left as it is.
        if (mpj != null && mp != null && cls != null)
        {
            var me = mp.MachiningEquipment;
            if (_dispEngine != null)
            {
                // The transform argument is null when there is no equipment or assembly. Otherwise
                // it maps between the workpiece's program-zero anchor and the displayee's anchor.
                _dispEngine.SketchView = cls.GetFittingView(_dispEngine.SketchView,
                    me?.GetAsmb()?.GetMat4d(mp.Workpiece?.ProgramZeroAnchor!, mpj.GetAnchor()));
            }
        }
    }
}
