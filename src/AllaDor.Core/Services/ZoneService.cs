/*
 * Manages zones kept in the app config: creating and renaming them, their multicast channels, rows
 * for the zone tree, and the zone each terminal belongs to. Create gives each zone its own channel
 * through MulticastChannelService, and UpdateMulticast and AssignTerminal make a new one if the
 * stored channel id no longer resolves. Membership stays unique because a terminal is removed from
 * every zone before it is added to one. No method here saves the config; callers persist the
 * changes.
 */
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

    public Zone? GetById(string id) =>
        _appState.Config.Zones.FirstOrDefault(z => string.Equals(z.Id, id, StringComparison.Ordinal));

    /// <summary>新增分区（可挂在上级分区下），并为其建立自己的组播通道。</summary>
    public Zone Create(string name, string? parentId)
    {
        // A null name becomes empty and is rejected the same way as a blank one.
        string trimmed = name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("分区名称不能为空。", nameof(name));

        string? parent = string.IsNullOrWhiteSpace(parentId) ? null : parentId.Trim();
        // The parent id is trimmed and must name a zone that already exists.
        if (parent is not null && GetById(parent) is null)
            throw new InvalidOperationException("上级分区不存在。");

        // The new channel is named after the trimmed zone name and created before the zone is
        // added to the list.
        var zone = new Zone { Name = trimmed, ParentId = parent, MulticastChannelId = _channels.CreateForZone(trimmed).Id };
        _appState.Config.Zones.Add(zone);
        return zone;
    }

    public bool Rename(string id, string newName)
    {
        var zone = GetById(id);
        if (zone is null) return false;

        string trimmed = newName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("分区名称不能为空。");

        zone.Name = trimmed;
        return true;
    }

    /// <summary>设置分区组播组（写入分区绑定的通道；无通道时先建）；分区不存在返回 null。</summary>
    public MulticastChannel? UpdateMulticast(string id, string host, int port)
    {
        var zone = GetById(id);
        if (zone is null) return null;

        // A missing or stale channel id is replaced by a new channel before the address is
        // written, so the update lands on a channel that exists.
        if (MulticastChannelMembership.FindById(_appState.Config.MulticastChannels, zone.MulticastChannelId) is null)
            zone.MulticastChannelId = _channels.CreateForZone(zone.Name).Id;
        _channels.UpdateAddress(zone.MulticastChannelId!, host, port);
        return _channels.GetById(zone.MulticastChannelId!);
    }

    /// <summary>分区目录树展示行：先序遍历，上级不存在的分区作为根。</summary>
    public IReadOnlyList<ZoneDisplayRow> GetDisplayRows()
    {
        var zones = _appState.Config.Zones;
        var ids = zones.Select(static z => z.Id).ToHashSet(StringComparer.Ordinal);
        // Zones whose ParentId is null or names a missing zone fall under the null key and become
        // roots; a zone with parent "x" and no zone "x" shows at depth 0.
        var children = zones.ToLookup(z => z.ParentId is not null && ids.Contains(z.ParentId) ? z.ParentId : null);
        var rows = new List<ZoneDisplayRow>();
        void Add(Zone zone, int depth)
        {
            rows.Add(new ZoneDisplayRow
            {
                Id = zone.Id,
                Name = zone.Name,
                ParentId = zone.ParentId,
                Depth = depth,
                DeviceCount = zone.TerminalIds.Count,
                ChildCount = children[zone.Id].Count(),
            });
            // Children are added right after their parent, giving a pre-order list in config order
            // with depth increasing by one per level.
            foreach (var child in children[zone.Id])
                Add(child, depth + 1);
        }

        foreach (var root in children[null])
            Add(root, 0);
        return rows;
    }

    /// <summary>把终端移入分区（从其它分区移出）；分区不存在返回 false。</summary>
    public bool AssignTerminal(string zoneId, string terminalId)
    {
        var zone = GetById(zoneId);
        if (zone is null)
            return false;

        // Removing first keeps the terminal in at most one zone, including when it is assigned
        // again to the same zone.
        UnassignTerminal(terminalId);
        zone.TerminalIds.Add(terminalId);
        // Same channel recovery as UpdateMulticast, applied after the terminal is added.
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
            // Ids compare ordinally; all copies of the id in a zone are removed, and the result is
            // true if any zone held it.
            if (zone.TerminalIds.RemoveAll(id => string.Equals(id, terminalId, StringComparison.Ordinal)) > 0)
                removed = true;
        }

        return removed;
    }
}
