/*
 * Keeps the whole application configuration as one camelCase JSON document in row 1 of the
 * biz_app_config table. Load, Save and EnsureInitialized each open a fresh context under one lock,
 * create the table if it is missing, refresh the storage label, and then read or write that row.
 * EnsureInitialized seeds the row from a legacy JSON file on first run and then backs that file
 * up. Parse failures surface as InvalidDataException.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using AllaDor.Contracts.Models;
using AllaDor.Infrastructure.Persistence.Entities;

namespace AllaDor.Infrastructure.Persistence;

public sealed class AppConfigDocumentStore : IAppConfigDocumentStore
{
    /// <summary>
    /// Used for every read and write, including the legacy file. Null properties are omitted, and
    /// because matching stays case-sensitive, keys must be camelCase to bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IDbContextFactory<RenlelinAuthDbContext> _dbFactory;
    /// <summary>
    /// Serializes the public calls within this instance, so the check-then-insert of row 1 cannot
    /// interleave with another call here.
    /// </summary>
    private readonly object _sync = new();
    private string _storageLabel;

    public AppConfigDocumentStore(IDbContextFactory<RenlelinAuthDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
        _storageLabel = "database:DefaultConnection";
    }

    public string StorageLabel => _storageLabel;

    public AppConfig Load()
    {
        lock (_sync)
        {
            using var db = _dbFactory.CreateDbContext();
            EnsureSchema(db);
            RefreshStorageLabel(db);

            // A missing row or a blank Json column yields a default AppConfig instead of an error.
            var row = db.AppConfigDocuments.AsNoTracking().FirstOrDefault(x => x.Id == 1);
            if (row is null || string.IsNullOrWhiteSpace(row.Json))
            {
                return new AppConfig();
            }

            return Deserialize(row.Json);
        }
    }

    public void Save(AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        lock (_sync)
        {
            using var db = _dbFactory.CreateDbContext();
            EnsureSchema(db);
            RefreshStorageLabel(db);

            var json = JsonSerializer.Serialize(config, JsonOptions);
            // Tracked query, so edits to an existing row are saved by SaveChanges as an update.
            var row = db.AppConfigDocuments.FirstOrDefault(x => x.Id == 1);
            if (row is null)
            {
                db.AppConfigDocuments.Add(new AppConfigDocument
                {
                    Id = 1,
                    Json = json,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                });
            }
            else
            {
                row.Json = json;
                row.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
            db.SaveChanges();
        }
    }

    public AppConfig EnsureInitialized(string legacyJsonPath)
    {
        lock (_sync)
        {
            using var db = _dbFactory.CreateDbContext();
            EnsureSchema(db);
            RefreshStorageLabel(db);

            var existing = db.AppConfigDocuments.AsNoTracking().FirstOrDefault(x => x.Id == 1);
            // An already stored document wins, and the legacy file is then neither read nor backed
            // up.
            if (existing is not null && !string.IsNullOrWhiteSpace(existing.Json))
            {
                return Deserialize(existing.Json);
            }

            // A missing file gives a default config that is still stored, so later calls take the
            // early return. An unreadable file throws before anything is written.
            var config = TryReadLegacyJson(legacyJsonPath);
            var json = JsonSerializer.Serialize(config, JsonOptions);
            db.AppConfigDocuments.Add(new AppConfigDocument
            {
                Id = 1,
                Json = json,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            });
            db.SaveChanges();

            // Runs only after SaveChanges succeeds. The legacy file itself is left in place.
            TryBackupLegacyFile(legacyJsonPath);
            return config;
        }
    }

    private void RefreshStorageLabel(RenlelinAuthDbContext db)
    {
        try
        {
            var conn = db.Database.GetDbConnection().ConnectionString;
            if (!string.IsNullOrWhiteSpace(conn) && conn.Contains("Data Source=", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the text after the last Data Source= up to the next semicolon. For
                // example, Data Source=app.db;Cache=Shared gives app.db, resolved against the
                // current directory.
                var raw = conn[(conn.LastIndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) + "Data Source=".Length)..].Split(';')[0].Trim();
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    _storageLabel = Path.GetFullPath(raw);
                    return;
                }
            }
        }
        catch
        {
            // игнорируем: label используется только для диагностики в UI
        }

        // Reached when no value is found or parsing throws, so a stale path is not kept.
        _storageLabel = "database:DefaultConnection";
    }

    /// <summary>
    /// Creates only the config table, idempotently. In-memory uses EnsureCreated, SQLite and SQL
    /// Server run a guarded CREATE, and any other provider must already have the table.
    /// </summary>
    private static void EnsureSchema(RenlelinAuthDbContext db)
    {
        if (db.Database.IsInMemory())
        {
            db.Database.EnsureCreated();
            return;
        }

        if (db.Database.IsSqlite())
        {
            const string sql = @"CREATE TABLE IF NOT EXISTS biz_app_config (
    Id INTEGER NOT NULL CONSTRAINT PK_biz_app_config PRIMARY KEY,
    Json TEXT NOT NULL,
    UpdatedAtUtc TEXT NOT NULL
);";
            db.Database.ExecuteSqlRaw(sql);
            return;
        }

        if (db.Database.IsSqlServer())
        {
            const string sql = @"IF OBJECT_ID(N'biz_app_config', N'U') IS NULL
BEGIN
    CREATE TABLE biz_app_config (
        Id INT NOT NULL CONSTRAINT PK_biz_app_config PRIMARY KEY,
        Json NVARCHAR(MAX) NOT NULL,
        UpdatedAtUtc DATETIMEOFFSET NOT NULL
    );
END";
            db.Database.ExecuteSqlRaw(sql);
        }
    }

    private static AppConfig Deserialize(string json)
    {
        try
        {
            // A literal null document becomes a default config. Other failures are wrapped with
            // the original as the inner exception.
            return JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"数据库中的配置无法解析（{ex.Message}）", ex);
        }
    }

    private static AppConfig TryReadLegacyJson(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new AppConfig();
        }

        try
        {
            var content = File.ReadAllText(path);
            return JsonSerializer.Deserialize<AppConfig>(content, JsonOptions) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"配置文件无法读取：{path}（{ex.Message}）", ex);
        }
    }

    private static void TryBackupLegacyFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            // An existing backup is never overwritten, so the first copy is kept.
            var backupPath = path + ".migrated.bak";
            if (!File.Exists(backupPath))
            {
                File.Copy(path, backupPath, overwrite: false);
            }
        }
        catch
        {
            // миграционный бэкап не должен блокировать запуск
        }
    }
}
