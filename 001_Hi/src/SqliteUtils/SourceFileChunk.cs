using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Analysis;
using Hi.NcParsers;

namespace Hi.SqliteUtils;

/// <summary>One decoded chunk of syntax pieces in the layout <see cref="SyntaxBuffer"/> writes.</summary>
internal sealed class SourceFileChunk
{
    /// <summary>
    /// Offsets and lengths index into Value: the snapshot bytes, then the JSON bytes right after.
    /// </summary>
    private readonly Dictionary<int, (int Snapshot, int SnapshotLength, int Json, int JsonLength)> _records;

    private SourceFileChunk(int chunkKey, byte[] value, Dictionary<int, (int, int, int, int)> records)
    {
        ChunkKey = chunkKey;
        Value = value;
        _records = records;
    }

    public int ChunkKey { get; }

    /// <summary>The raw chunk; the array may be longer than the chunk.</summary>
    public byte[] Value { get; }

    public static SourceFileChunk Create(int chunkKey, int rawLength, int codec, ReadOnlySpan<byte> payload, byte[]? buffer)
    {
        string context = $"syntax chunk {chunkKey}: ";
        // The decompressed array may be a reused, longer buffer, so parsing stops at rawLength,
        // not Value.Length.
        byte[] value = BrotliCodec.Decompress(codec, payload, rawLength, buffer, context);
        var records = new Dictionary<int, (int, int, int, int)>();
        for (int at = 0; at < rawLength;)
        {
            // Each record starts with three int32 values: piece id, snapshot length, JSON length.
            if (rawLength - at < 12) throw new InvalidDataException($"{context}record header at {at} is cut short.");
            int pieceId = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(at));
            int snapshotLength = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(at + 4));
            int jsonLength = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(at + 8));
            int snapshot = at + 12;
            // The long sum keeps two large lengths from overflowing int and passing the bound
            // check.
            if (snapshotLength < 0 || jsonLength < 0 || (long)snapshot + snapshotLength + jsonLength > rawLength)
                throw new InvalidDataException($"{context}record of piece {pieceId} runs past {rawLength} bytes.");
            // A repeated piece id keeps the later record.
            records[pieceId] = (snapshot, snapshotLength, snapshot + snapshotLength, jsonLength);
            // The next record starts right after this record's JSON; a chunk that ends exactly at
            // rawLength ends the loop.
            at = snapshot + snapshotLength + jsonLength;
        }
        return new SourceFileChunk(chunkKey, value, records);
    }

    /// <summary>The sentence of <paramref name="pieceId"/>; null when the chunk does not hold the piece.</summary>
    public SentenceSnapshot? ReadSentence(int pieceId, int lineIndex, int columnBase, Func<string, string> internPath)
    {
        if (!_records.TryGetValue(pieceId, out var record)) return null;
        // The stream exposes only this snapshot's bytes, read-only, so the reader cannot run into
        // the next record.
        using var stream = new MemoryStream(Value, record.Snapshot, record.SnapshotLength, false);
        using var reader = new BinaryReader(stream);
        return SentenceSnapshot.ReadBin(reader, internPath);
    }

    /// <summary>A copy of the JSON bytes of <paramref name="pieceId"/> (<paramref name="jsonLength"/> stored bytes); empty when absent.</summary>
    public byte[] ReadTail(int pieceId, int lineIndex, int columnBase, int jsonLength)
    {
        if (!_records.TryGetValue(pieceId, out var record)) return Array.Empty<byte>();
        // A stored length that differs from the row's length throws instead of returning bytes the
        // row does not describe.
        if (jsonLength != record.JsonLength)
            throw new InvalidDataException($"syntax chunk {ChunkKey}: piece {pieceId} holds {record.JsonLength} JSON bytes, its row says {jsonLength}.");
        return Value.AsSpan(record.Json, record.JsonLength).ToArray();
    }
}
