namespace Hi.Geom;

/// <summary>Integer helpers.</summary>
public static class HiMath
{
    /// <summary>The position of the highest set bit; 1 gives 0, 8 gives 3.</summary>
    public static int Log2(int value) => System.Numerics.BitOperations.Log2((uint)value);
}
