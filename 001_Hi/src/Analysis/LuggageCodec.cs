/*
 * Converts two byte layouts between a raw form and a zlib-compressed form, and reads them into
 * objects through BinIoUtil. Luggage buffers have an 8-byte header, an int at offset 0 and a step
 * count at offset 4, followed by 72-byte records. Substraction buffers have a 13-byte header
 * followed by a count at offset 13. In both layouts, a negated count marks the compressed form,
 * and readers test that sign to decide whether to decompress. Before allocating, decompression
 * bounds the claimed output size against the compressed length.
 */
using System;

namespace Analysis
{
    internal static class LuggageCodec
    {
        public const int HeaderSize = 8;
        public const int RecordSize = 72;
        public const int MinCompressibleSize = 4096;
        public const int SubstractionHeaderSize = 13;
        /// <summary>
        /// The compressed substraction prefix is the 13-byte header, the negated count (4 bytes)
        /// and the original payload length (4 bytes), giving 13 + 4 + 4 = 21.
        /// </summary>
        public const int SubstractionMinSize = 21;
        public const int MaxStepCount = 1048576;
        /// <summary>
        /// Bounds how many uncompressed bytes a header may claim per compressed byte, so a forged
        /// count cannot force a huge allocation.
        /// </summary>
        private const int MaxCompressionRatio = 1032;

        /// <summary>
        /// A null input returns null. When the brief is no-cut and every record is zero, only the
        /// 8-byte header is returned, which ReadLuggageFromBytes turns back into a NoCut luggage.
        /// Every other input goes to CompressRecords.
        /// </summary>
        public static byte[] CompressLuggage(byte[] data, Hi.MillingForces.MillingForceBrief brief)
        {
            if (data == null)
            {
                return null;
            }
            if (brief != null && brief.IsNoCut && HasZeroedRecords(data))
            {
                return data.AsSpan(0, HeaderSize).ToArray();
            }
            return CompressRecords(data);
        }

