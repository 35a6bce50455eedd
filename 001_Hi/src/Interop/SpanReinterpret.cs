/*
 * Views one value's memory as elements of another type without copying, either as a read-only span
 * or as a reference to one indexed element.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Hi.Interop;

internal sealed class SpanReinterpret
{
    internal static ReadOnlySpan<TElement> AsReadOnlySpan<TSource, TElement>(in TSource buffer, int length)
    {
        return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TSource, TElement>(ref Unsafe.AsRef(in buffer)), length);
    }
    internal static ref TElement ElementAt<TSource, TElement>(ref TSource source, int index)
    {
        // Nothing checks index against the source's size in TElement units.
        return ref Unsafe.Add(ref Unsafe.As<TSource, TElement>(ref source), index);
    }
}
