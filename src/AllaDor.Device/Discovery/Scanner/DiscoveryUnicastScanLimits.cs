/*
 * Fixed bounds for unicast discovery scans: a host-count cap, a minimum CIDR prefix length, and a
 * listen-timeout clamp chosen by target count.
 */
using System;

namespace AllaDor.Device.Discovery;

internal static class DiscoveryUnicastScanLimits
{
    internal const int MaxHostsPerScan = 65534;
    internal const int MinCidrPrefixLength = 16;

    /// <summary>目标超过 4096 个时响应窗口上界收紧为 12s，否则为 20s；下界均为 6s。</summary>
    internal static int ResolveListenTimeoutMilliseconds(int requestedTimeoutMilliseconds, int targetCount)
    {
        // For a 30000 ms request, 4096 targets give 20000 ms and 4097 targets give 12000 ms.
        if (targetCount <= 4096)
        {
            return Math.Clamp(requestedTimeoutMilliseconds, 6000, 20000);
        }

        return Math.Clamp(requestedTimeoutMilliseconds, 6000, 12000);
    }
}
