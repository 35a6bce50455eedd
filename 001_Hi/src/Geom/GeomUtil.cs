namespace Hi.Geom;

public static class GeomUtil
{
    /// <summary>The bounding box of every vertex; an empty mesh gives an empty box.</summary>
    public static Box3d GetBox3d(Stl stl)
    {
        if (stl?.Tris == null || stl.Tris.Count == 0)
            return new Box3d();
        // Starting at the extremes lets the first vertex set both bounds. A NaN coordinate makes
        // that bound NaN, since Math.Min and Math.Max pass NaN on.
        double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
        double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
        foreach (var t in stl.Tris)
        {
            foreach (var p in new[] { t.P0, t.P1, t.P2 })
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
        }
        return new Box3d(x0, y0, z0, x1, y1, z1);
    }
}
