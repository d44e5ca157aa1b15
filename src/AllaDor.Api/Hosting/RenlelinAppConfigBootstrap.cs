/*
 * At startup, loads the business configuration and runs a fixed series of seeding and migration
 * steps over it. It then hands the configuration to the application host and saves it only if a
 * step reported a change.
 */
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services;
using AllaDor.Infrastructure.Persistence;

namespace AllaDor.Api.Hosting;

/// <summary>启动时载入业务配置：数据库为空时一次性导入旧版 JSON，执行补齐/迁移后交给 <see cref="RenlelinApplicationHost"/>。</summary>
public static class RenlelinAppConfigBootstrap
{
    public static void LoadIntoHost(
        WebApplication app,
        IServiceScope scope,
        string contentRoot,
        string configPath,
        BroadcastFileMediaDeliveryMode deliveryMode)
    {
        var store = scope.ServiceProvider.GetRequiredService<IAppConfigDocumentStore>();
        var host = scope.ServiceProvider.GetRequiredService<RenlelinApplicationHost>();
        var config = store.EnsureInitialized(configPath);

        // The |= operator on bools evaluates each step even after an earlier one returned true, so
        // all five steps run in order.
        var changed = BuiltinMusicListSeeder.Apply(config, contentRoot);
        changed |= AudioSourceDurationBackfill.Apply(config);
        changed |= TerminalSipLineMigration.Apply(config);
        changed |= MulticastChannelMigration.Migrate(config, deliveryMode);
        changed |= ZoneMembershipMigration.SyncTerminalZoneMembership(config);

        host.OnConfigLoaded(config);
        if (changed)
            store.Save(config);

        app.Logger.LogInformation(
            "配置已载入：{Storage}（终端 {Terminals} 台，任务 {Tasks} 个）",
            store.StorageLabel,
            config.Terminals.Count,
            config.BroadcastTasks.Count);
    }
}
