using System;
using System.Text;
using Hi.NcParsers;
using Hi.NcParsers.Syntaxs;

namespace Hi.MachiningSteps
{
    /// <summary>The stored form of one executed syntax piece: its sentence and, when present, its compact JSON.</summary>
    public sealed class SyntaxPieceRecord
    {
        /// <summary>
        /// HasJson is stored apart from the bytes, since empty memory alone cannot tell a null Json
        /// from one that encodes to no bytes.
        /// </summary>
        public SyntaxPieceRecord(SentenceSnapshot sentence, ReadOnlyMemory<byte> compactUtf8Json, bool hasJson)
        {
            Sentence = sentence ?? throw new ArgumentNullException(nameof(sentence));
            CompactUtf8Json = compactUtf8Json;
            HasJson = hasJson;
        }

        public SentenceSnapshot Sentence { get; }
        public ReadOnlyMemory<byte> CompactUtf8Json { get; }
        public bool HasJson { get; }

        /// <summary>
        /// A null piece throws. A null Json gives empty memory with HasJson false.
        /// </summary>
        public static SyntaxPieceRecord Of(SyntaxPiece piece)
        {
            ArgumentNullException.ThrowIfNull(piece);
            bool hasJson = piece.Json != null;
            return new SyntaxPieceRecord(SentenceSnapshot.Of(piece), hasJson ? Encoding.UTF8.GetBytes(piece.Json) : ReadOnlyMemory<byte>.Empty, hasJson);
        }
    }
}
