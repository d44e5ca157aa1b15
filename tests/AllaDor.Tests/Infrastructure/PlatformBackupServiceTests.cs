using AllaDor.Contracts.Auth;
using AllaDor.Contracts.Models;
using AllaDor.Infrastructure.Auth;
using AllaDor.Infrastructure.Backup;
using AllaDor.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace AllaDor.Tests.Infrastructure;

public sealed class PlatformBackupServiceTests
{
    [Fact]
    public async Task ExportThenImport_RestoresTheChangedDatabase()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var backup = host.Services.GetRequiredService<PlatformBackupService>();
        var store = host.Services.GetRequiredService<IAppConfigDocumentStore>();
        store.Save(new AppConfig { Zones = { new Zone { Name = "备份时分区" } } });
        var (data, fileName) = await backup.ExportAsync();
        Assert.EndsWith(".db", fileName);

        await host.RunAsync<PlatformUserAdminService>(users => users.CreateAsync(
            new CreatePlatformUserRequest { Username = "operator", Password = "op-pass" }, "admin"));
        store.Save(new AppConfig());
        AppConfig? restored = null;
        backup.ConfigRestored += config => restored = config;
        var result = await backup.ImportAsync(new MemoryStream(data));
        Assert.Equal("备份时分区", Assert.Single(restored!.Zones).Name);

        var usernames = await host.RunAsync<PlatformUserAdminService, IReadOnlyList<PlatformUserDto>>(users => users.ListUsersAsync());
        Assert.Equal(["admin"], usernames.Select(x => x.Username));
        Assert.True(result.RequiresRestart);
        var info = backup.GetInfo();
        Assert.Equal(("renlelin.db", result.PreRestoreBackupFileName), (info.DatabaseFileName, info.LatestAutoBackupFileName));
    }

    [Fact]
    public async Task Import_RefusesAFileThatIsNotSqlite()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var backup = host.Services.GetRequiredService<PlatformBackupService>();

        await Assert.ThrowsAsync<InvalidOperationException>(() => backup.ImportAsync(new MemoryStream("not a database"u8.ToArray())));
        Assert.Null(backup.GetInfo().LatestAutoBackupFileName);
    }
}
