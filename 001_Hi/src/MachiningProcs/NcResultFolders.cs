/*
 * Lists, reads, deletes and cleans up result folders under a results root, where each folder holds
 * a SQLite result storage file plus marker files. Filesystem access goes through paths resolved by
 * PathPolicy.Current. Enumerate reads each subfolder through ReadEntry and sorts the entries.
 * Delete checks the finalize lock and the keep marker before RemoveEmptyResultFolder removes the
 * known files. DeleteOrphans walks the root, rolls back leftover journals, finalizes unfinished
 * results that have a step count and removes those without one, resolving the storage path again
 * after each step that may write.
 */
namespace Hi.MachiningProcs;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.SqliteUtils;
using Microsoft.Data.Sqlite;

/// <summary>NC 加工結果ストレージフォルダを列挙・削除するヘルパー群。</summary>
public static class NcResultFolders
{
    /// <summary>Rewrites a result database of an older format in place; true when it did. No older
    /// format is known, so nothing is rewritten.</summary>
    public static bool MigrateIfLegacy(string databasePath) => false;

  /// <summary>ディレクトリ比較で使う <see cref="StringComparison" /> (OS の大文字小文字規約)。</summary>
  internal static readonly StringComparison PathComparison =
    OperatingSystem.IsWindows() ?
      StringComparison.OrdinalIgnoreCase :
      StringComparison.Ordinal;

  /// <summary><paramref name="resultsDirectory" /> 直下の結果フォルダを作成日時の新しい順で返す
  /// (作成日時の無いものは後ろ、同順位はフォルダ名の順)。
  /// <paramref name="excludeDirectory" /> と同一のフォルダは列挙から除く。読めないフォルダは
  /// <see langword="null" /> の <see cref="NcResultEntry.NcName" /> と共に含める。</summary>
  /// <param name="resultsDirectory">結果ルート <c>results/</c> のフルパス。</param>
  /// <param name="excludeDirectory">除外する結果フォルダ (現在指定中の出力先等)。</param>
  public static IReadOnlyList<NcResultEntry> Enumerate(
    string resultsDirectory,
    string? excludeDirectory = null)
  {
    if (resultsDirectory is null) {
      throw new ArgumentNullException(nameof(resultsDirectory));
    }
    List<NcResultEntry> entries = new List<NcResultEntry>();
    // Only a null argument throws; a root that the policy refuses or that does not exist gives an
    // empty list.
    if (!PathPolicy.Current.TryResolve(null, resultsDirectory, PathAccess.Read,
          out string results, out PathRefusal refusal) ||
        !Directory.Exists(results)) {
      return entries;
    }
    // The excluded folder is normalized once, and each candidate is normalized the same way. So
    // "results/a/" and "results/a" match, with case ignored only on Windows.
    string? excluded =
      excludeDirectory is null ? null :
        NormalizeFolder(excludeDirectory);
    foreach (string dir in Directory.EnumerateDirectories(results)) {
      string full = Path.GetFullPath(dir);
      if (excluded is not null &&
          string.Equals(NormalizeFolder(full), excluded, PathComparison)) {
        continue;
      }
      // Passing true means listing may write to a database, because a leftover -journal is rolled
      // back first. A null return (path refused or no storage file) drops the folder, but a folder
      // whose storage cannot be opened still appears with a null NcName.
      NcResultEntry? entry = ReadEntry(full, rollBackHotJournal: true);
      if (entry is not null) {
        entries.Add(entry);
      }
    }
    // Entries with a CreatedUtc come first, newest first, and entries without one come after them.
    // Ties fall back to an ordinal comparison of Directory, so the order does not depend on
    // enumeration order. Example: entries created later, earlier and with no date come out in that
    // order.
    entries.Sort((a, b) =>
      CreatedDescending(a, b) is var created && created != 0 ?
        created :
        string.CompareOrdinal(a.Directory, b.Directory));
    return entries;
  }

