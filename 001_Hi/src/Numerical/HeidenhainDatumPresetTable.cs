namespace Hi.Numerical;

/// <summary>The Heidenhain preset table (selected by CYCL DEF 247 Q339) by preset number.</summary>
public class HeidenhainDatumPresetTable : Vec3dTable
{
    public HeidenhainDatumPresetTable() : base(Enumerable.Range(0, 10)) { }
}
