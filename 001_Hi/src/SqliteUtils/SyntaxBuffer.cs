using System;
using System.IO;

namespace Hi.SqliteUtils;

/// <summary>
/// Collects syntax piece payloads into chunks of at most a piece count and a raw byte size. Each record:
/// piece id, snapshot length and JSON length (int32 each), then the snapshot and JSON bytes.
/// <see cref="SourceFileChunk"/> reads this layout.
/// </summary>
internal sealed class SyntaxBuffer
{
    private const int RecordHeaderBytes = 12;
    private readonly ChunkSink _sink;
    private readonly int _piecesPerChunk;
    private readonly int _maxRawBytes;
    private readonly MemoryStream _data = new();
    private readonly BinaryWriter _writer;
    private int _chunkKey;
    private int _firstSparseId;
    private int _nextSparseId;
    private int _count;

    public SyntaxBuffer(ChunkSink sink, int piecesPerChunk, int maxRawBytes)
    {
        _sink = sink;
        _piecesPerChunk = piecesPerChunk;
        _maxRawBytes = maxRawBytes;
        _writer = new BinaryWriter(_data);
    }

    /// <summary>Flushes first when a record of <paramref name="payloadBytes"/> would not fit the current chunk.</summary>
    public void Reserve(int payloadBytes)
    {
        if (_count > 0 && (_count >= _piecesPerChunk || _data.Length + RecordHeaderBytes + payloadBytes > _maxRawBytes))
            Flush();
    }

    /// <summary>The chunk key and the run-wide sparse id the next record takes.</summary>
    public void NextSlot(out int sparseKey, out int sparseId)
    {
        sparseKey = _chunkKey;
        sparseId = _nextSparseId;
    }

    public void Add(int pieceId, ReadOnlySpan<byte> snapshot, ReadOnlySpan<byte> json)
    {
        if (_count == 0) _firstSparseId = _nextSparseId;
        _writer.Write(pieceId);
        _writer.Write(snapshot.Length);
        _writer.Write(json.Length);
        _writer.Write(snapshot);
        _writer.Write(json);
        _nextSparseId++;
        _count++;
    }

    public void Flush()
    {
        if (_count == 0) return;
        _writer.Flush();
        _sink(_chunkKey, _firstSparseId, _count, _data.GetBuffer().AsSpan(0, (int)_data.Length));
        _data.SetLength(0);
        _count = 0;
        _chunkKey++;
    }
}
