using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using AllaDor.Contracts.Backup;
using AllaDor.Contracts.Models;
using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Infrastructure.Backup;

/// <summary>
/// SQLite 数据库文件的导出与恢复。恢复前自动把当前库备份到 backups 目录；恢复后把库中的业务配置交给 <see cref="ConfigRestored"/>。
/// </summary>
public sealed class PlatformBackupService(IDbContextFactory<RenlelinAuthDbContext> dbFactory, IAppConfigDocumentStore configStore)
{
    /// <summary>
    /// These are the fixed first 16 bytes of every SQLite database file. Import rejects anything
    /// that does not start with them.
    /// </summary>
    private static readonly byte[] SqliteHeader = "SQLite format 3\0"u8.ToArray();
    /// <summary>
    /// Serializes export and restore copies so they never overlap on the live file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>恢复完成后载入的配置文档（运行中的配置须随之替换，否则下次保存会写回旧配置）。</summary>
    public event Action<AppConfig>? ConfigRestored;

    public BackupInfoDto GetInfo()
    {
        var file = new FileInfo(ResolveDatabasePath());
        var latest = new DirectoryInfo(BackupDirectory(file.FullName)) is { Exists: true } dir
            ? dir.GetFiles("*.db").OrderByDescending(x => x.LastWriteTimeUtc).FirstOrDefault()
            : null;
        return new BackupInfoDto
        {
            DatabaseFileName = file.Name,
            SizeBytes = file.Exists ? file.Length : 0,
            LastModifiedAt = file.Exists ? new DateTimeOffset(file.LastWriteTimeUtc).ToString("O") : null,
            LatestAutoBackupFileName = latest?.Name,
            LatestAutoBackupAt = latest is null ? null : new DateTimeOffset(latest.LastWriteTimeUtc).ToString("O"),
        };
    }

    /// <summary>
    /// Copies through the SQLite backup API into a temp file, holding the gate only for the copy.
    /// The temp file is deleted on every exit path.
    /// </summary>
    public async Task<(byte[] Data, string FileName)> ExportAsync(CancellationToken cancellationToken = default)
    {
        var dbPath = ResolveDatabasePath();
        var tempPath = Path.Combine(Path.GetTempPath(), $"allador-export-{Guid.NewGuid():N}.db");
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                CopyDatabase(dbPath, tempPath);
            }
            finally
            {
                _gate.Release();
            }

            var data = await File.ReadAllBytesAsync(tempPath, cancellationToken).ConfigureAwait(false);
            // The file name uses local time, not UTC.
            return (data, $"{Path.GetFileNameWithoutExtension(dbPath)}-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        }
        finally
        {
            File.Delete(tempPath);
        }
    }

    /// <summary>
    /// The upload is written to a temp file and its header is checked before the gate is taken, so
    /// an invalid file never touches the live database.
    /// </summary>
    public async Task<BackupImportResultDto> ImportAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var dbPath = ResolveDatabasePath();
        var tempPath = Path.Combine(Path.GetTempPath(), $"allador-import-{Guid.NewGuid():N}.db");
        try
        {
            await using (var file = File.Create(tempPath))
            {
                await stream.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            var header = new byte[SqliteHeader.Length];
            await using (var file = File.OpenRead(tempPath))
            {
                if (await file.ReadAtLeastAsync(header, header.Length, false, cancellationToken).ConfigureAwait(false) < header.Length
                    || !header.AsSpan().SequenceEqual(SqliteHeader))
                {
                    throw new InvalidOperationException("备份文件无效：不是 SQLite 数据库。");
                }
            }

            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var backupDir = BackupDirectory(dbPath);
                Directory.CreateDirectory(backupDir);
                var preRestorePath = Path.Combine(backupDir, $"pre-restore-{DateTime.Now:yyyyMMdd-HHmmss}.db");
                // The current database is copied aside before it is overwritten, so a bad restore
                // can be reversed from the backups directory.
                CopyDatabase(dbPath, preRestorePath);
                CopyDatabase(tempPath, dbPath);
                // Clears pooled connections still bound to the replaced file, so later opens see
                // the restored data.
                SqliteConnection.ClearAllPools();
                // Handlers run synchronously while the gate is held. They receive the config
                // loaded from the restored database.
                ConfigRestored?.Invoke(configStore.Load());
                return new BackupImportResultDto
                {
                    Message = "备份已恢复，请重启服务以加载恢复后的配置。",
                    RequiresRestart = true,
                    PreRestoreBackupFileName = Path.GetFileName(preRestorePath),
                };
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            File.Delete(tempPath);
        }
    }

    private string ResolveDatabasePath()
    {
        using var db = dbFactory.CreateDbContext();
        if (!db.Database.IsSqlite())
        {
            throw new InvalidOperationException("当前数据库不是 SQLite 文件，不支持备份与恢复。");
        }

        // The file path comes from the connection string's Data Source and is made absolute.
        return Path.GetFullPath(new SqliteConnectionStringBuilder(db.Database.GetConnectionString()).DataSource);
    }

    private static string BackupDirectory(string dbPath) => Path.Combine(Path.GetDirectoryName(dbPath)!, "backups");

    /// <summary>
    /// With pooling off, each connection is released on dispose. BackupDatabase takes a consistent
    /// copy even while other connections are open.
    /// </summary>
    private static void CopyDatabase(string sourcePath, string targetPath)
    {
        using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourcePath, Pooling = false }.ToString());
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = targetPath, Pooling = false }.ToString());
        source.Open();
        target.Open();
        source.BackupDatabase(target);
    }
}
