/*
 * Decides whether a playback client runs on the server itself (ServerLoopback) or elsewhere
 * (BrowserCapture). Classify normalizes IPv4-mapped IPv6 addresses. It then tests loopback, then
 * the connection's own local address, and finally the server's IPv4 list by text.
 */
using System.Net;
using System.Net.Sockets;

namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>
/// 控制台「本机」识别：侧车 remote 为 loopback、或与本机 IPv4 一致。
/// </summary>
public static class LocalPlaybackClientClassifier
{
    /// <param name="connectionLocalAddress">TCP 连接的本地终结点地址；与 remote 相同时，即使侧车漏列 IP，也视为本机 loopback。</param>
    public static LocalPlaybackCaptureMode Classify(
        IPAddress? remoteAddress,
        IEnumerable<string> serverLocalIpv4Addresses,
        IPAddress? connectionLocalAddress = null)
    {
        // A missing remote address is treated as non-local.
        if (remoteAddress is null)
        {
            return LocalPlaybackCaptureMode.BrowserCapture;
        }

        var normalized = Normalize(remoteAddress);
        if (IPAddress.IsLoopback(normalized))
        {
            return LocalPlaybackCaptureMode.ServerLoopback;
        }

        // Matching remote and local endpoint addresses count as local even when the IPv4 list
        // omits that address.
        if (connectionLocalAddress is not null)
        {
            var localNormalized = Normalize(connectionLocalAddress);
            if (normalized.Equals(localNormalized))
            {
                return LocalPlaybackCaptureMode.ServerLoopback;
            }
        }

        // Only IPv4 remotes are compared against the list; any other IPv6 address stops here.
        if (normalized.AddressFamily != AddressFamily.InterNetwork)
        {
            return LocalPlaybackCaptureMode.BrowserCapture;
        }

        var remote = normalized.ToString();
        foreach (var local in serverLocalIpv4Addresses)
        {
            // Null or blank entries are skipped; the rest are trimmed before an exact textual
            // match.
            var trimmed = (local ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (string.Equals(trimmed, remote, StringComparison.OrdinalIgnoreCase))
            {
                return LocalPlaybackCaptureMode.ServerLoopback;
            }
        }

        return LocalPlaybackCaptureMode.BrowserCapture;
    }

    private static IPAddress Normalize(IPAddress address)
    {
        // Mapped addresses become plain IPv4 so the loopback test and the IPv4 list comparison
        // both recognize them.
        if (address.IsIPv4MappedToIPv6)
        {
            return address.MapToIPv4();
        }

        return address;
    }
}
