/*
 * Takes a cross-process lock by opening a file exclusively, retrying on sharing or lock violations
 * until a deadline; disposing the returned stream releases it.
 */
namespace Hi.RalroTraKits.Cloud;

/// <summary>序列化同机多进程的 usage 文件读写。带退避与短超时，不吞异常。</summary>
public static class UsageLock
{
    public const int RetryMinMs = 20;
    public const int RetryMaxMs = 60;

    // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION（Win32 → HRESULT）
    public const int SharingViolation = unchecked((int)0x80070020);
    public const int LockViolation = unchecked((int)0x80070021);

    /// <summary>独占打开锁文件。<paramref name="cancellationToken"/> 仅用于主动短路，不影响既有 wait 语义。</summary>
    public static FileStream Take(string path, TimeSpan wait, CancellationToken cancellationToken = default)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // A monotonic deadline; with a zero wait, one failed open throws at once.
        var deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes other opens fail until this stream is disposed.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1);
            }
            catch (IOException ex) when (ex.HResult is SharingViolation or LockViolation)
            {
                if (Environment.TickCount64 >= deadline)
                    throw new IOException(
                        $"遥测锁忙（{Path.GetFileName(path)}）：等待 {wait.TotalMilliseconds:F0}ms 超时",
                        SharingViolation);
                // Jitter of 20 to 60 ms inclusive keeps competing processes from retrying in step.
                Thread.Sleep(Random.Shared.Next(RetryMinMs, RetryMaxMs + 1));
            }
        }
    }
}
