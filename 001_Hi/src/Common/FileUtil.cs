namespace Hi.Common;

public static class FileUtil
{
    public static bool FileExists(this string path) => File.Exists(path);

    /// <summary>Creates the file, empty, and its directory, where the file does not exist yet.</summary>
    public static void CreateWithDirectoryIfNotExisted(string filePath)
    {
        if (File.Exists(filePath))
            return;
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        File.Create(filePath).Dispose();
    }
}
