using System;
using System.Buffers.Binary;
using System.IO;

namespace Hi.SqliteUtils;

/// <summary>Receives one finished chunk: its key, first record index, record count and raw (uncompressed) bytes.</summary>
internal delegate void ChunkSink(int chunkKey, int firstIndex, int recordCount, ReadOnlySpan<byte> raw);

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
            int total = 4 + 4 * Slots;
            int first = -1;
            for (int slot = 0; slot < Slots; slot++)
            {
                if (_lengths[slot] < 0) continue;
                if (first < 0) first = _chunkKey * Slots + slot;
                total += _lengths[slot];
            }
            byte[] raw = new byte[total];
            BinaryPrimitives.WriteInt32LittleEndian(raw, Slots);
            int at = 4 + 4 * Slots;
            for (int slot = 0; slot < Slots; slot++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(4 + 4 * slot), _lengths[slot]);
                if (_lengths[slot] <= 0) continue;
                data.AsSpan(_offsets[slot], _lengths[slot]).CopyTo(raw.AsSpan(at));
                at += _lengths[slot];
            }
            _sink(_chunkKey, first, _count, raw);
        }
        _data.SetLength(0);
        Array.Fill(_lengths, -1);
        _count = 0;
        _chunkKey = -1;
    }

    private void CloseSlot()
    {
        if (_openSlot < 0) return;
        _writer.Flush();
        _lengths[_openSlot] = (int)_data.Length - _offsets[_openSlot];
        _openSlot = -1;
    }
}
