/*
 * Provides validity checks and automatic address assignment for ordinary multicast channels. An
 * endpoint is valid only if the host parses as IPv4 with a first octet from 224 through 239 and
 * the port is between 1024 and 65535.
 */
using System.Net;
using System.Net.Sockets;
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>普通组播通道默认：239.1.1.N，广播主端口 5004（热点见 <see cref="HotspotMulticastChannelDefaults"/>）。</summary>
public static class MulticastChannelDefaults
{
    public const string AddressPrefix = "239.1.1.";
    public const int DefaultPort = 5004;

    public static bool HasValidMulticast(MulticastChannel channel) => IsValidEndpoint(channel.Host, channel.Port);

    /// <summary>IPv4 组播地址（224.0.0.0/4）且端口 1024～65535。</summary>
    public static bool IsValidEndpoint(string? host, int port) =>
        port is >= 1024 and <= 65535
        && IPAddress.TryParse(host?.Trim(), out var ip)
        && ip.AddressFamily == AddressFamily.InterNetwork
        && ip.GetAddressBytes()[0] is >= 224 and <= 239;

    /// <summary>新建或未配置时赋予下一个未占用的 239.1.1.N : 5004。</summary>
    public static void AssignIfUnset(MulticastChannel channel, IReadOnlyList<MulticastChannel> all)
    {
        // A channel that already has any valid endpoint keeps it, even if another channel uses the
        // same host.
        if (HasValidMulticast(channel))
            return;
        // Hosts are compared trimmed and ordinally, so a neighbour whose host differs only by
        // surrounding spaces still marks that address as used.
        var used = all.Select(c => c.Host?.Trim()).ToHashSet(StringComparer.Ordinal);
        // Tries N from 1 up to 254. For example, if .1 and .2 are taken, .3 is assigned with port
        // 5004. If every address is taken, the channel is left unchanged.
        for (var octet = 1; octet <= 254; octet++)
        {
            var host = AddressPrefix + octet;
            if (used.Contains(host))
                continue;
            channel.Host = host;
            channel.Port = DefaultPort;
            return;
        }
    }
}
