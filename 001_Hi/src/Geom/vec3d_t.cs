using System.Runtime.InteropServices;

namespace Hi.Geom;

/// <summary>A 3D vector of doubles, 24 bytes, laid out as x, y, z.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct vec3d_t(double x, double y, double z)
{
    /// <summary>
    /// The field order is the 24-byte layout, and dvec3d_t nests two of these in that order.
    /// </summary>
    public double x = x;
    public double y = y;
    public double z = z;

    /// <summary>
    /// Every comparison with NaN is false, so test these components with double.IsNaN, not ==.
    /// </summary>
    public static vec3d_t NaN => new(double.NaN, double.NaN, double.NaN);
    public static vec3d_t Zero => default;

    /// <summary>Component <paramref name="index"/>: 0 is x, 1 is y, 2 is z.</summary>
    public readonly double At(int index) => index switch { 0 => x, 1 => y, 2 => z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public readonly double LengthSquare => x * x + y * y + z * z;
    public readonly double Length => Math.Sqrt(LengthSquare);

    /// <summary>
    /// (3, 0, 4) gives (0.6, 0, 0.8). A zero vector makes 1 / Length infinite, so every component
    /// comes out NaN.
    /// </summary>
    public readonly vec3d_t GetNormalized() => this * (1 / Length);
    public readonly double Dot(vec3d_t v) => x * v.x + y * v.y + z * v.z;
    /// <summary>
    /// Right-handed: Cross((1,0,0), (0,1,0)) is (0,0,1).
    /// </summary>
    public static vec3d_t Cross(vec3d_t a, vec3d_t b)
        => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static vec3d_t operator +(vec3d_t a, vec3d_t b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static vec3d_t operator -(vec3d_t a, vec3d_t b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static vec3d_t operator -(vec3d_t a) => new(-a.x, -a.y, -a.z);
    public static vec3d_t operator *(vec3d_t a, double s) => new(a.x * s, a.y * s, a.z * s);
    public static vec3d_t operator *(double s, vec3d_t a) => a * s;

    public override readonly string ToString() => $"({x}, {y}, {z})";
}

/// <summary>A point with a direction (a cutter location), 48 bytes: the point, then the normal.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct dvec3d_t(vec3d_t point, vec3d_t normal)
{
    public vec3d_t Point = point;
    public vec3d_t Normal = normal;

    /// <summary>
    /// The i, j, k values become the normal as given; they are not normalized here.
    /// </summary>
    public dvec3d_t(double x, double y, double z, double i, double j, double k)
        : this(new vec3d_t(x, y, z), new vec3d_t(i, j, k)) { }

    public override readonly string ToString() => $"{Point} {Normal}";
}
