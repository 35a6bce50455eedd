namespace Hi.Common;

public static class SelfInvokeUtil
{
    /// <summary>Runs <paramref name="action"/> on <paramref name="src"/> inside an expression.</summary>
    public static void SelfInvoke<T>(this T src, Action<T> action) => action(src);

    /// <summary>Runs <paramref name="func"/> on <paramref name="src"/> and returns its result.</summary>
    public static TResult SelfInvoke<T, TResult>(this T src, Func<T, TResult> func) => func(src);
}
