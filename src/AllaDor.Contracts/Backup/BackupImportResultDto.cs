/*
 * Outcome of a backup import; PreRestoreBackupFileName stays null when not set.
 */
namespace AllaDor.Contracts.Backup;

public sealed class BackupImportResultDto
{
    public string Message { get; init; } = string.Empty;

    public bool RequiresRestart { get; init; }

    public string? PreRestoreBackupFileName { get; init; }
}
