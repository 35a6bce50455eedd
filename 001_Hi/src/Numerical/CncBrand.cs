namespace Hi.Numerical;

/// <summary>The controller maker whose NC dialect the program is read in.</summary>
public enum CncBrand
{
    Fanuc,
    Siemens,
    Heidenhain,
}
