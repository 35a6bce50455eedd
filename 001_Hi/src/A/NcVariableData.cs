/*
 * Loads one variable's chunk for one zoom list from an NC data file and maps zoom ids to record
 * positions inside that chunk. Create reads the chunk, checks its version byte and header lengths
 * against a fixed layout, and keeps the chunk together with the end-of-data pointer. The chunk
 * holds a 9-byte header, then 1024 little-endian int32 record offsets, then record data from byte
 * 4105. ZoomIdToRecordPtr reads the offset slot for a zoom id and turns it into a position within
 * the kept chunk.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace A;

/// <summary>NC-file-zoom-data 相当</summary>
internal sealed class NcVariableData {
    /// <summary>レコードポインタ配列の要素数。</summary>
    private const int RECORD_POINTER_ARRAY_LENGTH = 1024;
    /// <summary>チャンク内のレコードポインタ配列の開始位置。</summary>
    private const int RECORD_POINTER_BASE = 9;
    /// <summary>チャンク内のレコードデータの開始位置。</summary>
    private const int RECORD_DATA_BASE = RECORD_POINTER_BASE + RECORD_POINTER_ARRAY_LENGTH * 4;

    /// <summary>変数名。</summary>
    public readonly string VariableName;
    /// <summary>変数に使用している zoom-list-id。</summary>
    public readonly int ZoomListId;
    /// <summary>先頭の zoom-id (inclusive)</summary>
    public readonly int StartZoomId;
    /// <summary>最後 (尻尾) のレコード終了 ptr (exclusive)</summary>
    public readonly int EndOfDataPtr;
    /// <summary>読み込んだチャンク。</summary>
    public readonly byte[] _buffer;

    private NcVariableData(
        string aVariableName,
        int aZoomListId,
        int aStartZoomId,
        int aEndOfDataPtr,
        byte[] aBuffer
        ) {
        VariableName = aVariableName;
        ZoomListId = aZoomListId;
        StartZoomId = aStartZoomId;
        EndOfDataPtr = aEndOfDataPtr;
        _buffer = aBuffer;
        return;
    }

    /// <summary>
    /// Throws InvalidDataException when the end pointer, version byte or header lengths do not
    /// match the layout. The zoom list id fixes the first zoom id; for example, id 2 gives
    /// StartZoomId 2048.
    /// </summary>
    public static NcVariableData Create(
        string aVariableName,
        int aZoomListId,
        int aStartPtr,
        int aEndOfDataPtr,
        ReadOnlySpan<byte> aSource,
        byte[] aBuffer
        ) {
        // This prefix identifies the variable and zoom list in every error message thrown below.
        var vName = $"[{aVariableName}][ZLI:{aZoomListId}]";
        // An end pointer below 4105 leaves no room for the header and the pointer array.
        if (aEndOfDataPtr < RECORD_DATA_BASE) {
            var wMessage = $"{vName}: Invalid EOD-Ptr Value. NcDataFile is broken?:" +
                $" EOD-Ptr={aEndOfDataPtr}" +
                $" < RECORD_DATA_BASE({RECORD_DATA_BASE}).";
            throw new InvalidDataException(wMessage);
        }
        var vChunk = Compression.ReadZrom1ChunkOrThrow(aStartPtr, aSource, aEndOfDataPtr, aBuffer, vName);
        // 先頭要素にはデータバージョンが入っているはず。
        if (vChunk[0x0] != 1) {
            var wMessage = $"{vName}: Chunk contains unknown data version." +
                $" unknown-version={vChunk[0x0]},supported-version={(byte)1}";
            throw new InvalidDataException(wMessage);
        }
        // Header bytes 1 to 4 hold the zoom list length and bytes 5 to 8 the pointer array length,
        // both little-endian.
        var wZoomListLength = BinaryPrimitives.ReadInt32LittleEndian(vChunk.AsSpan(1));
        var wChunkLength = BinaryPrimitives.ReadInt32LittleEndian(vChunk.AsSpan(5));
        if (wChunkLength != RECORD_POINTER_ARRAY_LENGTH) {
            var wMessage = $"{vName}: Invalid internal chunk-length. NcDataFile is broken?:" +
                $" chunk-length={wChunkLength}(Fixed as={RECORD_POINTER_ARRAY_LENGTH})";
            throw new InvalidDataException(wMessage);
        }
        // Each zoom list covers 1024 zoom ids, so the stored length must equal the id times 1024.
        if (wZoomListLength != aZoomListId * RECORD_POINTER_ARRAY_LENGTH) {
            var wMessage = $"{vName}: Invalid zoom list length. NcDataFile is broken?:" +
                $" zoom-list-length={wZoomListLength}(zoom-list-count={aZoomListId}" +
                $",calculated-length={aZoomListId * RECORD_POINTER_ARRAY_LENGTH})";
            throw new InvalidDataException(wMessage);
        }
        // The validated zoom list length is stored as StartZoomId.
        return new NcVariableData(aVariableName,
            aZoomListId,
            wZoomListLength,
            aEndOfDataPtr,
            vChunk
            );
    }

    /// <summary>
    /// Returns a position within the chunk, or -1 when the slot holds -1 and the zoom id has no
    /// record.
    /// </summary>
    public int ZoomIdToRecordPtr(int aZoomId) {
        var wIndex = aZoomId - StartZoomId;
        if (wIndex < 0 || wIndex >= RECORD_POINTER_ARRAY_LENGTH) {
            throw new ArgumentOutOfRangeException(nameof(aZoomId), aZoomId,
                $"Invalid Zoom-Id. Variable-Name={VariableName},Zoom-List-Id={ZoomListId}");
        }
        // For example, StartZoomId 2048 and zoom id 2050 give index 2, so the offset is read at
        // byte 9 + 2 * 4 = 17.
        var wRecordOffset = BinaryPrimitives.ReadInt32LittleEndian(
            _buffer.AsSpan(RECORD_POINTER_BASE + wIndex * 4));
        if (wRecordOffset == -1) {
            return -1;
        }
        // Offsets are relative to the record data start and must point before the end pointer.
        if (wRecordOffset < 0 || wRecordOffset >= EndOfDataPtr - RECORD_DATA_BASE) {
            var wMessage = $"Invalid record chunk-length. NcDataFile is broken?:" +
                $" Variable-Name={VariableName},Zoom-List-Id={ZoomListId}," +
                $" zoom-id={aZoomId}, record-chunk-length={wRecordOffset}" +
                $"(EOD-ptr - RECORD_DATA_BASE = {EndOfDataPtr - RECORD_DATA_BASE})";
            throw new InvalidDataException(wMessage);
        }
        // For example, an offset of 100 returns 4205.
        return RECORD_DATA_BASE + wRecordOffset;
    }
}
