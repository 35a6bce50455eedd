namespace Hi.Common.Collections;

/// <summary>Interpolation over a list sorted by a time key.</summary>
public static class ListUtil
{
    /// <summary>How a key outside the list's range is answered.</summary>
    public enum OuterPolationMode
    {
        /// <summary>No value (default) outside the range.</summary>
        None,
        /// <summary>The nearest end item.</summary>
        Clamp,
        /// <summary>The line through the two end items, extended.</summary>
        Extension,
    }

    /// <summary>
    /// The item at <paramref name="key"/>, linearly interpolated between its neighbours as
    /// a·(1−t) + b·t with <paramref name="sum"/> and <paramref name="mul"/>; default for an empty list.
    /// </summary>
    public static T GetInterpolatedValue<T>(IList<T> list, TimeSpan key, Func<T, TimeSpan> keyOf,
        Func<T, T, T> sum, Func<T, double, T> mul, OuterPolationMode mode)
    {
        if (list == null || list.Count == 0)
            return default;
        if (list.Count == 1)
            return mode == OuterPolationMode.None && key != keyOf(list[0]) ? default : list[0];
        int lo = 0, hi = list.Count - 1;
        if (key < keyOf(list[0]) || key > keyOf(list[hi]))
        {
            if (mode == OuterPolationMode.None)
                return default;
            if (mode == OuterPolationMode.Clamp)
                return key < keyOf(list[0]) ? list[0] : list[hi];
            if (key > keyOf(list[hi]))
                lo = hi - 1;
            else
                hi = 1;
        }
        else
        {
            // Binary search for the pair that brackets the key.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (keyOf(list[mid]) <= key)
                    lo = mid;
                else
                    hi = mid;
            }
        }
        double span = (keyOf(list[hi]) - keyOf(list[lo])).Ticks;
        double t = span == 0 ? 0 : (key - keyOf(list[lo])).Ticks / span;
        return sum(mul(list[lo], 1 - t), mul(list[hi], t));
    }
}