  /// <summary>作成日時の新しい順に並べる比較 (作成日時の無いものは後ろ)。</summary>
  private static int CreatedDescending(NcResultEntry a, NcResultEntry b)
  {
    // When exactly one side lacks a date, the dated one sorts first (-1 when it is a). When both
    // lack one, the result is 0, so the directory-name tiebreak decides.
    if (a.CreatedUtc is null || b.CreatedUtc is null) {
      if (a.CreatedUtc is not null || b.CreatedUtc is not null) {
        return a.CreatedUtc is not null ? -1 : 1;
      }
      return 0;
    }
    // The operands are swapped (b against a) to make the order descending.
    return b.CreatedUtc.Value.CompareTo(a.CreatedUtc.Value);
  }

  /// <summary>結果ディレクトリを <see cref="NcResultEntry" /> へ読み出す。結果ストレージを
  /// 解決できない・存在しないときは <see langword="null" />。ストレージを開けない異常でも
  /// NC 名は <c>null</c> のままエラーメッセージ付きで返し、フォルダそのものは取りこぼさない。</summary>
  /// <remarks><paramref name="rollBackHotJournal" /> が <see langword="true" /> なら、
  /// メタ情報を読む前に残っている <c>-journal</c> をロールバックする。</remarks>
  public static NcResultEntry? ReadEntry(
    string directory,
    bool rollBackHotJournal)
  {
    if (directory is null) {
      throw new ArgumentNullException(nameof(directory));
    }
    // The directory is made absolute and loses a trailing separator before resolution. The
    // resolved form then overwrites dir and is what the entry reports.
    string dir =
      Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    PathPolicy pathPolicy =
      PathPolicy.Current;
    if (!pathPolicy.TryResolve(
          null, dir, PathAccess.Read, out dir,
          out PathRefusal refusal)) {
      return null;
    }
    // A refused storage path or a folder without the storage file is not treated as a result, so
    // the method returns null instead of an entry.
    if (!pathPolicy.TryResolve(
          dir, NcResultFolderLayout.StorageFileName,
          PathAccess.Read, out string path, out refusal) ||
        !File.Exists(path)) {
      return null;
    }
    NcResultMeta? meta = null;
    string? error = null;
    bool isNewerSchema = false;
    bool isCorrupt = false;
    try {
      // The storage path is resolved again only when a rollback actually ran. If that second
      // resolution is refused, the folder is dropped as if it had no result.
      if (rollBackHotJournal &&
          RollBackHotJournal(path) &&
          !pathPolicy.TryResolve(
            dir, NcResultFolderLayout.StorageFileName,
            PathAccess.Read, out path, out refusal)) {
        return null;
      }
      // ReadMeta is the only read of the storage here. Its failures are caught below so that the
      // folder still yields an entry.
      meta = SqliteNcResultStorage.ReadMeta(path);
    }
    catch (InvalidDataException dataEx) {
      // An InvalidDataException that IsNewerSchema recognises marks the entry as newer-schema, and
      // any other marks it corrupt. Sqlite, IO and access errors set neither flag and only record
      // the message.
      isNewerSchema =
        SqliteNcResultStorage.IsNewerSchema(dataEx);
      isCorrupt = !isNewerSchema;
      error = dataEx.Message;
    }
    catch (Exception ex) when (
      ex is Microsoft.Data.Sqlite.SqliteException or
        IOException or UnauthorizedAccessException) {
      error = ex.Message;
    }
    // When meta is null, every meta-derived field is null and Finalized is false. The marker flags
    // are still read from the folder.
    return new NcResultEntry(
      dir,
      meta?.NcName,
      meta?.CreatedUtc,
      meta?.Finalized ?? false,
      meta?.PlayCompleted,
      meta?.StepCount,
      meta?.PositionCount,
      meta?.PieceCount,
      meta?.ActualTimesAmendedUtc,
      meta?.BriefsAmendedUtc,
      HasFile(pathPolicy, dir, NcResultFolderLayout.LookInDocumentMarkerName),
      HasNonEmptyKeepMarker(pathPolicy, dir),
      isCorrupt,
      error) { IsNewerSchema = isNewerSchema };
  }

