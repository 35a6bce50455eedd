using System.Windows.Controls;
using Hi.Geom;
using Hi.NcMech.Holders;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// Edits the geometry of a freeform holder; a change is reported through
/// <see cref="OnHolderChanged"/>.
/// </summary>
public partial class FreeformHolderPanel : UserControl
{
    private FreeformHolder? _freeformHolder;

    public event Action? OnHolderChanged;

    public FreeformHolder? FreeformHolder
    {
        get => _freeformHolder;
        set
        {
            _freeformHolder = value;
            // The control reads the new holder back through GetterFunc.
            GeomControl.UpdateUI();
        }
    }

    public FreeformHolderPanel()
    {
        InitializeComponent();
        // A geometry that is not an IStlSource shows as none.
        GeomControl.GetterFunc = () => FreeformHolder?.Geom as IStlSource;
        GeomControl.SetterFunc = geometry =>
        {
            if (FreeformHolder != null)
            {
                // A geometry that is not IGetStl leaves the holder with a null Geom.
                FreeformHolder.Geom = geometry as IGetStl;
                OnHolderChanged?.Invoke();
            }
            return Task.CompletedTask;
        };
        // The geometry was edited in place, so only notification is needed.
        GeomControl.UpdateByContentFunc = () =>
        {
            OnHolderChanged?.Invoke();
            return Task.CompletedTask;
        };
    }
}
