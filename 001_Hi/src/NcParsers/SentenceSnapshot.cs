using System;
using System.IO;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers
{
    /// <summary>An unchanging copy of where a sentence stands and what it says.</summary>
    public sealed class SentenceSnapshot
    {
        public SentenceSnapshot(int sentenceIndex, string filePath, int fileIndex, int lineIndex, string blockText)
        {
            SentenceIndex = sentenceIndex;
            FilePath = filePath;
            FileIndex = fileIndex;
            LineIndex = lineIndex;
            BlockText = blockText;
        }

        public int SentenceIndex { get; }
        public string FilePath { get; }
        /// <summary>Negative when the sentence came from no file.</summary>
        public int FileIndex { get; }
        public int LineIndex { get; }
        public string BlockText { get; }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SyntaxPiece, SentenceSnapshot> OfPiece = new();

        /// <summary>The snapshot of <paramref name="piece"/>: the same instance for the same piece, so a
        /// step that carries it and the recorder that anchors steps by it agree.</summary>
        public static SentenceSnapshot Of(SyntaxPiece piece)
        {
            ArgumentNullException.ThrowIfNull(piece);
            return OfPiece.GetValue(piece, p => new SentenceSnapshot(p.SentenceIndex, p.FilePath, p.FileIndex, p.LineIndex, p.BlockText));
        }

        public bool TryGetFileLineIndex(out int fileIndex, out int lineIndex)
        {
            fileIndex = FileIndex;
            lineIndex = LineIndex;
            return FileIndex >= 0 && LineIndex >= 0;
        }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(SentenceIndex);
            writer.Write(FileIndex);
            writer.Write(LineIndex);
            WriteText(writer, FilePath);
            WriteText(writer, BlockText);
        }

        /// <summary>Reads what <see cref="WriteBin"/> wrote; <paramref name="internPath"/> (optional) shares equal path strings.</summary>
        public static SentenceSnapshot ReadBin(BinaryReader reader, Func<string, string> internPath = null)
        {
            int sentenceIndex = reader.ReadInt32();
            int fileIndex = reader.ReadInt32();
            int lineIndex = reader.ReadInt32();
            string filePath = ReadText(reader);
            if (filePath != null && internPath != null) filePath = internPath(filePath);
            return new SentenceSnapshot(sentenceIndex, filePath, fileIndex, lineIndex, ReadText(reader));
        }

        static void WriteText(BinaryWriter writer, string text)
        {
            writer.Write(text != null);
            if (text != null) writer.Write(text);
        }

        static string ReadText(BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;
    }
}
