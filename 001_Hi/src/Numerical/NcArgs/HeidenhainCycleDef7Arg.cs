namespace Hi.Numerical.NcArgs;

/// <summary>The argument of Heidenhain CYCL DEF 7 (datum shift) when given by a datum table row.</summary>
public class HeidenhainCycleDef7Arg
{
    /// <summary>The row of the datum shift table.</summary>
    public int DatumTableId { get; set; }
}
