using System;

namespace Hi.MachiningProcs;

/// <summary>
/// A step-color-tree problem: either the source is unreadable (cannot evaluate at all), or a defect
/// located by <see cref="Path"/>.
/// </summary>
/// <param name="Code">Problem code, one of the constants of this record.</param>
/// <param name="Path">Location of the defect.</param>
/// <param name="Refuses">Whether this defect must refuse the import.</param>
public sealed record StepColorTreeProblem(string Code, string Path, bool Refuses)
{
    /// <summary>
    /// These are only codes. Whether a problem refuses the import is carried separately by Refuses.
    /// </summary>
    public const string Unreadable = "Unreadable";
    public const string KeyMissing = "KeyMissing";
    public const string IdRepeated = "IdRepeated";
    public const string IdOutOfRange = "IdOutOfRange";
    public const string TermKeyMissing = "TermKeyMissing";
    public const string ThresholdMissing = "ThresholdMissing";
    public const string NoOtherwise = "NoOtherwise";
    public const string Unreachable = "Unreachable";
    public const string ConditionEmpty = "ConditionEmpty";
    public const string GroupEmpty = "GroupEmpty";
    public const string HueOutOfRange = "HueOutOfRange";
    public const string IdMissing = "IdMissing";
    public const string NextIdMissing = "NextIdMissing";
    public const string NextIdBehind = "NextIdBehind";
    public const string NextIdOutOfRange = "NextIdOutOfRange";
}

/// <summary>
/// One slot of a packed holding element — the id of the element’s rule plus its (possibly undecided
/// — NaN) value — as ONE double. <see cref="Pack"/> writes it; <see cref="TryUnpack"/> reads it back.
/// </summary>
public static class StepColorTreeSlot
{
    /// <summary>Packs <paramref name="leafId"/> into the high 32 bits and <paramref name="leafValue"/> into
    /// the low 32 bits; an NaN value is the float NaN bit pattern, so it survives the round trip.</summary>
    public static double Pack(int leafId, float leafValue)
    {
        // The casts through uint stop sign extension, so a negative float value cannot spill ones
        // into the id half.
        var bits = ((ulong)(uint)leafId << 32) | (uint)BitConverter.SingleToInt32Bits(leafValue);
        return BitConverter.Int64BitsToDouble((long)bits);
    }
    /// <summary>Undoes <see cref="Pack"/>. Returns <c>false</c> for a NaN slot, in which case
    /// <paramref name="leafId"/> is 0 and <paramref name="leafValue"/> is NaN.</summary>
    public static bool TryUnpack(double packed, out int leafId, out float leafValue)
    {
        // The NaN test looks only at the whole double. A NaN float in the low half does not make
        // it NaN, because the exponent sits in the id half. An id of 0x7FF00000 or more, or a
        // negative id, can itself produce a NaN double, and that slot reads back as empty. Ids
        // below 0x7FF00000 never do.
        if (double.IsNaN(packed))
        {
            leafId = 0;
            leafValue = float.NaN;
            return false;
        }
        var bits = (ulong)BitConverter.DoubleToInt64Bits(packed);
        leafId = (int)(uint)(bits >> 32);
        leafValue = BitConverter.Int32BitsToSingle((int)bits);
        return true;
    }
}