  /// <summary><paramref name="path" /> がアプリケーションのフォルダ配下にあるか。</summary>
  internal static bool InApplicationWorkspace(string path)
  {
    // Tests the path against AppContext.BaseDirectory.
    return PathUtil.IsDescendant(path, AppContext.BaseDirectory);
  }

  /// <summary><paramref name="directory" /> を <paramref name="baseDirectory" /> 起点の
  /// 相対パスで返す。<paramref name="baseDirectory" /> 配下に置けないときは元のパスを使う。
  /// 区切りは <c>/</c> に統一する。</summary>
  public static string? ToProjectRelative(
    string? directory,
    string? baseDirectory)
  {
    // A null directory is treated as empty, so the result is "" rather than null.
    string path = directory ?? "";
    if (!string.IsNullOrEmpty(baseDirectory) && path.Length > 0) {
      // Example: base "/p" and path "/p/results/a" give "results/a". Path "/q/x" gives "../q/x",
      // which starts with ".." plus a separator, so the original path is kept. A rooted result,
      // such as another drive on Windows, also keeps it.
      string relative = Path.GetRelativePath(baseDirectory, path);
      if (relative == ".." ||
          relative.StartsWith(
            string.Concat("..", Path.DirectorySeparatorChar),
            StringComparison.Ordinal) ||
          relative.StartsWith(
            string.Concat("..", Path.AltDirectorySeparatorChar),
            StringComparison.Ordinal) ||
          Path.IsPathRooted(relative)) {
        // baseDirectory 配下に置けない → 元のパスのまま
      }
      else {
        path = relative;
      }
    }
    // Only the platform's primary separator is replaced; on Windows "results\a" becomes
    // "results/a".
    return path.Replace(Path.DirectorySeparatorChar, '/');
  }

  /// <summary>2 つのディレクトリ指定が同一フォルダを指すか (末尾区切りの有無と
  /// OS の大文字小文字規約を無視して判定する。どちらか一方が空なら <see langword="false" />)。</summary>
  public static bool IsSameFolder(string? a, string? b)
  {
    // A null or empty value on either side returns false before normalizing, so two empty strings
    // never count as the same folder.
    return a is { Length: > 0 } && b is { Length: > 0 } &&
      string.Equals(NormalizeFolder(a), NormalizeFolder(b), PathComparison);
  }

  /// <summary>結果ディレクトリを削除する。保全ロック中、または保全マーカーを別プロセスが
  /// 排他オープン中は <see cref="IOException" /> を投げる。関連ファイルを片付け、結果フォルダ
  /// 自体まで削除できた場合 <see langword="true" />、他のエントリが残り結果フォルダを
  /// 残した場合 <see langword="false" /> を返す。</summary>
  public static bool Delete(
    string resultDirectory)
  {
    if (resultDirectory is null) {
      throw new ArgumentNullException(nameof(resultDirectory));
    }
    PathPolicy pathPolicy =
      PathPolicy.Current;
    // The folder is resolved for write access once, and the later checks and removals work on this
    // resolved form.
    string dir = pathPolicy.Resolve(
      null, resultDirectory, PathAccess.Write);
    if (!pathPolicy.TryResolve(
          dir, NcResultFolderLayout.StorageFileName,
          PathAccess.Write, out string path, out PathRefusal refusal) ||
        !File.Exists(path)) {
      // A folder without the storage file is rejected with an exception here rather than deleted.
      throw new ArgumentException(
        $"{resultDirectory} には結果ストレージ {NcResultFolderLayout.StorageFileName} がない ({nameof(NcResultEntry.Opened)} だけが参照している結果を扱う)。",
        nameof(resultDirectory));
    }
    // Only an explicit true blocks deletion; false or null from IsFinalized lets it continue.
    if (SqliteNcResultStorage.IsFinalized(path) == true) {
      throw new IOException(
        string.Concat(
          "完成度認証の結果 ", resultDirectory,
          " には、完成度認証 (合否付与の保全) のロックがかかっています。",
          "公開を解除してから削除してください。"));
    }
    // A keep marker that exists but cannot be opened exclusively is held by another process.
    // Because IsFileAccessible is always true off Windows, this check never blocks there.
    if (pathPolicy.TryResolve(
          dir, NcResultFolderLayout.KeepMarkerName,
          PathAccess.Write, out string markerResolved,
          out refusal) &&
        File.Exists(markerResolved) && !IsFileAccessible(markerResolved)) {
      throw new IOException(
        string.Concat(
          "完成度認証の結果 ",
          Path.Combine(resultDirectory, NcResultFolderLayout.KeepMarkerName),
          " は別プロセスが排他オープン中です (完成度認証の保全)。" +
          "完成度認証中は削除できません。必要なら NC ズームを閉じてから操作してください。"));
    }
    return RemoveEmptyResultFolder(dir);
  }

