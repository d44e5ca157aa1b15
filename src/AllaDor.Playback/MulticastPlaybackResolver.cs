using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Playback;

/// <summary>
/// 终端 → 分区 → 组播通道：每个通道一条路由；未划区终端走系统默认通道。
/// 失败时给出 <see cref="BroadcastFileMediaRouting.DescribeSkipReason"/> 的原因码。
/// </summary>
public static class MulticastPlaybackResolver
{
    /// <summary>
    /// Stops at the first terminal that cannot be routed and leaves routes empty. No terminals
    /// gives false with an empty reason code.
    /// </summary>
    public static bool TryResolveAll(
        IReadOnlyList<Terminal> terminals,
        IReadOnlyList<Zone> zones,
        IReadOnlyList<MulticastChannel> channels,
        out IReadOnlyList<MulticastRoute> routes,
        out string skipReasonCode)
    {
        routes = Array.Empty<MulticastRoute>();
        skipReasonCode = string.Empty;
        if (channels.Count == 0)
        {
            skipReasonCode = "no_channels";
            return false;
        }

        var byChannel = new Dictionary<string, (MulticastChannel Channel, List<string> TerminalIds)>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var terminal in terminals)
        {
            // A terminal listed in several zones uses the first zone that lists it.
            var zone = zones.FirstOrDefault(z => z.TerminalIds.Contains(terminal.Id, StringComparer.Ordinal));
            MulticastChannel? channel;
            if (zone is null)
            {
                channel = MulticastChannelMembership.FindSystemDefault(channels);
                if (channel is null)
                {
                    // With no default channel, having no zones at all reports no_zones; otherwise
                    // only this terminal lacks a zone.
                    skipReasonCode = zones.Count == 0 ? "no_zones" : "terminal_no_zone";
                    return false;
                }
            }
            else
            {
                channel = MulticastChannelMembership.FindById(channels, zone.MulticastChannelId);
                if (channel is null)
                {
                    skipReasonCode = "channel_missing";
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(channel.Host) || channel.Port <= 0)
            {
                skipReasonCode = "no_multicast_address";
                return false;
            }

            if (!MulticastChannelDefaults.IsValidEndpoint(channel.Host, channel.Port))
            {
                skipReasonCode = "invalid_multicast_address";
                return false;
            }

            // Terminals on the same channel share one route, and routes are ordered by each
            // channel's first terminal.
            if (!byChannel.TryGetValue(channel.Id, out var group))
            {
                group = (channel, new List<string>());
                byChannel[channel.Id] = group;
                order.Add(channel.Id);
            }

            group.TerminalIds.Add(terminal.Id);
        }

        routes = order
            .Select(id => byChannel[id])
            .Select(g => new MulticastRoute(new MulticastRouteTarget(g.Channel.Id, g.Channel.Host!.Trim(), g.Channel.Port), g.TerminalIds))
            .ToArray();
        return routes.Count > 0;
    }
}
