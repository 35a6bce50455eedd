/*
 * Compresses bytes with Brotli at fixed quality and window settings, and decompresses them into an
 * array of a caller-stated length. Compress writes into a per-instance buffer that persists
 * between calls, while the static Decompress lets the caller supply an array to reuse and rejects
 * a wrong format version, a negative length or a size mismatch.
 */
using System;
using System.IO;
using System.IO.Compression;
using App.Resources;

namespace Analysis;

/// <summary>
/// Brotli による単発の圧縮・解凍。圧縮用バッファはインスタンス内で再利用する。
/// </summary>
internal sealed class BrotliCodec
{
    /// <summary>受理する形式バージョン。</summary>
    public const int FormatVersion = 1;

    /// <summary>Brotli 圧縮水準。</summary>
    public const int CompressionQuality = 5;

    /// <summary>Brotli のウィンドウサイズ (ビット数)。</summary>
    public const int WindowBits = 22;

    /// <summary>
    /// データを圧縮する。戻り値は内部バッファを指すため、次の圧縮呼び出しまでに使うこと。
    /// </summary>
    /// <exception cref="InvalidOperationException">圧縮に失敗したなら。</exception>
    public ReadOnlySpan<byte> Compress(ReadOnlySpan<byte> data)
    {
        // Sizing the buffer to the worst-case compressed length lets TryCompress fit any output
        // for this input size.
        int maxLength = BrotliEncoder.GetMaxCompressedLength(data.Length);
        if (_buffer.Length < maxLength)
        {
            // Growth at least doubles the buffer so slowly rising input sizes don't reallocate
            // every call; e.g. a 100-byte buffer facing a 150-byte bound becomes 200 bytes, while
            // an empty buffer becomes exactly the bound.
            _buffer = new byte[Math.Max(maxLength, _buffer.Length * 2)];
        }

        if (!BrotliEncoder.TryCompress(data, _buffer, out int written, CompressionQuality, WindowBits))
        {
            throw new InvalidOperationException(
                $"{ala.atx.aI()}{data.Length}{ala.atx.ai()}");
        }

        // The span aliases _buffer, so the next Compress call on this instance overwrites it.
        return _buffer.AsSpan(0, written);
    }

    /// <summary>
    /// 圧縮データを解凍する。<paramref name="buffer"/> が十分な長さなら再利用する。
    /// </summary>
    /// <param name="formatVersion">データの形式バージョン。</param>
    /// <param name="compressed">圧縮データ。</param>
    /// <param name="uncompressedLength">期待する解凍後の長さ。</param>
    /// <param name="buffer">再利用するバッファ。null 可。</param>
    /// <param name="context">例外メッセージの先頭に付ける文脈。</param>
    /// <exception cref="InvalidDataException">形式バージョン・長さが不正、または解凍に失敗したなら。</exception>
    public static byte[] Decompress(int formatVersion, ReadOnlySpan<byte> compressed, int uncompressedLength, byte[] buffer, string context)
    {
        if (formatVersion != FormatVersion)
        {
            throw new InvalidDataException(
                $"{context}{ala.atx.aJ()}{formatVersion}{ala.atx.aj()}{FormatVersion}{ala.atx.aK()}");
        }

        if (uncompressedLength < 0)
        {
            throw new InvalidDataException(
                $"{context}{ala.atx.ak()}{uncompressedLength}{ala.atx.aL()}");
        }

        // A reused array may be longer than uncompressedLength; only its first uncompressedLength
        // bytes hold the result, so callers must keep that length themselves.
        byte[] result = buffer != null && buffer.Length >= uncompressedLength ? buffer : new byte[uncompressedLength];
        // The destination is sliced to exactly the expected length, and a short decode is also
        // rejected, so success means that length was filled exactly.
        if (!BrotliDecoder.TryDecompress(compressed, result.AsSpan(0, uncompressedLength), out int written)
            || written != uncompressedLength)
        {
            throw new InvalidDataException(
                $"{context}{ala.atx.al()}{uncompressedLength}{ala.atx.aL()}");
        }

        return result;
    }

    /// <summary>
    /// Starts empty and only ever grows.
    /// </summary>
    private byte[] _buffer = Array.Empty<byte>();
}
