namespace Hi.Common.FileLines
{
    /// <summary>A place in a set of program files: the file's index and the line's index in it.</summary>
    public interface IFileLineIndex
    {
        int FileIndex { get; }
        int LineIndex { get; }
    }

    /// <summary>A copy of a file and line index.</summary>
    public class FileLineIndex : IFileLineIndex
    {
        public FileLineIndex(int fileIndex, int lineIndex)
        {
            FileIndex = fileIndex;
            LineIndex = lineIndex;
        }

        public FileLineIndex(IFileLineIndex src) : this(src.FileIndex, src.LineIndex) { }

        public int FileIndex { get; set; }
        public int LineIndex { get; set; }
    }
}
