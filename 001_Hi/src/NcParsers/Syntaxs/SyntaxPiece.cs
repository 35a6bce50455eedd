namespace Hi.NcParsers.Syntaxs
{
    /// <summary>One executed piece of NC syntax: a sentence of a program file and its parsed form.</summary>
    public class SyntaxPiece
    {
        /// <summary>Index of the sentence in the run.</summary>
        public int SentenceIndex { get; set; }
        /// <summary>Path of the program file; null when the piece came from no file.</summary>
        public string FilePath { get; set; }
        /// <summary>Index of the program file; negative when the piece came from no file.</summary>
        public int FileIndex { get; set; } = -1;
        /// <summary>Index of the line in the program file.</summary>
        public int LineIndex { get; set; } = -1;
        /// <summary>The block text as written in the program.</summary>
        public string BlockText { get; set; }
        /// <summary>The parsed form as compact JSON; null when none.</summary>
        public string Json { get; set; }
        /// <summary>True once the piece no longer changes.</summary>
        public bool IsFrozen { get; set; }
    }
}
