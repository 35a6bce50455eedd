namespace Hi.Geom;

/// <summary>One triangle of a mesh.</summary>
public class Tri3d
{
    /// <summary>
    /// The given vectors are kept, not copied, so changing one afterwards moves the triangle.
    /// </summary>
    public Tri3d(Vec3d p0, Vec3d p1, Vec3d p2)
    {
        P0 = p0;
        P1 = p1;
        P2 = p2;
    }

    public Vec3d P0 { get; set; }
    public Vec3d P1 { get; set; }
    public Vec3d P2 { get; set; }
}