  /// <summary>保全マーカーとそのサイドカー、結果ストレージとそのサイドカー、
  /// 各マーカーファイルを片付け、フォルダが空になったときに限り結果フォルダ本体を削除する。
  /// 他のエントリが残るなら <see langword="false" />。</summary>
  private static bool RemoveEmptyResultFolder(
    string dir)
  {
    // The keep marker and its companion files go first, then the storage and its sidecars, then
    // the two document markers. Only entries known by name are removed.
    PathPolicy pathPolicy =
      PathPolicy.Current;
    RemoveEntryIfFilesystemCanRestrict(
      pathPolicy, dir, NcResultFolderLayout.KeepMarkerName);
    foreach (string sidecar in
      SqliteNcLuggageStorage.CompanionSuffixes) {
      RemoveEntryIfFilesystemCanRestrict(
        pathPolicy, dir,
        NcResultFolderLayout.KeepMarkerName + sidecar);
    }
    RemoveEntryIfFilesystemCanRestrict(
      pathPolicy, dir, NcResultFolderLayout.StorageFileName);
    foreach (string sidecar in
      SqliteNcResultStorage.SidecarSuffixes) {
      RemoveEntryIfFilesystemCanRestrict(
        pathPolicy, dir,
        NcResultFolderLayout.StorageFileName + sidecar);
    }
    RemoveEntryIfFilesystemCanRestrict(
      pathPolicy, dir,
      NcResultFolderLayout.LookInDocumentMarkerName);
    RemoveEntryIfFilesystemCanRestrict(
      pathPolicy, dir,
      NcResultFolderLayout.ForLayoutReadMarkerName);
    // Any other remaining entry, such as an unknown file or a subfolder, leaves the folder in
    // place and returns false. Non-recursive Directory.Delete is then only called on an empty
    // folder.
    if (Directory.EnumerateFileSystemEntries(dir).Any()) {
      return false;
    }
    Directory.Delete(dir, false);
    return true;
  }

  /// <summary>
  /// Deletes parent/child. Under an unrestricted policy this is a plain File.Delete. Under a
  /// restricted policy it uses TryRemoveEntryUnder, turning a refusal into PathRefusedException for
  /// the combined path.
  /// </summary>
  internal static void
    RemoveEntryIfFilesystemCanRestrict(
      PathPolicy pathPolicy,
      string parent,
      string child)
  {
    // Resolution comes before deletion, so a refused path throws without touching the filesystem.
    string path = RequireResolvedEntryUnder(
      pathPolicy, parent, child);
    if (!pathPolicy.IsRestricted) {
      File.Delete(path);
      return;
    }
    try {
      // Under a restricted policy, a missing target is accepted (allowAbsentTarget is
      // true), and FileNotFoundException is swallowed, so a file that vanishes during removal is
      // not an error.
      if (!pathPolicy.TryRemoveEntryUnder(
            parent, path, out PathRefusal refusal,
            allowAbsentTarget:
            true)) {
        throw new
          PathRefusedException(
            refusal,
            PathUtil.Combine(parent, child));
      }
    }
    catch (FileNotFoundException) {
    }
  }

