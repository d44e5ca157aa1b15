/*
 * Keeps the multicast channel list stored in the shared AppState config. It lists the channels
 * sorted, and adds channels with a fresh sort number and an automatically assigned address. It
 * also renames channels, sets or reassigns their host and port, and deletes them. Every change is
 * made directly on _appState.Config.MulticastChannels, with no locking in this class. Address
 * assignment goes to one of two defaults helpers, chosen by the delivery mode that the injected
 * function returns at that moment. Deletion refuses the system channel, the channel with Id
 * "default", and any channel a zone is still bound to.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>多通道组播：存储 + 地址分配 + 绑定解析。</summary>
public sealed class MulticastChannelService
{
    private readonly AppState _appState;
    /// <summary>
    /// The mode is read on every address assignment, not captured once, so a mode change affects
    /// channels added or reassigned afterwards.
    /// </summary>
    private readonly Func<BroadcastFileMediaDeliveryMode> _getDeliveryMode;

    public MulticastChannelService(
        AppState appState,
        Func<BroadcastFileMediaDeliveryMode>? getDeliveryMode = null)
    {
        _appState = appState;
        // When no mode function is supplied, every assignment takes the Hotspot branch.
        _getDeliveryMode = getDeliveryMode ?? (() => BroadcastFileMediaDeliveryMode.Hotspot);
    }

    /// <summary>
    /// Returns a new sorted copy, ordered by SortNo and then by name ignoring case; for example,
    /// "beta" and "Alpha" both at SortNo 10 come out as Alpha, beta.
    /// </summary>
    public IReadOnlyList<MulticastChannel> GetAll() =>
        _appState.Config.MulticastChannels
            .OrderBy(static c => c.SortNo)
            .ThenBy(static c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public MulticastChannel? GetById(string id) =>
        MulticastChannelMembership.FindById(_appState.Config.MulticastChannels, id);

    public MulticastChannel Add(string name)
    {
        string trimmed = name.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("通道名称不能为空。", nameof(name));

        var channel = new MulticastChannel
        {
            Name = trimmed,
            SortNo = NextSortNo(),
        };
        // The address is assigned before the channel is added, so the helper receives the existing
        // list without the new channel in it.
        AssignAddress(channel);
        _appState.Config.MulticastChannels.Add(channel);
        return channel;
    }

    public MulticastChannel CreateForZone(string zoneName)
    {
        // Unlike Add, a blank zone name does not throw; it falls back to a fixed name.
        string name = string.IsNullOrWhiteSpace(zoneName) ? "分区组播" : zoneName.Trim();
        var channel = new MulticastChannel
        {
            Name = name,
            SortNo = NextSortNo(),
        };
        AssignAddress(channel);
        _appState.Config.MulticastChannels.Add(channel);
        return channel;
    }

    public bool Rename(string id, string newName)
    {
        var channel = GetById(id);
        if (channel is null) return false;

        string trimmed = newName.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw new ArgumentException("通道名称不能为空。");

        channel.Name = trimmed;
        return true;
    }

    public bool UpdateAddress(string id, string host, int port)
    {
        var channel = GetById(id);
        if (channel is null) return false;

        // Port 0 passes this check only as a request to reassign; any other port below 1024 is
        // rejected further down.
        if (port is < 0 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "组播端口须在 0–65535；0 表示需重新分配。");

        string? trimmedHost = host?.Trim();
        if (port == 0 || string.IsNullOrWhiteSpace(trimmedHost))
        {
            // Host and Port are cleared first so the channel enters AssignAddress with no address
            // set; this path does not call EnsureUniqueEndpoint.
            channel.Host = string.Empty;
            channel.Port = 0;
            AssignAddress(channel);
            return true;
        }

        if (port < 1024)
            throw new ArgumentOutOfRangeException(nameof(port), "组播端口须 ≥ 1024。");

        // The conflict check runs before any field is written, so a clash leaves the channel
        // unchanged.
        EnsureUniqueEndpoint(id, trimmedHost, port);
        channel.Host = trimmedHost;
        channel.Port = port;
        return true;
    }

    public bool Remove(string id)
    {
        var channel = GetById(id);
        if (channel is null) return false;

        // The protection is checked on the stored channel.Id, so both flagged system channels and
        // the "default" Id are refused.
        if (channel.IsSystem || string.Equals(channel.Id, "default", StringComparison.Ordinal))
            throw new InvalidOperationException("系统默认组播通道不可删除。");

        if (_appState.Config.Zones.Any(z =>
                string.Equals(z.MulticastChannelId, id, StringComparison.Ordinal)))
            throw new InvalidOperationException("仍有分区绑定该通道，请先解绑或删除分区。");

        // Returns true when at least one entry with that Id was removed.
        return _appState.Config.MulticastChannels.RemoveAll(c =>
                   string.Equals(c.Id, id, StringComparison.Ordinal)) > 0;
    }

    /// <summary>仅删除已无分区引用且非系统通道的孤儿通道；仍被分区引用则跳过。</summary>
    public int RemoveOrphanChannels(IReadOnlyCollection<string> removedChannelIds)
    {
        if (removedChannelIds.Count == 0)
            return 0;

        // The set of referenced ids is built once before the loop, and blank zone bindings are
        // dropped from it.
        var referenced = _appState.Config.Zones
            .Select(static z => z.MulticastChannelId)
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);

        int removed = 0;
        foreach (string channelId in removedChannelIds)
        {
            if (referenced.Contains(channelId))
                continue;

            // If an id appears twice in the input, the second lookup finds nothing because the
            // channel is already gone, so it is skipped and counted only once.
            var channel = GetById(channelId);
            if (channel is null || channel.IsSystem || string.Equals(channel.Id, "default", StringComparison.Ordinal))
                continue;

            _appState.Config.MulticastChannels.RemoveAll(c =>
                string.Equals(c.Id, channelId, StringComparison.Ordinal));
            // Counts ids processed, not list entries removed.
            removed++;
        }

        return removed;
    }

    private void AssignAddress(MulticastChannel channel)
    {
        var existing = _appState.Config.MulticastChannels;
        if (_getDeliveryMode() == BroadcastFileMediaDeliveryMode.Hotspot)
        {
            HotspotMulticastChannelDefaults.AssignIfUnset(channel, existing);
            return;
        }

        MulticastChannelDefaults.AssignIfUnset(channel, existing);
    }

    private void EnsureUniqueEndpoint(string channelId, string host, int port)
    {
        // Stored hosts are trimmed and compared ignoring case, and the port must match; the
        // channel being edited is excluded by Id, so re-saving its own address is allowed.
        var conflict = _appState.Config.MulticastChannels.FirstOrDefault(c =>
            !string.Equals(c.Id, channelId, StringComparison.Ordinal)
            && string.Equals(c.Host?.Trim(), host, StringComparison.OrdinalIgnoreCase)
            && c.Port == port);
        if (conflict is not null)
            throw new InvalidOperationException(
                $"组播地址 {host}:{port} 已被通道「{conflict.Name}」占用。");
    }

    /// <summary>
    /// Max SortNo plus 10; an empty list gives 0 + 10 = 10, and existing values 10 and 30 give 40.
    /// </summary>
    private int NextSortNo() =>
        _appState.Config.MulticastChannels.Select(static c => c.SortNo).DefaultIfEmpty(0).Max() + 10;
}
