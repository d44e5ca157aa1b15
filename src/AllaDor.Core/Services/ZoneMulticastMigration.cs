/*
 * Passes both overloads straight to MulticastChannelMigration.Migrate and returns its change flag.
 * The config overload defaults to Hotspot mode, and the AppState overload gets Hotspot through
 * Migrate(AppState).
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>组播地址已迁入频道表；保留 config 迁移入口。</summary>
public static class ZoneMulticastMigration
{
    public static bool MigrateMissingMulticastAddresses(
        AppConfig config,
        BroadcastFileMediaDeliveryMode deliveryMode = BroadcastFileMediaDeliveryMode.Hotspot)
    {
        return MulticastChannelMigration.Migrate(config, deliveryMode);
    }

    public static bool MigrateMissingMulticastAddresses(AppState appState) =>
        MulticastChannelMigration.Migrate(appState);
}
