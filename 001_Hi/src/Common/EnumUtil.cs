namespace Hi.Common;

public static class EnumUtil
{
    /// <summary>The length of a bit array indexed by the enum's values: the largest value plus one.</summary>
    public static int GetEnumBitArrayCap<T>() where T : struct, Enum
        => Enum.GetValues<T>().Select(v => Convert.ToInt32(v)).DefaultIfEmpty(-1).Max() + 1;
}
