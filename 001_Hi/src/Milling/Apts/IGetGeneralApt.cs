namespace Hi.Milling.Apts;

/// <summary>
/// GeneralApt answers with itself, ColumnApt with a fresh instance.
/// </summary>
public interface IGetGeneralApt
{
    GeneralApt GetGeneralApt();
}
