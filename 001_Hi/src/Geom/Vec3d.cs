namespace Hi.Geom;

/// <summary>A 3D vector as a settable object.</summary>
public class Vec3d
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public Vec3d() { }
    public Vec3d(double x, double y, double z) => (X, Y, Z) = (x, y, z);

    /// <summary>A new zero vector each time, so callers may set its parts.</summary>
    public static Vec3d Zero => new();

    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>An axis-aligned box; a new box is empty (min above max).</summary>
public class Box3d
{
    public Vec3d Min { get; set; }
    public Vec3d Max { get; set; }

    public Box3d()
        : this(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity,
            double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity) { }

    public Box3d(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        Min = new Vec3d(minX, minY, minZ);
        Max = new Vec3d(maxX, maxY, maxZ);
    }
}
