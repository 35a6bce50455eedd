namespace Hi.Physics;

public static class TemperatureUtil
{
    /// <summary>Celsius to kelvin.</summary>
    public static double CtoK(double c) => c + 273.15;
}
