namespace Hi.Geom;

/// <summary>A point of a profile of revolution: height Z and radius R.</summary>
public class PairZr
{
    public PairZr() { }

    public PairZr(double z, double r)
    {
        Z = z;
        R = r;
    }

    public double Z { get; set; }
    public double R { get; set; }
}
