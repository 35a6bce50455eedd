using System;
using System.Buffers.Binary;
using System.IO;
using Analysis;

namespace Hi.SqliteUtils;

/// <summary>One decoded chunk in the layout <see cref="TableStreamBuffer"/> writes.</summary>
internal sealed class ValueChunk
{
    private readonly int[] _offsets;

    private ValueChunk(int chunkIndex, byte[] value, int valueLength, int[] offsets)
    {
        ChunkIndex = chunkIndex;
        Value = value;
        ValueLength = valueLength;
        _offsets = offsets;
    }

    public int ChunkIndex { get; }

    /// <summary>The raw chunk; only the first <see cref="ValueLength"/> bytes are valid.</summary>
    public byte[] Value { get; }

    public int ValueLength { get; }

    /// <summary>Decompresses <paramref name="payload"/> (codec <paramref name="codec"/>, <paramref name="rawLength"/> bytes), reusing <paramref name="buffer"/> when large enough.</summary>
    public static ValueChunk Create(string elementName, int chunkIndex, int rawLength, int codec, ReadOnlySpan<byte> payload, byte[]? buffer)
    {
        string context = $"{elementName} chunk {chunkIndex}: ";
        byte[] value = BrotliCodec.Decompress(codec, payload, rawLength, buffer, context);
        return new ValueChunk(chunkIndex, value, rawLength, ReadOffsets(value.AsSpan(0, rawLength), context));
    }

    /// <summary>Start of the record of <paramref name="index"/> within <see cref="Value"/>; -1 when the chunk has none.</summary>
    public int GetValue(int index)
    {
        int slot = index - ChunkIndex * _offsets.Length;
        return slot < 0 || slot >= _offsets.Length ? -1 : _offsets[slot];
    }

    /// <summary>Reads the slot table; each slot's start, or -1 for an empty slot.</summary>
    internal static int[] ReadOffsets(ReadOnlySpan<byte> raw, string context)
    {
        if (raw.Length < 4) throw new InvalidDataException(context + "chunk shorter than its header.");
        int slots = BinaryPrimitives.ReadInt32LittleEndian(raw);
        if (slots <= 0 || 4L + 4L * slots > raw.Length) throw new InvalidDataException($"{context}slot count {slots} does not fit {raw.Length} bytes.");
        var offsets = new int[slots];
        long at = 4 + 4 * slots;
        for (int slot = 0; slot < slots; slot++)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(raw[(4 + 4 * slot)..]);
            offsets[slot] = length < 0 ? -1 : (int)at;
            if (length > 0) at += length;
            if (at > raw.Length) throw new InvalidDataException($"{context}slot {slot} ends past {raw.Length} bytes.");
        }
        return offsets;
    }
}