  /// <summary>
  /// Uses TryResolveEntryUnder under a restricted policy and a write-access TryResolve otherwise.
  /// Either refusal becomes a PathRefusedException naming PathUtil.Combine(parent, child).
  /// </summary>
  internal static string RequireResolvedEntryUnder(
    PathPolicy pathPolicy,
    string parent,
    string child)
  {
    string path;
    PathRefusal refusal;
    if (pathPolicy.IsRestricted ?
          !pathPolicy.TryResolveEntryUnder(
            parent, child, out path,
            out refusal) :
          !pathPolicy.TryResolve(
            parent, child, PathAccess.Write, out path,
            out refusal)) {
      throw new PathRefusedException(
        refusal,
        PathUtil.Combine(parent, child));
    }
    return path;
  }

  /// <summary>結果ルート直下の未完了の結果を片付ける。ステップ数を持つ未完了結果は
  /// 完了にし、ステップ数を持たない未完了結果は使用中でなければフォルダごと削除する。
  /// 使用中・読めない結果は残して <paramref name="progress" /> へ報告する。
  /// <paramref name="excludeDirectory" /> と同一のフォルダは対象から除く。
  /// 削除した結果の数を返す。</summary>
  public static int DeleteOrphans(
    string resultsDirectory,
    IProgress<IMessage>? progress,
    string? excludeDirectory = null)
  {
    if (resultsDirectory is null) {
      throw new ArgumentNullException(nameof(resultsDirectory));
    }
    // Counts folders passed to RemoveEmptyResultFolder without an exception, including those whose
    // folder stayed because other files remained.
    int removed = 0;
    PathPolicy pathPolicy =
      PathPolicy.Current;
    if (!pathPolicy.TryResolve(
          null, resultsDirectory, PathAccess.Write,
          out string results, out PathRefusal refusal) ||
        !Directory.Exists(results)) {
      return 0;
    }
    string? excluded =
      excludeDirectory is null ? null :
        NormalizeFolder(excludeDirectory);
    // Uses the same exclusion rule as Enumerate.
    foreach (string dir in Directory.EnumerateDirectories(results)) {
      string full = Path.GetFullPath(dir);
      if (excluded is not null &&
          string.Equals(NormalizeFolder(full), excluded, PathComparison)) {
        continue;
      }
      // A folder whose path is refused or that has no storage file is skipped. These TryResolve
      // overloads also receive progress.
      if (!pathPolicy.TryResolve(
            null, full, PathAccess.Write, progress, out full) ||
          !pathPolicy.TryResolve(
            full, NcResultFolderLayout.StorageFileName,
            PathAccess.Write, progress, out string path) ||
          !File.Exists(path)) {
        continue;
      }
      // On Windows, a storage file held by another process is reported as in use and left alone
      // before any rollback can write to it.
      if (!IsFileAccessible(path)) {
        ReportInUse(progress, full);
        continue;
      }
      // A rollback is followed by a fresh write resolution. A refused path skips the folder.
      if (RollBackHotJournal(path) &&
          !pathPolicy.TryResolve(
            full, NcResultFolderLayout.StorageFileName,
            PathAccess.Write, progress, out path)) {
        continue;
      }
      // Unreadable meta has already been reported through ReportSkipped, so the folder is simply
      // left.
      NcResultMeta? probed =
        TryReadProbeMeta(progress, full, path);
      if (probed is null) {
        continue;
      }
      // A deletion candidate (unfinalized, no step count) gets a second probe. IsFinalized true
      // means in use and null means its state is unknown; both leave the folder. Otherwise meta is
      // read again, so the decisions below use fresh values.
      if (!probed.Finalized && probed.StepCount == null) {
        if (!pathPolicy.TryResolve(
              full, NcResultFolderLayout.StorageFileName,
              PathAccess.Write, progress, out path)) {
          continue;
        }
        bool? inUse =
          SqliteNcResultStorage.IsFinalized(path, out string? probeError);
        if (inUse == true) {
          ReportInUse(progress, full);
          continue;
        }
        if (inUse is null) {
          ReportSkipped(progress, full,
            probeError ?? "内部状態を確認できません");
          continue;
        }
        probed = TryReadProbeMeta(progress, full, path);
        if (probed is null) {
          continue;
        }
      }
      // Finalized results are never touched.
      if (probed.Finalized) {
        continue;
      }
      // A result with a step count is finalized in place. A refused path or any caught error
      // counts as not finalized, and the folder is kept and reported.
      if (probed.StepCount != null) {
        bool finalized;
        try {
          finalized =
            pathPolicy.TryResolve(
              full, NcResultFolderLayout.StorageFileName,
              PathAccess.Write, progress, out path) &&
            SqliteNcResultStorage.TryFinalize(path);
        }
        catch (Exception ex) when (
          ex is InvalidDataException or Microsoft.Data.Sqlite.SqliteException
            or IOException or UnauthorizedAccessException) {
          finalized = false;
        }
        if (finalized) {
          if (progress is not null) {
            MessageUtil.SystemProgressFmt(progress,
              "未完了の結果を完了",
              $"{full}: 未完了だった結果を完了にしました", null);
          }
        }
        else if (progress is not null) {
          MessageUtil.SystemProgressFmt(progress,
            "未完了の結果を保持",
            $"{full}: 未完了の結果を完了にできなかったため残しました", null);
        }
      }
      else {
        // A result without a step count is removed.
        try {
          bool removedOrphan = RemoveEmptyResultFolder(full);
          removed++;
          string note = removedOrphan ?
            "" : " (他のファイルが残ったためフォルダは残しました)";
          if (progress is not null) {
            MessageUtil.SystemProgressFmt(progress,
              "孤立した結果を削除",
              $"{full}: 孤立した結果を削除しました{note}", null);
          }
        }
        catch (Exception ex) when (
          ex is IOException or UnauthorizedAccessException) {
          // IO and access failures are reported as warnings and not counted, and the loop goes on
          // with the next folder.
          if (progress is not null) {
            MessageUtil.SystemWarningFmt(progress,
              "孤立した結果の削除失敗",
              $"{full}: 安全な削除経路が解放できず放置しました: {ex.Message}", ex);
          }
        }
      }
    }
    return removed;
  }

