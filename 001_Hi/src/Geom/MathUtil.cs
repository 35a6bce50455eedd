namespace Hi.Geom;

public static class MathUtil
{
    public static double ToRad(double deg) => deg * Math.PI / 180;
    public static double ToDeg(double rad) => rad * 180 / Math.PI;
    public static double Square(double v) => v * v;

    /// <summary>mm/s to mm/min.</summary>
    public static double Convert_mmds_To_mmdmin(double mmds) => mmds * 60;
    /// <summary>mm/min to mm/s.</summary>
    public static double Convert_mmdmin_To_mmds(this double mmdmin) => mmdmin / 60;
    /// <summary>rad/s to revolutions per minute.</summary>
    public static double Convert_radds_To_rpm(double radds) => radds * 60 / (2 * Math.PI);
    /// <summary>Revolutions per minute to rad/s.</summary>
    public static double Convert_rpm_To_radds(this double rpm) => rpm * 2 * Math.PI / 60;
}
