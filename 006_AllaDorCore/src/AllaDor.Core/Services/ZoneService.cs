using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>分区与终端归属：一台终端只属于一个分区，分区绑定自己的组播通道。</summary>
public sealed class ZoneService
{
    private readonly AppState _appState;
    private readonly MulticastChannelService _channels;

    public ZoneService(AppState appState, MulticastChannelService channels)
    {
        _appState = appState;
        _channels = channels;
    }

    public IReadOnlyList<Zone> GetAll() => _appState.Config.Zones;

    /// <summary>把终端移入分区（从其它分区移出）；分区不存在返回 false。</summary>
    public bool AssignTerminal(string zoneId, string terminalId)
    {
        var zone = _appState.Config.Zones.FirstOrDefault(z => string.Equals(z.Id, zoneId, StringComparison.Ordinal));
        if (zone is null)
            return false;

        UnassignTerminal(terminalId);
        zone.TerminalIds.Add(terminalId);
        if (MulticastChannelMembership.FindById(_appState.Config.MulticastChannels, zone.MulticastChannelId) is null)
            zone.MulticastChannelId = _channels.CreateForZone(zone.Name).Id;
        return true;
    }

    /// <summary>把终端移出所有分区（回到未分区默认通道）。</summary>
    public bool UnassignTerminal(string terminalId)
    {
        var removed = false;
        foreach (var zone in _appState.Config.Zones)
        {
            if (zone.TerminalIds.RemoveAll(id => string.Equals(id, terminalId, StringComparison.Ordinal)) > 0)
                removed = true;
        }

        return removed;
    }
}
