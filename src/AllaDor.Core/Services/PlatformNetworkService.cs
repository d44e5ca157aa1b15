/*
 * Reports and switches the local IPv4 address used for business traffic. GetStatus combines the
 * saved preferred IP, the discovery service's interface list and the address SipLocalNetwork
 * resolves into one status object. It adds a hint whenever no preference is saved. ApplyAsync
 * validates the new address and persists it through a callback. It then syncs it into
 * PlatformNetworkPreference, stops broadcasting if anything is active and rebinds SIP. It
 * schedules a terminal SIP push when the resolved address changed, and updates a desktop shortcut.
 * The before/after address comparison depends on the preference being synced between the two
 * resolutions.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Network;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

/// <summary>业务网卡查询与切换（UDP/SIP/广播引擎）。</summary>
public sealed class PlatformNetworkService
{
    private readonly IDeviceDiscoveryService _discovery;
    private readonly ISipBroadcastCaller _sipCaller;
    private readonly IBroadcastTaskCoordinator _coordinator;
    private readonly IPlaybackService _playback;
    private readonly SipRegistrarCoordinator _sipRegistrar;
    private readonly TerminalBatchOperations _terminals;
    private readonly IDesktopConsoleShortcutSync _desktopShortcut;
    /// <summary>
    /// Read fresh on each use; after the persist callback, ApplyAsync reads settings back through
    /// this function, so the callback must update what it returns.
    /// </summary>
    private readonly Func<NetworkSettings> _getNetwork;

    public PlatformNetworkService(
        IDeviceDiscoveryService discovery,
        ISipBroadcastCaller sipCaller,
        IBroadcastTaskCoordinator coordinator,
        IPlaybackService playback,
        SipRegistrarCoordinator sipRegistrar,
        TerminalBatchOperations terminals,
        IDesktopConsoleShortcutSync desktopShortcut,
        Func<NetworkSettings> getNetwork)
    {
        _discovery = discovery;
        _sipCaller = sipCaller;
        _coordinator = coordinator;
        _playback = playback;
        _sipRegistrar = sipRegistrar;
        _terminals = terminals;
        _desktopShortcut = desktopShortcut;
        _getNetwork = getNetwork;
    }

    public static void SyncPreference(NetworkSettings network)
    {
        // A null settings object passes null through to the preference.
        PlatformNetworkPreference.SetPreferredLocalIp(network?.PreferredLocalIp);
    }

    public NetworkStatusDto GetStatus()
    {
        // A missing preference is treated as an empty string, which triggers the attention hint
        // below.
        var preferred = (_getNetwork().PreferredLocalIp ?? string.Empty).Trim();
        var interfaces = _discovery.GetInterfaces()
            .Select(MapInterface)
            .ToArray();
        // Only interfaces the policy does not flag as virtual or ignored count as physical.
        int physicalCount = interfaces.Count(x =>
            !LocalNetworkNicPolicy.IsLikelyVirtualOrIgnored(x.InterfaceName, x.InterfaceType));
        string effective = SipLocalNetwork.ResolvePrimaryIPv4() ?? string.Empty;
        string? hint = null;
        if (preferred.Length == 0)
        {
            // With two or more physical NICs the hint asks the user to pick among them; with one
            // or none it gives the generic prompt.
            hint = physicalCount > 1
                ? "检测到多块网卡，请选择接设备的业务网卡。"
                : "请选择业务网卡后再使用发现与广播。";
        }

        return new NetworkStatusDto
        {
            PreferredLocalIp = preferred,
            EffectiveLocalIp = effective,
            Interfaces = interfaces,
            PhysicalNicCount = physicalCount,
            AttentionHint = hint,
        };
    }

    public async Task<ApplyNetworkResultDto> ApplyAsync(
        string? preferredLocalIp,
        Action<string?> persistPreferredLocalIp,
        CancellationToken cancellationToken = default)
    {
        string normalized = (preferredLocalIp ?? string.Empty).Trim();
        // An empty value clears the preference and skips the presence check; a non-empty value
        // must be a currently present local IPv4 address.
        if (normalized.Length > 0 && !SipLocalNetwork.IsPresentLocalIpv4(normalized))
            throw new InvalidOperationException("所选网卡地址当前不可用，请刷新列表后重试。");

        // Captured before anything is persisted so that addressChanged can be computed.
        string addressBefore = SipLocalNetwork.ResolvePrimaryIPv4() ?? string.Empty;

        persistPreferredLocalIp(normalized);
        SyncPreference(_getNetwork());

        string addressAfter = SipLocalNetwork.ResolvePrimaryIPv4() ?? string.Empty;
        // An empty before-value and a real after-value count as a change.
        bool addressChanged = !string.Equals(addressBefore, addressAfter, StringComparison.OrdinalIgnoreCase);

        bool broadcastsStopped = false;
        // Any one of the three busy signals is enough to run both stop calls.
        bool hadBroadcaster = _coordinator.IsBusy || _playback.IsPlaying || _sipCaller.HasActiveCalls;
        if (hadBroadcaster)
        {
            await _coordinator.StopAllSessionsAsync(cancellationToken).ConfigureAwait(false);
            await _playback.StopAsync(cancellationToken).ConfigureAwait(false);
            broadcastsStopped = true;
        }

        // The rebind runs even when the address is unchanged, which is why SipTransportRebound is
        // always reported true.
        await _sipCaller.RebindTransportAsync(cancellationToken).ConfigureAwait(false);
        _sipRegistrar.Registrar.RefreshAdvertisedListenAddress();

        bool sipPushScheduled = false;
        if (addressChanged)
        {
            // A push is scheduled only when the resolved primary address differs, not merely when
            // the preference changed.
            _terminals.ScheduleSipPushAfterLocalAddressChanged();
            sipPushScheduled = true;
        }

        NetworkStatusDto status = GetStatus();
        bool desktopShortcutUpdated = false;
        // Prefers the freshly resolved address and falls back to the requested one; if both are
        // empty, no sync happens and DesktopShortcutUpdated stays false.
        string? syncIp = string.IsNullOrWhiteSpace(status.EffectiveLocalIp)
            ? normalized
            : status.EffectiveLocalIp;
        if (!string.IsNullOrWhiteSpace(syncIp))
        {
            desktopShortcutUpdated = _desktopShortcut.TrySyncToLocalIp(syncIp);
        }

        return new ApplyNetworkResultDto
        {
            Status = status,
            BroadcastsStopped = broadcastsStopped,
            SipTransportRebound = true,
            SipPushScheduled = sipPushScheduled,
            DesktopShortcutUpdated = desktopShortcutUpdated,
        };
    }

    private static NetworkInterfaceDto MapInterface(DeviceDiscoveryInterface item) => new()
    {
        LocalIp = item.LocalIp,
        InterfaceName = item.InterfaceName,
        InterfaceType = item.InterfaceType,
        HasGateway = item.HasGateway,
        IsPreferred = item.IsPreferred,
        SubnetCidr = item.SubnetCidr,
    };
}
