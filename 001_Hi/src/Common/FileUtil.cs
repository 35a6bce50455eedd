namespace Hi.Common;

public static class FileUtil
{
    public static bool FileExists(this string path) => File.Exists(path);
}
