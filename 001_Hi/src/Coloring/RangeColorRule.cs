using Hi.Geom;

namespace Hi.Coloring;

/// <summary>A colour guide that colours values over a range.</summary>
public interface IGetRangeColorRule
{
    RangeColorRule GetRangeColorRule();
}

/// <summary>Colours a value by where it lies between <see cref="Floor"/> (blue) and <see cref="Ceiling"/> (red).</summary>
public class RangeColorRule(double floor, double ceiling)
{
    public double Floor { get; set; } = floor;
    public double Ceiling { get; set; } = ceiling;

    /// <summary>RGB in [0, 1]; values outside the range take the colour of the nearer end.</summary>
    public Vec3d GetRgb(double value)
    {
        double t = Ceiling > Floor ? Math.Clamp((value - Floor) / (Ceiling - Floor), 0, 1) : 0;
        // Hue sextants from blue (4) through cyan, green and yellow to red (0).
        double h = (1 - t) * 4;
        double x = 1 - Math.Abs(h % 2 - 1);
        return (int)h switch
        {
            0 => new Vec3d(1, x, 0),
            1 => new Vec3d(x, 1, 0),
            2 => new Vec3d(0, 1, x),
            3 => new Vec3d(0, x, 1),
            _ => new Vec3d(0, 0, 1),
        };
    }
}
