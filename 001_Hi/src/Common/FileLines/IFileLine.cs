namespace Hi.Common.FileLines;

/// <summary>A program line with the file it stands in.</summary>
public interface IFileLine
{
    string FilePath { get; }
    string Line { get; }
}

public interface IGetFileLineIndex
{
    FileLineIndex GetFileLineIndex();
}
