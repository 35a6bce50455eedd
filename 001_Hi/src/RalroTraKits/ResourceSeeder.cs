/*
 * Copies default resource files shipped beside the application into a configurable runtime
 * resource directory, once per resource version. Seed wraps SeedCore so that no failure can stop
 * startup. SeedCore reads a version from an assembly's file version and compares it with a stamp
 * file in the target directory. On a mismatch it copies or overwrites marked files, syncs marked
 * folders file by file, removes unmarked duplicates, and deletes marked entries the package no
 * longer has. It writes the stamp last. Every write and delete goes through small wrappers that
 * use plain System.IO when PathPolicy.Current is unrestricted and the policy's confirmed-path
 * calls when it is restricted.
 */
using System.Diagnostics;
using System.Text;
using Hi.Common;
using Hi.Common.PathUtils;
using Microsoft.Extensions.Logging;

namespace Hi.RalroTraKits;

public static partial class ResourceSeeder
{
    /// <summary>
    /// Name of the stamp file kept in the target directory; it holds the version of the last
    /// completed seed.
    /// </summary>
    public const string VersionStampFileName = ".ralrotra-resource-version";
    /// <summary>
    /// Assembly in the application base directory whose file version is the seed version.
    /// </summary>
    public const string ResourceAssemblyFileName = "RalroTra-Resource.dll";

