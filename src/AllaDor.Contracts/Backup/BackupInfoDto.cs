/*
 * Size and last-modified time of the database file, plus the newest automatic backup's name and
 * time, with times kept as strings.
 */
namespace AllaDor.Contracts.Backup;

public sealed class BackupInfoDto
{
    public string DatabaseFileName { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public string? LastModifiedAt { get; init; }

    public string? LatestAutoBackupFileName { get; init; }

    public string? LatestAutoBackupAt { get; init; }
}
