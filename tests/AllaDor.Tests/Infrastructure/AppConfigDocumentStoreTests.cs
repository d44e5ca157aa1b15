using AllaDor.Contracts.Models;
using AllaDor.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace AllaDor.Tests.Infrastructure;

public sealed class AppConfigDocumentStoreTests
{
    [Fact]
    public async Task SaveThenLoad_ReturnsTheSavedConfig()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var store = host.Services.GetRequiredService<IAppConfigDocumentStore>();

        var config = new AppConfig();
        config.Zones.Add(new Zone { Name = "一楼大厅" });
        store.Save(config);

        Assert.Equal("一楼大厅", Assert.Single(store.Load().Zones).Name);
        Assert.Equal(Path.Combine(host.ContentRoot, "Data", "renlelin.db"), store.StorageLabel);
    }

    [Fact]
    public async Task EnsureInitialized_ImportsLegacyJsonOnce()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var store = host.Services.GetRequiredService<IAppConfigDocumentStore>();
        var legacyPath = Path.Combine(host.ContentRoot, "Data", "renlelin.json");
        File.WriteAllText(legacyPath, """{"zones":[{"name":"旧配置分区"}]}""");

        Assert.Equal("旧配置分区", Assert.Single(store.EnsureInitialized(legacyPath).Zones).Name);
        Assert.True(File.Exists(legacyPath + ".migrated.bak"));

        File.WriteAllText(legacyPath, """{"zones":[]}""");
        Assert.Equal("旧配置分区", Assert.Single(store.EnsureInitialized(legacyPath).Zones).Name);
    }
}