  /// <summary>結果ストレージのメタ情報を読む。読めないときは理由を報告して
  /// <see langword="null" /> を返す。</summary>
  private static NcResultMeta? TryReadProbeMeta(
    IProgress<IMessage>? progress,
    string dir,
    string path)
  {
    try {
      return SqliteNcResultStorage.ReadMeta(path);
    }
    catch (Exception ex) when (
      ex is InvalidDataException or Microsoft.Data.Sqlite.SqliteException or IOException
        or UnauthorizedAccessException) {
      ReportSkipped(progress, dir, ex.Message);
      return null;
    }
  }

  /// <summary>状態を確認できなかったため結果を残したことを報告する。</summary>
  private static void ReportSkipped(
    IProgress<IMessage>? progress,
    string dir,
    string reason)
  {
    if (progress is not null) {
      MessageUtil.SystemProgressFmt(progress,
        "結果の確認不可",
        $"{dir}: 状態を確認できないため残しました ({reason})", null);
    }
  }

  /// <summary>残っている <c>-journal</c> があれば、読み書き接続を開いてロールバックさせる。
  /// ジャーナルがあった場合 <see langword="true" />。</summary>
  internal static bool RollBackHotJournal(string path)
  {
    // With no leftover -journal, or if either path is refused, nothing is opened and the result is
    // false.
    if (!TryResolveHotJournalTarget(path, out string? target)) {
      return false;
    }
    try {
      using SqliteConnection connection =
        SqliteNcResultStorage.CreateConnection(target!, SqliteOpenMode.ReadWrite);
      connection.Open();
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = "PRAGMA schema_version;";
      command.ExecuteScalar();
    }
    catch (Exception ex) when (
      ex is Microsoft.Data.Sqlite.SqliteException or IOException
        or UnauthorizedAccessException) {
    }
    // Errors during the attempt are swallowed, but the result is still true because a journal was
    // present. Callers then resolve the path again.
    return true;
  }