    /// <summary>
    /// Entry point at startup; a null logger silences all messages but changes no behaviour.
    /// </summary>
    public static void Seed(string adminResourceDirectory, ILogger? logger)
    {
        try
        {
            // Any exception escaping the seed is logged as a warning and swallowed, so startup
            // proceeds even with a half-seeded directory.
            SeedCore(adminResourceDirectory, logger);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "斜红资源种子处理出现异常；继续启动。");
        }
    }

    /// <summary>
    /// Order matters: early exits, then file copies, then folder sync, then pruning, then the
    /// stamp. A run that throws before the stamp is written repeats on the next startup.
    /// </summary>
    private static void SeedCore(string adminResourceDirectory, ILogger? logger)
    {
        // The policy is read once here, but the helpers below read PathPolicy.Current again on
        // each call.
        var policy = PathPolicy.Current;

        if (string.IsNullOrWhiteSpace(adminResourceDirectory))
        {
            logger?.LogWarning("ASPNETCORE_ADMIN_RESOURCES 未设置；跳过斜红资源种子处理。");
            return;
        }

        // The package snapshot is the marker folder under the application base directory, not the
        // configured directory.
        var admin = Path.Combine(AppContext.BaseDirectory, ResourceDefaultMarker.FolderName);
        if (!Directory.Exists(admin))
        {
            logger?.LogWarning("默认资源目录不存在：{Path}；跳过斜红资源种子处理。", admin);
            return;
        }

        // Normalised only after the blank check, so GetFullPath never sees an empty string.
        adminResourceDirectory = Path.GetFullPath(adminResourceDirectory);

        // A null version, from a missing assembly or any read failure, disables both the early
        // exit and the stamp write, so every startup repeats the full seed.
        var adminVersion = ReadVersionString();

        var versionStampResolved = TryResolveChild(policy, adminResourceDirectory, VersionStampFileName, false, out var versionStampPath, out var versionStampRefusal);
        // Skips all work only when the stamp resolves, exists, and its trimmed text equals the
        // version exactly.
        if (adminVersion != null
            && versionStampResolved
            && File.Exists(versionStampPath)
            && File.ReadAllText(versionStampPath).Trim() == adminVersion)
        {
            return;
        }

        // In unrestricted mode Path.Combine returns its second argument when that argument is
        // rooted, so plannedResource here is the full target directory itself.
        if (!TryResolveChild(policy, adminResourceDirectory, adminResourceDirectory, false, out var plannedResource, out var planningRefusal))
        {
            logger?.LogWarning("跳过框架默认资源；目标无法取得确认的路径：{Path}（{Refusal}）。", adminResourceDirectory, planningRefusal);
            return;
        }

        Directory.CreateDirectory(plannedResource);

        var createdEntries = 0;
        var updatedEntries = 0;
        var migratedNames = 0;
        var removedEntries = 0;

        // 包内快照的标记项清单
        var packageEntryNames = new List<string>();
        var packageFolderNames = new List<string>();

        // Only marked names are collected from the package; links inside the package are followed
        // without policy checks because the last argument pair is false and null.
        CollectEntryNames(admin, admin, string.Empty, packageEntryNames, packageFolderNames, includeDirectoryLinks: false, logger: null);

        // 先补输出当前快照中的文件
        foreach (var entryName in packageEntryNames)
        {
            try
            {
                var source = Path.Combine(admin, entryName);
                if (!TryResolveChild(adminResourceDirectory, entryName, logger, out var target))
                    continue;

                // For a marked file, removes an unmarked copy at the marker-stripped path when its
                // bytes match the package file; this counts as a migrated name.
                if (TryCreateDirectory(adminResourceDirectory, entryName, source, false, logger))
                {
                    migratedNames++;
                }

                // Missing targets are created with CreateNew semantics; existing ones are
                // overwritten only when their content differs, so unchanged files keep their
                // timestamps.
                if (!File.Exists(target))
                {
                    EnsureDirectory(adminResourceDirectory, Path.GetDirectoryName(target)!);
                    CopyFile(adminResourceDirectory, source, target, false);
                    createdEntries++;
                    continue;
                }

                if (!FilesEqual(source, target))
                {
                    CopyFile(adminResourceDirectory, source, target, true);
                    updatedEntries++;
                    logger?.LogInformation("斜红资源已更新：{Path}", entryName);
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "处理斜红资源项时出错：{Path}", entryName);
            }
        }

        // 将与包内文件匹配的未标记旧名规范化
        foreach (var entryName in packageFolderNames)
        {
            try
            {
                var from = Path.Combine(admin, entryName);
                if (!TryResolveChild(adminResourceDirectory, entryName, logger, out var to))
                    continue;
                // For a marked folder, removes an unmarked directory at the stripped name when it
                // holds exactly the same relative files with equal bytes.
                if (TryCreateDirectory(adminResourceDirectory, entryName, from, true, logger))
                {
                    migratedNames++;
                }
                // The created and updated counters are passed by ref so folder contents add to the
                // same totals as top-level files.
                MigrateFoldersByContent(adminResourceDirectory, from, to, entryName, ref createdEntries, ref updatedEntries, logger);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "处理斜红资源项时出错：{Path}", entryName);
            }
        }

        // Case-insensitive sets mean a runtime entry that differs from a package entry only in
        // letter case is kept, not pruned.
        var packageEntryNameSet = new HashSet<string>(packageEntryNames, StringComparer.OrdinalIgnoreCase);
        var packageFolderNameSet = new HashSet<string>(packageFolderNames, StringComparer.OrdinalIgnoreCase);

        // 运行时目录的标记项清单
        var runtimeEntryNames = new List<string>();
        var runtimeFolderNames = new List<string>();
        // The runtime scan passes includeDirectoryLinks, so each subdirectory must resolve through
        // the policy before it is descended, and refused ones are logged and skipped.
        CollectEntryNames(plannedResource, plannedResource, string.Empty, runtimeEntryNames, runtimeFolderNames, includeDirectoryLinks: true, logger: logger);

        // 删除快照中已不存在的文件
        foreach (var entryName in runtimeEntryNames.Where(name => !packageEntryNameSet.Contains(name)))
        {
            try
            {
                // Pruning resolves the entry itself, with resolveEntry true, rather than a write
                // location, because the entry is to be removed.
                if (!TryResolveEntry(adminResourceDirectory, entryName, logger, out var targetPath))
                    continue;

                DeleteFile(adminResourceDirectory, targetPath);
                removedEntries++;
                logger?.LogInformation("斜红资源已清理：{Path}", entryName);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "清理资源目录时出错：{Path}", entryName);
            }
        }

        // 删除快照中已不存在的目录
        foreach (var entryName in runtimeFolderNames.Where(name => !packageFolderNameSet.Contains(name)))
        {
            try
            {
                // Folders are resolved with the write-access overload and then removed as whole
                // trees.
                if (!TryResolveChild(adminResourceDirectory, entryName, logger, out var targetPath))
                    continue;

                RemoveDirectory(adminResourceDirectory, targetPath);
                removedEntries++;
                logger?.LogInformation("斜红资源已清理：{Path}", entryName);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "清理资源目录时出错：{Path}", entryName);
            }
        }

        if (adminVersion != null)
        {
            if (!policy.IsRestricted)
            {
                // Unrestricted writes use File.WriteAllText, which writes UTF-8 without a byte
                // order mark, the same bytes as the restricted branch.
                File.WriteAllText(versionStampPath, adminVersion);
            }
            else if (versionStampResolved && policy.TryOpenConfirmedUnder(
                adminResourceDirectory,
                versionStampPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                out var versionStream,
                out versionStampRefusal))
            {
                using (versionStream) versionStream.Write(new UTF8Encoding(false).GetBytes(adminVersion));
            }
            else
            {
                // When the stamp path never resolved, the refusal logged here is the one from the
                // initial resolution.
                logger?.LogWarning("跳过斜红资源清单（{Reason}）：{Path}", versionStampRefusal, VersionStampFileName);
            }
        }

        logger?.LogInformation(
            "斜红资源种子处理完成：版本 {Version}，新增 {Created} 个，覆盖 {Updated} 个，"
            + "迁移 {Migrated} 个旧内部标记名，清理 {Removed} 个已下架内部项。",
            adminVersion ?? "(未知)",
            createdEntries,
            updatedEntries,
            migratedNames,
            removedEntries);
    }

    /// <summary>收集 current 下带标记的文件与目录的相对路径</summary>
    private static void CollectEntryNames(
        string rootFull,
        string current,
        string prefix,
        List<string> entryNames,
        List<string> folderNames,
        bool includeDirectoryLinks = false,
        ILogger? logger = null)
    {
        // Walks one directory level. Relative names are built with '/' whatever the platform, so
        // they match the names produced for the package and runtime trees.
        foreach (var entryPath in Directory.EnumerateFileSystemEntries(current))
        {
            var name = Path.GetFileName(entryPath);
            var relativePath = string.IsNullOrEmpty(prefix) ? name : prefix + "/" + name;

            if (Directory.Exists(entryPath))
            {
                // A marked directory is recorded as a unit and not descended; its contents are
                // handled by MigrateFoldersByContent.
                if (ResourceDefaultMarker.IsMarkedFolderName(name))
                {
                    folderNames.Add(relativePath);
                    continue;
                }

                if (!includeDirectoryLinks)
                {
                    // The recursion drops the logger along with link checking, so nested package
                    // scans stay silent.
                    CollectEntryNames(rootFull, entryPath, relativePath, entryNames, folderNames, false, null);
                    continue;
                }

                if (!TryResolveChild(rootFull, relativePath, logger, out var resolvedDirectory))
                    continue;

                CollectEntryNames(rootFull, resolvedDirectory, relativePath, entryNames, folderNames, includeDirectoryLinks, logger);
                continue;
            }

            // Only files with marked names are recorded; unmarked files anywhere are ignored by
            // pruning.
            if (ResourceDefaultMarker.IsMarkedFileName(name))
                entryNames.Add(relativePath);
        }
    }

    /// <summary>
    /// Despite its name, this deletes a redundant unmarked file or directory and creates nothing.
    /// It returns true only when something was removed.
    /// </summary>
    private static bool TryCreateDirectory(
        string rootFull,
        string relativePath,
        string directoryPath,
        bool planned,
        ILogger? logger)
    {
        // planned selects folder-name stripping for directories and file-name stripping for files.
        var targetName = planned
            ? StripMarkerFromPath(relativePath, ResourceDefaultMarker.StripFolderName)
            : StripMarkerFromPath(relativePath, ResourceDefaultMarker.StripFileName);
        // If stripping changes nothing the name was not marked, so there is no unmarked twin to
        // look for.
        if (targetName == relativePath)
            return false;

        if (!TryResolveChild(rootFull, targetName, logger, out var targetPath))
            return false;

        if (planned)
        {
            // The directory is removed only when it matches the package folder in both its file
            // set and each file's bytes; any difference keeps it.
            if (!Directory.Exists(targetPath) || !DirectoryHasSameRelativeFiles(directoryPath, targetPath))
                return false;

            RemoveDirectory(rootFull, targetPath);
        }
        else
        {
            // Here directoryPath is the package file, compared byte for byte with the unmarked
            // target.
            if (!File.Exists(targetPath) || !FilesEqual(directoryPath, targetPath))
                return false;

            DeleteFile(rootFull, targetPath);
        }

        logger?.LogInformation("清理冗余标记项：{Path}", targetName);
        return true;
    }

    private static void RemoveDirectory(string rootFull, string directoryPath)
    {
        var policy = PathPolicy.Current;
        if (!policy.IsRestricted)
        {
            // Unrestricted mode deletes the whole tree directly.
            Directory.Delete(directoryPath, recursive: true);
            return;
        }

        RemoveDirectoryConfirmedUnder(policy, rootFull, directoryPath);
    }

    private static void RemoveDirectoryConfirmedUnder(PathPolicy policy, string rootFull, string directoryPath)
    {
        RemoveTreeUnder(policy, rootFull, directoryPath, directoryPath);
    }

    private static void DeleteFile(string rootFull, string filePath)
    {
        var policy = PathPolicy.Current;
        if (!policy.IsRestricted)
        {
            File.Delete(filePath);
            return;
        }

        try
        {
            // A refusal becomes PathRefusedException, which the per-entry catch blocks in SeedCore
            // log before moving on.
            if (!policy.TryRemoveEntryUnder(rootFull, filePath, out var refusal, false))
                throw new PathRefusedException(refusal, filePath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // 条目在确认后已消失；删除的目的已经达成。
        }
    }

    private static void EnsureDirectory(string rootFull, string directoryPath)
    {
        var policy = PathPolicy.Current;
        if (!policy.IsRestricted)
        {
            // Directory.CreateDirectory also creates missing parents and succeeds if the directory
            // already exists.
            Directory.CreateDirectory(directoryPath);
            return;
        }

        if (!policy.TryCreateDirectoryConfirmedUnder(rootFull, directoryPath, out var refusal))
            throw new PathRefusedException(refusal, directoryPath);
    }

    private static void CopyFile(string rootFull, string sourcePath, string destinationPath, bool overwrite)
    {
        var policy = PathPolicy.Current;
        if (!policy.IsRestricted)
        {
            // File.Copy with overwrite false throws if the destination exists; callers pass false
            // only after checking that it does not.
            File.Copy(sourcePath, destinationPath, overwrite);
            return;
        }

        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew fails on an existing file, while Create truncates one; the caller's overwrite
        // flag picks between them.
        if (!policy.TryOpenConfirmedUnder(
            rootFull,
            destinationPath,
            overwrite ? FileMode.Create : FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            out var destinationStream,
            out var refusal))
        {
            throw new PathRefusedException(refusal, destinationPath);
        }

        try
        {
            using (destinationStream)
            {
                source.CopyTo(destinationStream!);
                destinationStream!.Flush();
                try
                {
                    // Copies the source's last-write time onto the destination through the open
                    // handles.
                    File.SetLastWriteTimeUtc(destinationStream.SafeFileHandle, File.GetLastWriteTimeUtc(source.SafeFileHandle));
                }
                catch (UnauthorizedAccessException) when (!OperatingSystem.IsWindows())
                {
                    // Writable-but-not-owner Unix files accept the written data, yet the system refuses
                    // to change their timestamps. The seeded entries are derived resources; a refusal to
                    // preserve timestamp metadata is not a good reason to discard validly written content.
                }
            }
            return;
        }
        catch
        {
            // A failed confirmed-target write must not leave an empty runtime resource that would
            // make the next startup believe the seed is complete.
            try
            {
                DeleteFile(rootFull, destinationPath);
            }
            catch (Exception cleanupFailure) when (cleanupFailure is IOException or UnauthorizedAccessException)
            {
                // Preserve the original write fault as the caller's primary diagnostic.
            }
            throw;
        }
    }

    private static void RemoveTreeUnder(PathPolicy policy, string rootFull, string startFull, string userPath)
    {
        // The whole tree goes through one TryRemoveEntryUnder call. userPath is the path reported
        // in the exception.
        if (!policy.TryRemoveEntryUnder(rootFull, startFull, out var refusal, false))
            throw new PathRefusedException(refusal, userPath);
    }

    // 判断给定路径是否属于 reparse point
    private static bool IsReparsePoint(string path)
    {
        return ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
               && Directory.ResolveLinkTarget(path, returnFinalTarget: false) != null;
    }

    // 为路径加上长路径前缀
    private static string Cleanup(string candidate)
    {
        if (!candidate.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)
            && !candidate.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            return candidate.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + candidate[2..]
                : @"\\?\" + candidate;
        }
        return candidate;
    }

    /// <summary>
    /// Applies stripName to the last '/' segment only. For "img/icons/foo" the last slash is at
    /// index 9, so the prefix is "img/icons/" and stripName receives "foo". With no slash the index
    /// is -1, the prefix is empty, and the whole string is stripped.
    /// </summary>
    private static string StripMarkerFromPath(string relative, Func<string, string> stripName)
    {
        var index = relative.LastIndexOf('/');
        var leaf = index < 0 ? string.Empty : relative[..(index + 1)];
        var name = stripName(relative[(index + 1)..]);
        return leaf + name;
    }

    // 按内容迁移内部名称相同的标记目录
    private static void MigrateFoldersByContent(
        string rootFull,
        string packageFull,
        string runtimeFull,
        string location,
        ref int createdEntries,
        ref int updatedEntries,
        ILogger? logger)
    {
        EnsureDirectory(rootFull, runtimeFull);
        // Package file names are collected relative to the marked folder, with '/' separators and
        // case-insensitive matching.
        var packageFiles = Directory.EnumerateFiles(packageFull, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(packageFull, file).Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var relativeName in packageFiles)
        {
            var packageFile = Path.Combine(packageFull, relativeName);
            // Each file is resolved as location + "/" + relative name under the runtime root, so
            // nested files pass the same policy check as top-level ones.
            if (!TryResolveChild(rootFull, location + "/" + relativeName, logger, out var planned))
                continue;

            if (!File.Exists(planned))
            {
                EnsureDirectory(rootFull, Path.GetDirectoryName(planned)!);
                CopyFile(rootFull, packageFile, planned, overwrite: false);
                ++createdEntries;
                continue;
            }

            if (!FilesEqual(packageFile, planned))
            {
                CopyFile(rootFull, packageFile, planned, overwrite: true);
                ++updatedEntries;
                logger?.LogInformation("斜红资源已更新：{Path}", location + "/" + relativeName);
            }
        }

        // Runtime files that are not in the package set are deleted. These deletions are logged
        // but added to no counter.
        foreach (var runtimeFile in EnumerateRegularFiles(runtimeFull, out _))
        {
            var relativeName = Path.GetRelativePath(runtimeFull, runtimeFile).Replace('\\', '/');
            if (packageFiles.Contains(relativeName)
                || !TryResolveEntry(rootFull, Path.GetRelativePath(rootFull, runtimeFile), logger, out var planned))
            {
                continue;
            }

            DeleteFile(rootFull, planned);
            logger?.LogInformation("斜红资源已清理：{Path}", location + "/" + relativeName);
        }
    }

    /// <summary>
    /// Logging wrapper used in loops: a refused path produces a warning and false, so the caller
    /// skips that entry.
    /// </summary>
    private static bool TryResolveChild(string rootFull, string child, ILogger? logger, out string plannedPath)
    {
        if (TryResolveChild(PathPolicy.Current, rootFull, child, false, out plannedPath, out var refusal))
            return true;
        logger?.LogWarning("跳过斜红资源项；目标无法取得确认的路径：{Path}（{Reason}）。", child, refusal);
        return false;
    }

    private static bool TryResolveChild(
        PathPolicy policy, string rootFull, string child, bool resolveEntry,
        out string plannedPath, out PathRefusal refusal)
    {
        // Unrestricted mode trusts Path.Combine and never refuses.
        if (!policy.IsRestricted)
        {
            plannedPath = Path.Combine(rootFull, child);
            refusal = PathRefusal.None;
            return true;
        }

        // resolveEntry picks between resolving a writable location and resolving an existing entry
        // for removal.
        if (!resolveEntry)
            return policy.TryResolveUnder(rootFull, child, PathAccess.Write, out plannedPath, out refusal);

        return policy.TryResolveEntryUnder(rootFull, child, out plannedPath, out refusal);
    }

    private static bool TryResolveEntry(string rootFull, string child, ILogger? logger, out string plannedPath)
    {
        if (TryResolveChild(PathPolicy.Current, rootFull, child, true, out plannedPath, out var refusal))
            return true;
        logger?.LogWarning("跳过斜红资源清理项；目标无法取得确认的条目：{Path}（{Reason}）。", child, refusal);
        return false;
    }

    /// <summary>
    /// Both sides ignore case when matching names. Two empty directories compare equal unless a
    /// reparse point was seen.
    /// </summary>
    private static bool DirectoryHasSameRelativeFiles(string actualDirectory, string plannedDirectory)
    {
        var expectedFiles = Directory.EnumerateFiles(actualDirectory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(actualDirectory, file).Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Any reparse point under the runtime directory makes the comparison fail, so such a
        // directory is never removed as a duplicate.
        var actualFiles = EnumerateRegularFiles(plannedDirectory, out var actualReparsePointSuppressed)
            .Select(file => Path.GetRelativePath(plannedDirectory, file).Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return !actualReparsePointSuppressed
            && expectedFiles.SetEquals(actualFiles)
            && expectedFiles.All(relative => FilesEqual(
                Path.Combine(actualDirectory, relative),
                Path.Combine(plannedDirectory, relative)));
    }

    /// <summary>
    /// The out flag is assigned before the unrestricted early return, since that branch's
    /// enumeration is lazy.
    /// </summary>
    private static IEnumerable<string> EnumerateRegularFiles(string directory, out bool anyDirectoryReparsePointSuppressed)
    {
        anyDirectoryReparsePointSuppressed = false;
        if (!PathPolicy.Current.IsRestricted)
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);

        var files = new List<string>();
        var pending = new Queue<string>();
        pending.Enqueue(directory);
        // Breadth-first walk that never enters reparse-point directories. The flag is raised for
        // any reparse entry, file or directory. Files that are reparse points are still listed.
        while (pending.Count > 0)
        {
            foreach (var entry in new DirectoryInfo(pending.Dequeue()).EnumerateFileSystemInfos())
            {
                var isReparse = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
                anyDirectoryReparsePointSuppressed |= isReparse;
                if ((entry.Attributes & FileAttributes.Directory) == 0)
                    files.Add(entry.FullName);
                else if (!isReparse)
                    pending.Enqueue(entry.FullName);
            }
        }
        return files;
    }

    /// <summary>
    /// The length check rejects most differing files without reading them.
    /// </summary>
    private static bool FilesEqual(string leftPath, string rightPath)
    {
        var left = new FileInfo(leftPath);
        var right = new FileInfo(rightPath);
        if (left.Length != right.Length)
            return false;

        using var leftStream = left.OpenRead();
        using var rightStream = right.OpenRead();
        var leftBuffer = new byte[1024 * 80];
        var rightBuffer = new byte[1024 * 80];
        while (true)
        {
            // ReadAtLeast fills the whole 80 KiB buffer unless the stream ends. A 100000-byte file
            // yields 81920 bytes, then 18080, then 0, at which point both files are declared
            // equal.
            var leftCount = leftStream.ReadAtLeast(leftBuffer, leftBuffer.Length, throwOnEndOfStream: false);
            var rightCount = rightStream.ReadAtLeast(rightBuffer, rightBuffer.Length, throwOnEndOfStream: false);
            if (leftCount != rightCount)
                return false;
            if (leftCount == 0)
                return true;
            if (!MemoryExtensions.SequenceEqual(leftBuffer.AsSpan(0, leftCount), rightBuffer.AsSpan(0, rightCount)))
                return false;
        }
    }

    private static string? ReadVersionString()
    {
        try
        {
            var versionFile = Path.Combine(AppContext.BaseDirectory, ResourceAssemblyFileName);
            if (!File.Exists(versionFile))
                return null;

            var info = FileVersionInfo.GetVersionInfo(versionFile);
            // FileVersion can be null when the file has no version resource, and the caller then
            // treats the version as unknown.
            return info.FileVersion;
        }
        catch
        {
            return null;
        }
    }
}
