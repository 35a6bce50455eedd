namespace Hi.Numerical;

/// <summary>The Heidenhain datum table (selected by CYCL DEF 7) by datum number.</summary>
public class HeidenhainDatumShiftTable : Vec3dTable
{
    public HeidenhainDatumShiftTable() : base(Enumerable.Range(0, 10)) { }
}
