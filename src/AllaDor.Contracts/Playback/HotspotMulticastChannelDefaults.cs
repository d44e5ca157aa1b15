/*
 * Checks and hands out multicast addresses of the form 224.1.1.N, each with port 30005+N. A
 * channel counts as valid only with an IPv4 host under that prefix, N in 1..254, and a port in
 * 1024..65535. AssignIfUnset gives any other channel the lowest free N.
 */
using System.Net;
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>热点组播通道默认：224.1.1.x，端口 30006～30259，与广播主端口 5004 分离。</summary>
public static class HotspotMulticastChannelDefaults
{
    public const string AddressPrefix = "224.1.1.";

    /// <summary>端口 = PortBase + N（30006～30259）。</summary>
    public const int PortBase = 30005;

    public const byte MinOctet = 1;
    public const byte MaxOctet = 254;

    public static bool HasValidMulticast(MulticastChannel channel)
    {
        var host = channel.Host?.Trim();
        if (string.IsNullOrWhiteSpace(host) || channel.Port < 1024 || channel.Port > 65535)
            return false;
        if (!IPAddress.TryParse(host, out var ip) || ip.GetAddressBytes().Length != 4)
            return false;
        return TryParseManagedOctet(host, out _);
    }

    /// <summary>在已存在的组播通道中分配下一个可用 224.1.1.N（跳过已占用 N）。</summary>
    public static bool TryAllocateNext(
        IReadOnlyList<MulticastChannel> channels,
        out string host,
        out int port)
    {
        host = string.Empty;
        port = PortBase + 1;

        // Only hosts under the managed prefix mark an octet as taken; other addresses never block
        // allocation.
        var used = new HashSet<int>();
        foreach (var ch in channels)
        {
            if (TryParseManagedOctet(ch.Host, out var octet))
                used.Add(octet);
        }

        for (byte octet = MinOctet; octet <= MaxOctet; octet++)
        {
            if (used.Contains(octet))
                continue;
            host = $"{AddressPrefix}{octet}";
            port = PortBase + octet;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Octets outside 1..254 are pulled to the nearest end, so 0 maps to 30006 and 300 maps to
    /// 30259.
    /// </summary>
    public static int PortForOctet(int octet) => PortBase + Math.Clamp(octet, MinOctet, MaxOctet);

    /// <summary>新建或未配置时赋予 224.1.1.N；端口 30005+N（N≥1 ⇒ 30006+）。</summary>
    public static void AssignIfUnset(MulticastChannel channel, IReadOnlyList<MulticastChannel> all)
    {
        if (HasValidMulticast(channel))
            return;
        // When no octet is free the channel is left unchanged. A channel inside all that has a
        // managed host but a bad port counts its own octet as taken, so it gets a new one.
        if (!TryAllocateNext(all, out var host, out var port))
            return;
        channel.Host = host;
        channel.Port = TryParseManagedOctet(host, out var octet) ? PortForOctet(octet) : port;
    }

    private static bool TryParseManagedOctet(string? host, out int octet)
    {
        octet = 0;
        var value = host?.Trim();
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith(AddressPrefix, StringComparison.Ordinal))
            return false;
        return int.TryParse(value[AddressPrefix.Length..], out octet)
               && octet >= MinOctet
               && octet <= MaxOctet;
    }
}