  /// <summary><paramref name="path" /> に <c>-journal</c> が残っているとき、
  /// 書き込み用に解決したデータベースのパスを返す。</summary>
  internal static bool TryResolveHotJournalTarget(string path, out string? target)
  {
    target = null;
    PathPolicy pathPolicy = PathPolicy.Current;
    // The journal name is the database path plus "-journal", SQLite's rollback-journal naming.
    // Both the journal and the database must resolve for write.
    return pathPolicy.TryResolve(
             null, string.Concat(path, "-journal"), PathAccess.Write,
             out string journal, out PathRefusal refusal) &&
      File.Exists(journal) &&
      pathPolicy.TryResolve(
        null, path, PathAccess.Write, out target, out refusal);
  }

  /// <summary>結果が使用中のため残したことを報告する。</summary>
  private static void ReportInUse(
    IProgress<IMessage>? progress,
    string dir)
  {
    if (progress is not null) {
      MessageUtil.SystemProgressFmt(progress,
        "使用中の結果",
        $"{dir}: 使用中のため残しました", null);
    }
  }

  /// <summary>
  /// True only when the resolved path is allowed for reading and names an existing file.
  /// </summary>
  private static bool HasFile(
    PathPolicy pathPolicy,
    string dir,
    string name)
  {
    return pathPolicy.TryResolve(
      dir, name, PathAccess.Read, out string path, out PathRefusal refusal) &&
      File.Exists(path);
  }

  /// <summary>
  /// The marker counts only when it exists with a length above zero, so an empty keep marker is
  /// reported as absent.
  /// </summary>
  private static bool HasNonEmptyKeepMarker(
    PathPolicy pathPolicy,
    string dir)
  {
    if (!pathPolicy.TryResolve(
          dir, NcResultFolderLayout.KeepMarkerName,
          PathAccess.Read, out string path, out PathRefusal refusal)) {
      return false;
    }
    FileInfo info = new FileInfo(path);
    return info.Exists && info.Length > 0;
  }

  /// <summary>相対パスをフルパスへ正規化し、末尾の区切りを除く (比較の両側に
  /// 同じ正規形を使うため)。</summary>
  private static string NormalizeFolder(string directory)
  {
    // TrimEnd removes every trailing separator of either kind, unlike the single trim used in
    // ReadEntry.
    return Path.GetFullPath(directory).TrimEnd(
      Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
  }

  /// <summary>ファイルを排他で開けるか (他プロセスが掴んでいないか)。
  /// Windows 以外では常に <see langword="true" />。</summary>
  private static bool IsFileAccessible(string path)
  {
    // Off Windows the method returns true unconditionally, so the in-use checks in Delete and
    // DeleteOrphans never fire there.
    if (!OperatingSystem.IsWindows()) {
      return true;
    }
    try {
      using FileStream stream = new FileStream(
        path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
      return true;
    }
    catch (Exception ex) when (
      ex is IOException or UnauthorizedAccessException) {
      return false;
    }
  }
}
