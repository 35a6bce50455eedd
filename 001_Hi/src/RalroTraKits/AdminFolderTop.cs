/*
 * Reads the entries directly under an admin folder and judges whether it holds user content and
 * whether it has Projects. Read lists the entry names and notes whether Projects is an empty
 * directory; the properties then filter those names, ignoring the migration's backup and restore
 * entries and an empty Projects.
 */
namespace Hi.RalroTraKits;

/// <summary>管理フォルダ直下の状態(設計 §4)。</summary>
/// <param name="Exists">管理フォルダ自体が存在するか。</param>
/// <param name="Names">直下エントリの名前。</param>
/// <param name="ProjectsIsEmptyFolder">Projects が空フォルダのとき true(`[NC データ登録]` で Windows が作る慣習。G5。<see cref="HoldsUserContent"/> はこれでは立たない)。</param>
public sealed record class AdminFolderTop(bool Exists, IReadOnlyList<string> Names, bool ProjectsIsEmptyFolder)
{
  private static readonly AdminFolderTop s_absent = new(false, [], false);

  /// <summary>Projects フォルダの名前。</summary>
  public const string ProjectsFolderName = "Projects";

  /// <summary>利用者の領域のエントリか。移行が作るバックアップ・復元フォルダと空の Projects は利用者の領域でない(L2・G7)。</summary>
  private bool IsUserEntry(string name) =>
    !Same(name, Backup.RalroTra.RalroTraMigration.BackupPrefix)
    && !Same(name, Backup.RalroTra.RalroTraMigration.RestorePrefix)
    && !(Same(name, ProjectsFolderName) && ProjectsIsEmptyFolder);

  /// <summary>
  /// Case is ignored only on Windows, matching its file system; elsewhere names must match exactly.
  /// </summary>
  private static bool Same(string name, string folderName) =>
    string.Equals(name, folderName, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

  /// <summary>空でない=飛ばさない(J3)。[NC データ登録] の空の Projects と移行のバックアップは「空」として扱う(J2・N4)。</summary>
  public bool HoldsUserContent => Exists && Names.Any(IsUserEntry);

  public static AdminFolderTop Absent => s_absent;

  /// <summary>管理フォルダ直下に Projects があるか(J4)。</summary>
  public bool HasProjects => Exists && Names.Any(name => Same(name, ProjectsFolderName));

  /// <summary>管理フォルダの直下を読む。フォルダが無ければ Absent。</summary>
  public static AdminFolderTop Read(string directory)
  {
    // A missing folder gives Absent, so both properties come out false.
    if (!Directory.Exists(directory)) return Absent;
    string[] names = [.. Directory.EnumerateFileSystemEntries(directory).Select(Path.GetFileName)];
    // The on-disk spelling is kept so Combine builds the real path.
    string? projects = names.FirstOrDefault(name => Same(name, ProjectsFolderName));
    // A file named Projects leaves this false, so it still counts as user content.
    bool empty = projects != null
      && Directory.Exists(Path.Combine(directory, projects))
      && !Directory.EnumerateFileSystemEntries(Path.Combine(directory, projects)).Any();
    return new(true, names, empty);
  }
}
