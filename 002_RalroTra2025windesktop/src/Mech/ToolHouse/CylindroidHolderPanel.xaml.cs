using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using Hi.Geom;
using Hi.NcMech.Holders;

namespace RalroTra_2025_win_desktop.Mech.ToolHouse;

/// <summary>
/// Edits the (Z, R) profile of a cylindroid holder; every committed edit is written into the
/// holder's cylindroid and reported through <see cref="OnHolderChanged"/>.
/// </summary>
public partial class CylindroidHolderPanel : UserControl
{
    private CylindroidHolder? _cylindroidHolder;
    private ObservableCollection<PairZr> _pairs = [];

    public event Action? OnHolderChanged;

    public CylindroidHolder? CylindroidHolder
    {
        get => _cylindroidHolder;
        set
        {
            _cylindroidHolder = value;
            // The grid edits a copy of the pair list; the holder's cylindroid changes only in
            // WriteBack.
            _pairs = new ObservableCollection<PairZr>(value?.Cylindroid?.PairList ?? []);
            PairDataGrid.ItemsSource = _pairs;
        }
    }

    public CylindroidHolderPanel()
    {
        InitializeComponent();
    }

    private void PairDataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Deferred because at RowEditEnding the edit is not yet committed to the row item.
        if (e.EditAction == DataGridEditAction.Commit)
            Dispatcher.BeginInvoke(WriteBack);
    }

    private void PairDataGrid_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // By key-up the grid has already removed the deleted rows.
        if (e.Key == Key.Delete)
            WriteBack();
    }

    private void WriteBack()
    {
        if (_cylindroidHolder == null)
            return;
        // A new Cylindroid replaces the old one; it is not edited in place.
        _cylindroidHolder.Cylindroid = new Cylindroid(_pairs);
        OnHolderChanged?.Invoke();
    }
}
