/*
 * Writes discovery-scan diagnostics to the file log under one "Discovery" category: scan start,
 * per-channel counts, each found device, merge step counts and the final result. ScanComplete also
 * runs the duplicate-IP check, so a final list that still holds several rows sharing one IP
 * produces warnings after the summary line. Optional values that are missing print as "-", so
 * lines keep the same shape.
 */
using System.Linq;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Logging;

namespace AllaDor.Device.Discovery;

/// <summary>发现扫描详细日志（通道结果、发现设备、合并与按 IP 去重诊断）。</summary>
internal static class DeviceDiscoveryLog
{
    private const string Category = "Discovery";

    /// <summary>
    /// A null bind address prints as "(auto)". A null end of the unicast range prints as "-".
    /// </summary>
    internal static void ScanStart(DeviceDiscoveryRequest request, string mode, int timeoutMs, string? bindLocalIp)
    {
        RenlelinFileLog.Info(Category, $"scan start mode={mode} timeoutMs={timeoutMs} bind={bindLocalIp ?? "(auto)"} " +
                                   $"unicast={request.UnicastStartIp ?? "-"}..{request.UnicastEndIp ?? "-"}");
    }

    internal static void Channel(string channel, int deviceCount, string? statsLine = null)
    {
        // A blank or whitespace stats line is dropped, so the line ends right after the device
        // count.
        if (string.IsNullOrWhiteSpace(statsLine))
        {
            RenlelinFileLog.Info(Category, $"channel {channel} devices={deviceCount}");
            return;
        }

        RenlelinFileLog.Info(Category, $"channel {channel} devices={deviceCount} {statsLine}");
    }

    internal static void DeviceFound(string channel, DiscoveryProbeResult probe, string? remoteIp = null)
    {
        var remote = string.IsNullOrWhiteSpace(remoteIp) ? probe.IpAddress : remoteIp.Trim();
        var ipDesc = string.Equals(remote, probe.IpAddress, StringComparison.OrdinalIgnoreCase)
            ? "ip=" + probe.IpAddress
            : "ip=" + probe.IpAddress + " remote=" + remote;

        RenlelinFileLog.Info(
            Category,
            $"found {channel} {ipDesc} mac={probe.MacAddress ?? "-"} model={probe.Model ?? "-"} " +
            $"ver={probe.Version ?? "-"} src={probe.Source}");
    }

    internal static void MergeStep(string step, int before, int after)
    {
        RenlelinFileLog.Info(Category, $"merge {step} before={before} after={after}");
    }

    internal static void ScanComplete(IReadOnlyList<DiscoveryProbeResult> devices, string detailMessage)
    {
        RenlelinFileLog.Info(Category, string.IsNullOrWhiteSpace(detailMessage)
            ? $"scan complete devices={devices.Count}"
            : $"scan complete devices={devices.Count} detail={detailMessage}");

        WarnDuplicateIps(devices);
    }

    internal static void Warn(string message)
    {
        RenlelinFileLog.Warn(Category, message);
    }

    /// <summary>
    /// Skips blank IPs, then groups rows by trimmed IP ignoring case. Each group of two or more
    /// rows gives one warning with its row count and up to eight distinct MACs, where a null MAC
    /// shows as "?". An ellipsis is appended when more than eight MACs exist.
    /// </summary>
    internal static void WarnDuplicateIps(IReadOnlyList<DiscoveryProbeResult> devices)
    {
        var duplicateGroups = devices
            .Where(d => !string.IsNullOrWhiteSpace(d.IpAddress))
            .GroupBy(d => d.IpAddress!.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .ToArray();

        if (duplicateGroups.Length == 0)
        {
            return;
        }

        foreach (var group in duplicateGroups)
        {
            var distinctMacs = group.Select(d => d.MacAddress ?? "?").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var macs = string.Join(", ", distinctMacs.Take(8));
            RenlelinFileLog.Warn(
                Category,
                $"duplicate-ip ip={group.Key} rows={group.Count()} macs=[{macs}]" +
                (distinctMacs.Length > 8 ? "…" : string.Empty));
        }
    }
}
