namespace Backup.RalroTra;

/// <summary>The names of the folders the settings migration leaves in the Admin folder.</summary>
public static class RalroTraMigration
{
    /// <summary>The folder that holds the backup the migration makes before it moves anything.</summary>
    public const string BackupPrefix = "RalroTraMigrationBackup";

    /// <summary>The folder that holds what a restore of that backup puts aside.</summary>
    public const string RestorePrefix = "RalroTraMigrationRestore";
}
