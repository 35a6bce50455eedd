namespace Hi.NcMech.Solids;

/// <summary>A displayed solid part; this part of the class holds how it may be drawn.</summary>
public partial class Solid
{
    public enum RenderingModeEnum
    {
        Solid,
        Edge,
        Hide,
    }
}
