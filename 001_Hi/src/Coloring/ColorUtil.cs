namespace Hi.Coloring;

public static class ColorUtil
{
    /// <summary>
    /// A hue fraction in [0, 1) for the <paramref name="index"/>th of a series of distinct
    /// colours: successive indices step by the golden ratio, so neighbours stay far apart.
    /// </summary>
    public static double GetDiscreteHue(int index)
    {
        double h = index * 0.6180339887498949;
        return h - Math.Floor(h);
    }
}