        private static byte[] CompressRecords(byte[] data)
        {
            // Small buffers are returned as the same instance, uncompressed.
            if (data.Length < MinCompressibleSize)
            {
                return data;
            }
            int stepCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
            // The length must match the layout exactly. The product is computed in long so a large
            // count cannot overflow int. For example, count 100 needs 8 + 7200 = 7208 bytes.
            if (stepCount <= 0 || data.Length != HeaderSize + (long)RecordSize * stepCount)
            {
                return data;
            }
            using System.IO.MemoryStream stream = new();
            stream.Write(data, 0, 4);
            System.Span<byte> countBytes = stackalloc byte[4];
            // Requiring a positive count above ensures the negation neither overflows nor yields
            // zero. The negative value is what IsNoCutPayload detects.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(countBytes, -stepCount);
            stream.Write(countBytes);
            // The zlib stream is disposed inside this block so its final block is flushed before
            // Length is read. leaveOpen keeps the MemoryStream usable after that disposal.
            using (System.IO.Compression.ZLibStream zlib = new(stream, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            {
                zlib.Write(data, HeaderSize, data.Length - HeaderSize);
            }
            // The compressed form is kept only if it saves at least a quarter of the input. For
            // 7208 bytes, the output must be at most 7208 − 1802 = 5406 bytes.
            return stream.Length <= data.Length - (data.Length / 4) ? stream.ToArray() : data;
        }

        /// <summary>
        /// Returns true for any buffer longer than the header whose count at offset 4 is negative,
        /// which is the form CompressRecords writes.
        /// </summary>
        public static bool IsNoCutPayload(System.ReadOnlySpan<byte> data)
        {
            return data.Length > HeaderSize && System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[4..]) < 0;
        }

        public static byte[] DecompressLuggage(byte[] data)
        {
            System.ArgumentNullException.ThrowIfNull(data, App.Resources.StringTable.DataArgumentName());
            int compressedLength = data.Length - HeaderSize;
            // The count is negated in long so that int.MinValue does not overflow. A buffer of 8
            // bytes or fewer yields 0, which is rejected below.
            long stepCount = compressedLength > 0 ? -(long)System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)) : 0;
            long recordBytes = RecordSize * stepCount;
            // For example, 100 compressed bytes allow at most 1032 × 100 + 64 = 103264 record
            // bytes, which is 1434 steps.
            if (stepCount <= 0 || stepCount > MaxStepCount || recordBytes > MaxCompressionRatio * (long)compressedLength + 64)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.InvalidStepCountPrefix()}{stepCount}{App.Resources.StringTable.CompressedLengthInfix()}{compressedLength}{App.Resources.StringTable.CompressedLengthSuffix()}");
            }
            // At most 1048576 × 72 = 75497472 record bytes pass the check above, so the int casts
            // below keep the value.
            byte[] result = new byte[HeaderSize + recordBytes];
            data.AsSpan(0, 4).CopyTo(result);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(4), (int)stepCount);
            using System.IO.Compression.ZLibStream zlib = new(new System.IO.MemoryStream(data, HeaderSize, compressedLength, writable: false), System.IO.Compression.CompressionMode.Decompress);
            try
            {
                // ReadExactly throws EndOfStreamException when the stream ends early. That
                // exception is rewrapped here as InvalidDataException.
                zlib.ReadExactly(result, HeaderSize, (int)recordBytes);
            }
            catch (System.IO.EndOfStreamException ex)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.TruncatedLuggagePrefix()}{recordBytes}{App.Resources.StringTable.ByteCountSuffix()}", ex);
            }
            // Any extra decompressed byte means the header count and the stream disagree.
            if (zlib.ReadByte() != -1)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.TrailingLuggagePrefix()}{recordBytes}{App.Resources.StringTable.ByteCountSuffix()}");
            }
            return result;
        }

        /// <summary>
        /// Returns true only for a well-formed uncompressed buffer whose records are all zero. A
        /// count of 0 on exactly 8 bytes also returns true, because the record span is empty.
        /// </summary>
        public static bool HasZeroedRecords(System.ReadOnlySpan<byte> data)
        {
            if (data.Length < HeaderSize)
            {
                return false;
            }
            int stepCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
            if (stepCount < 0 || data.Length != HeaderSize + (long)RecordSize * stepCount)
            {
                return false;
            }
            return !data[HeaderSize..].ContainsAnyExcept((byte)0);
        }

        public static bool IsHeaderOnly(System.ReadOnlySpan<byte> data)
        {
            return data.Length == HeaderSize;
        }

        public static Hi.MillingForces.MillingForceLuggage ReadLuggageFromBytes(byte[] data)
        {
            System.ArgumentNullException.ThrowIfNull(data, App.Resources.StringTable.DataArgumentName());

            // The 8-byte form written by CompressLuggage carries the step index at offset 0 and
            // the step count at offset 4.
            if (IsHeaderOnly(data))
            {
                int headerStepCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
                if (headerStepCount < 0 || headerStepCount > MaxStepCount)
                {
                    throw new System.IO.InvalidDataException($"{App.Resources.StringTable.InvalidHeaderStepCountPrefix()}{headerStepCount}");
                }
                Hi.MillingForces.MillingForceLuggage no_cut_obj = Hi.MillingForces.MillingForceLuggage.NoCut(headerStepCount);
                no_cut_obj.StepIndex = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data);
                return no_cut_obj;
            }

            if (IsNoCutPayload(data))
            {
                return Hi.Common.BinIoUtil.GetWithReader(reader => new Hi.MillingForces.MillingForceLuggage(reader), DecompressLuggage(data));
            }

            // Buffers shorter than the header get −1 here and are rejected.
            int stepCount = data.Length > HeaderSize ? System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)) : -1;
            if (stepCount < 0 || data.Length != HeaderSize + (long)RecordSize * stepCount)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.InvalidLuggageLengthPrefix()}{data.Length}{App.Resources.StringTable.StepCountInfix()}{stepCount}{App.Resources.StringTable.InvalidLuggageLengthSuffix()}");
            }

            return Hi.Common.BinIoUtil.GetWithReader(reader => new Hi.MillingForces.MillingForceLuggage(reader), data);
        }

        /// <summary>
        /// Each call allocates its own MemoryStream. The work is done by CompressLuggageInto, which
        /// handles the substraction layout, not the luggage layout.
        /// </summary>
        public static byte[] CompressLuggageCopy(byte[] data)
        {
            using System.IO.MemoryStream buffer = new();
            return CompressLuggageInto(data, buffer);
        }

        /// <summary>
        /// The caller's stream is cleared with SetLength(0), and the result is copied out with
        /// ToArray, so the same buffer can be reused across calls. Input is returned unchanged when
        /// it is null, is 17 bytes or shorter, has a zero byte 4, or has a non-positive count.
        /// </summary>
        public static byte[] CompressLuggageInto(byte[] data, System.IO.MemoryStream buffer)
        {
            System.ArgumentNullException.ThrowIfNull(buffer, App.Resources.StringTable.BufferArgumentName());
            if (data == null || data.Length <= SubstractionHeaderSize + 4 || data[4] == 0)
            {
                return data;
            }
            int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(SubstractionHeaderSize));
            if (count <= 0)
            {
                return data;
            }
            int payloadLength = data.Length - (SubstractionHeaderSize + 4);
            System.IO.MemoryStream stream = buffer;
            stream.SetLength(0);
            stream.Write(data, 0, SubstractionHeaderSize);
            System.Span<byte> lengthBytes = stackalloc byte[8];
            // The original payload length is stored after the negated count so that decompression
            // can size its array exactly.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, -count);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(lengthBytes[4..], payloadLength);
            stream.Write(lengthBytes);
            using (System.IO.Compression.ZLibStream zlib = new(stream, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            {
                zlib.Write(data, SubstractionHeaderSize + 4, payloadLength);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// The double occupies bytes 5 through 12, which fills out the 13-byte header.
        /// </summary>
        public static double ReadLeadingDouble(System.ReadOnlySpan<byte> data)
        {
            if (data.Length < SubstractionHeaderSize)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.ShortBufferPrefix()}{data.Length}{App.Resources.StringTable.MinimumLengthInfix()}{SubstractionHeaderSize}{App.Resources.StringTable.ShortBufferSuffix()}");
            }
            return System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(data[5..]);
        }

        /// <summary>
        /// A nonzero byte 4 together with a negative count at offset 13 identifies the output of
        /// CompressLuggageInto.
        /// </summary>
        public static bool IsSubstractionPayload(System.ReadOnlySpan<byte> data)
        {
            return data.Length >= SubstractionMinSize && data[4] != 0 && System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data[SubstractionHeaderSize..]) < 0;
        }

        public static Hi.Cbtr.Substraction ReadSubstraction(byte[] data)
        {
            System.ArgumentNullException.ThrowIfNull(data, App.Resources.StringTable.DataArgumentName());
            // Uncompressed input is handed to the Substraction constructor as is.
            return Hi.Common.BinIoUtil.GetWithReader(reader => new Hi.Cbtr.Substraction(reader), IsSubstractionPayload(data) ? DecompressSubstractionPayload(data) : data);
        }

        public static byte[] DecompressSubstractionPayload(byte[] data)
        {
            System.ArgumentNullException.ThrowIfNull(data, App.Resources.StringTable.DataArgumentName());
            if (data.Length < SubstractionMinSize)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.ShortSubstractionPrefix()}{data.Length}{App.Resources.StringTable.MinimumLengthInfix()}{SubstractionMinSize}{App.Resources.StringTable.ShortSubstractionSuffix()}");
            }
            long count = -(long)System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(SubstractionHeaderSize));
            int payloadLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(SubstractionHeaderSize + 4));
            int compressedLength = data.Length - SubstractionMinSize;
            // The count must be positive and fit in int, and the payload must hold at least 4
            // bytes per counted item. The payload must also respect the ratio bound, and the
            // result array must not exceed Array.MaxLength.
            if (count <= 0 || count > int.MaxValue || payloadLength < 4 * count || payloadLength > MaxCompressionRatio * (long)compressedLength + 64 || payloadLength > Array.MaxLength - (SubstractionHeaderSize + 4))
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.InvalidSubstractionHeaderPrefix()}{count}{App.Resources.StringTable.UncompressedLengthInfix()}{payloadLength}{App.Resources.StringTable.CompressedLengthInfix()}{compressedLength}{App.Resources.StringTable.CompressedLengthSuffix()}");
            }
            byte[] result = new byte[SubstractionHeaderSize + 4 + payloadLength];
            data.AsSpan(0, SubstractionHeaderSize).CopyTo(result);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(SubstractionHeaderSize), (int)count);
            using System.IO.Compression.ZLibStream zlib = new(new System.IO.MemoryStream(data, SubstractionMinSize, compressedLength, writable: false), System.IO.Compression.CompressionMode.Decompress);
            // A truncated stream is not caught here, so it surfaces as EndOfStreamException rather
            // than InvalidDataException.
            zlib.ReadExactly(result, SubstractionHeaderSize + 4, payloadLength);
            if (zlib.ReadByte() != -1)
            {
                throw new System.IO.InvalidDataException($"{App.Resources.StringTable.TrailingSubstractionPrefix()}{payloadLength}{App.Resources.StringTable.TrailingSubstractionSuffix()}");
            }
            return result;
        }
    }
}
