using System;
using System.Buffers.Binary;
using System.IO;

namespace Hi.SqliteUtils;

/// <summary>Receives one finished chunk: its key, first record index, record count and raw (uncompressed) bytes.</summary>
internal delegate void ChunkSink(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw);

/// <summary>Copies the record of <paramref name="slot"/> into <paramref name="destination"/>, which is exactly its length.</summary>
internal delegate void SlotCopy(int slot, Span<byte> destination);

/// <summary>
/// Collects the records of one table into chunks of <see cref="SqliteNcResultStorage.StepsPerChunk"/> slots;
/// a record's index picks its chunk (index / slots) and slot (index % slots). Raw chunk layout:
/// slot count (int32), one int32 length per slot (-1 for an empty slot), then the records in slot order.
/// <see cref="ValueChunk"/> and <see cref="Bundle"/> read this layout.
/// </summary>
internal sealed class TableStreamBuffer
{
    private const int Slots = SqliteNcResultStorage.StepsPerChunk;
    private readonly string _tableName;
    private readonly ChunkSink _sink;
    private readonly int[] _offsets = new int[Slots];
    private readonly int[] _lengths = new int[Slots];
    private readonly MemoryStream _data = new();
    private readonly BinaryWriter _writer;
    private int _chunkKey = -1;
    private int _openSlot = -1;
    private int _count;

    public TableStreamBuffer(string tableName, ChunkSink sink)
    {
        _tableName = tableName;
        _sink = sink;
        _writer = new BinaryWriter(_data);
        Array.Fill(_lengths, -1);
    }

    /// <summary>Makes the chunk of <paramref name="index"/> current, flushing the previous chunk when it differs.</summary>
    public void Prepare(int index)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index), index, $"{_tableName} record index must not be negative.");
        int key = index / Slots;
        if (key == _chunkKey) return;
        Flush();
        _chunkKey = key;
    }

    /// <summary>Opens the slot of <paramref name="index"/>; what <see cref="GetWriter"/> writes next is its record.</summary>
    public void Append(int index)
    {
        Prepare(index);
        CloseSlot();
        int slot = index % Slots;
        if (_lengths[slot] < 0) _count++;
        _writer.Flush();
        _offsets[slot] = (int)_data.Length;
        _lengths[slot] = 0;
        _openSlot = slot;
    }

    /// <summary>The writer of the open slot's record.</summary>
    public BinaryWriter GetWriter(int index) => _writer;

    /// <summary>Hands the current chunk to the sink and starts empty.</summary>
    public void Flush()
    {
        CloseSlot();
        if (_chunkKey >= 0 && _count > 0)
        {
            byte[] data = _data.GetBuffer();
            int first = _chunkKey * Slots + Array.FindIndex(_lengths, length => length >= 0);
            _sink(_chunkKey, first, _count, Pack(_lengths, (slot, destination) => data.AsSpan(_offsets[slot], _lengths[slot]).CopyTo(destination)));
        }
        _data.SetLength(0);
        Array.Fill(_lengths, -1);
        _count = 0;
        _chunkKey = -1;
    }

    /// <summary>The raw chunk of the given slot lengths (-1 for an empty slot); <paramref name="copy"/> fills in each record.</summary>
    internal static byte[] Pack(ReadOnlySpan<int> lengths, SlotCopy copy)
    {
        int total = 4 + 4 * lengths.Length;
        foreach (int length in lengths)
            if (length > 0) total += length;
        byte[] raw = new byte[total];
        BinaryPrimitives.WriteInt32LittleEndian(raw, lengths.Length);
        int at = 4 + 4 * lengths.Length;
        for (int slot = 0; slot < lengths.Length; slot++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(4 + 4 * slot), lengths[slot]);
            if (lengths[slot] <= 0) continue;
            copy(slot, raw.AsSpan(at, lengths[slot]));
            at += lengths[slot];
        }
        return raw;
    }

    private void CloseSlot()
    {
        if (_openSlot < 0) return;
        _writer.Flush();
        _lengths[_openSlot] = (int)_data.Length - _offsets[_openSlot];
        _openSlot = -1;
    }
}
