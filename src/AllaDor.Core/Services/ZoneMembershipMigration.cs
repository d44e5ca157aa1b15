using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>终端分区归属同步。</summary>
public static class ZoneMembershipMigration
{
    /// <summary>同步配置中终端的分区归属。</summary>
    public static bool SyncTerminalZoneMembership(AppConfig config) =>
        ZoneTerminalMembership.Sync(config);

    /// <summary>按应用状态中的配置同步终端分区归属。</summary>
    public static bool SyncTerminalZoneMembership(AppState appState) =>
        SyncTerminalZoneMembership(appState.Config);
}
