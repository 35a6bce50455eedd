/*
 * File helpers for JSON and text records. Reads open with ReadWrite and Delete sharing and report
 * a missing file or folder as null. Writes build a uniquely named temporary file next to the
 * target and move it over the target, retrying while the target is briefly held. ReplaceLocked is
 * shared by all calls and makes only the first retry in the process get logged.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits.Cloud;

public static class CloudFiles
{
    public const int MoveAttempts = 5;
    public const int MoveBackoffMs = 25;

    private static int ReplaceLocked;

    public static bool Exists(string path) => File.Exists(path);

    public static string ReadText(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        { // 与 FileNotFound 同语义 -> null（调用方要靠 null 判定不存在）
            return null;
        }
    }

    /// <summary>
    /// A missing file and unparseable JSON both return null, so callers cannot tell them apart;
    /// read errors other than not-found still throw.
    /// </summary>
    public static T ReadJson<T>(string path, ILogger log) where T : class
    {
        var text = ReadText(path);
        if (text == null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(text, CloudJson.File);
        }
        catch (JsonException ex)
        {
            // 只记路径与异常消息，不记文件内容
            log?.LogWarning("忽略损坏的账本文件 {Path}：{Message}", path, ex.Message);
            return null;
        }
    }

    public static void WriteJson(string path, object value, ILogger log)
    {
        // Serializing by the runtime type keeps any properties a derived type adds.
        Replace(path, JsonSerializer.SerializeToUtf8Bytes(value,
            value.GetType(), CloudJson.File), log);
    }

    public static void WriteText(string path, string text, ILogger log)
    {
        // Writes UTF-8 without a byte order mark, and null text writes an empty file.
        Replace(path, new UTF8Encoding(false).GetBytes(text ?? string.Empty), log);
    }

    public static bool TryDelete(string path, ILogger log)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            // A missing folder means there is nothing to delete, so it counts as success.
            return true;
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException)
        {
            log?.LogWarning("清理 {Path} 失败（下次重试）：{Message}", path, ex.Message);
            return false;
        }
    }

    public static DateTime? Stamp(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? info.LastWriteTimeUtc : null;
    }

    private static void Replace(string path, byte[] bytes, ILogger log)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(tmp, bytes);

        // Makes up to MoveAttempts tries, with waits growing linearly through 25, 50, 75 and then
        // 100 ms before the fifth and last try.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                File.Move(tmp, path, true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or
                UnauthorizedAccessException) && attempt < MoveAttempts)
            { // 目标被短暂持有 -> 退避重试；全部失败才上抛
                if (Interlocked.Exchange(ref ReplaceLocked, 1) == 0)
                {
                    log?.LogInformation("原子替换 {Path} 暂被持有，已退避重试：{Message}",
                        path, ex.Message);
                }

                Thread.Sleep(MoveBackoffMs * attempt);
            }
            catch
            {
                // Reached on the fifth failure, where the filter no longer matches, or on any
                // other exception; the temporary file is removed before rethrowing.
                TryDelete(tmp, null);
                throw;
            }
        }
    }
}
