using System.Globalization;

namespace Hi.Geom.UnitUtils;

/// <summary>The unit of a physical value, written in XML by its name.</summary>
public enum PhysicsUnit
{
    None,
    Millimeter,
    Micrometer,
    Second,
    MillimeterPerSecond,
    MillimeterPerMinute,
    Radian,
    Degree,
    RadianPerSecond,
    Rpm,
    Newton,
    NewtonMeter,
    Watt,
    Kilowatt,
    MegaPascal,
    Celsius,
    Percent,
}

public static class PercentText
{
    /// <summary>A ratio as a percentage, such as 0.1234 as "12.34%".</summary>
    public static string OfRatio(double ratio)
        => (ratio * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
