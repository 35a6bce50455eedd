namespace Hi.Geom;

/// <summary>A 3D vector as a settable object.</summary>
public class Vec3d
{
    double x, y, z;

    public double X { get => x; set => x = value; }
    public double Y { get => y; set => y = value; }
    public double Z { get => z; set => z = value; }

    /// <summary>The part by index (0 is X, 1 is Y, 2 is Z), writable in place.</summary>
    public ref double At(int index)
    {
        switch (index)
        {
            case 0: return ref x;
            case 1: return ref y;
            case 2: return ref z;
            default: throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    public Vec3d() { }
    public Vec3d(double x, double y, double z) => (X, Y, Z) = (x, y, z);

    /// <summary>A new zero vector each time, so callers may set its parts.</summary>
    public static Vec3d Zero => new();

    public override string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>An axis-aligned box; a new box is empty (min above max).</summary>
public partial class Box3d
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

    /// <summary>The corner by index: 0 is <see cref="Min"/>, 1 is <see cref="Max"/>.</summary>
    public Vec3d MemberAt(int index)
        => index switch
        {
            0 => Min,
            1 => Max,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
}
