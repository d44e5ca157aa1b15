/*
 * Runs one device discovery scan per request. DiscoverAsync normalizes the mode, clamps the
 * timeout and trims the bind address, then DiscoverAndLogAsync picks a path. "full" and "quick"
 * run UDP, SIP check-online and L2 scans concurrently and merge their results. "unicast" runs a
 * SIP scan over an IPv4 range. Each path writes a readable summary into one instance field, which
 * is reset at the start of every scan, so LastDetailMessage reflects only the most recent scan.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Discovery;

internal sealed class DeviceDiscoveryOrchestrator
{
    /// <summary>
    /// Written by the SIP, L2 and unicast steps and read by the completion log; broadcast runs join
    /// their parts with a full-width semicolon.
    /// </summary>
    private string? _lastDetailMessage;

    internal string? LastDetailMessage => _lastDetailMessage;

    internal async Task<IReadOnlyList<DiscoveryProbeResult>> DiscoverAsync(
        DeviceDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        // Cleared first so a summary left over from an earlier scan cannot reach this scan's log
        // or LastDetailMessage.
        _lastDetailMessage = null;
        var mode = NormalizeMode(request.Mode);
        var timeoutMs = ResolveTimeout(mode, request.TimeoutMilliseconds);
        // A blank or whitespace bind address becomes null, and unicast mode then requires an
        // explicit range.
        var bindLocalIp = string.IsNullOrWhiteSpace(request.BindLocalIp)
            ? null
            : request.BindLocalIp.Trim();

        return await DiscoverAndLogAsync(request, mode, timeoutMs, bindLocalIp, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<DiscoveryProbeResult>> DiscoverBroadcastAsync(
        string? bindLocalIp,
        int timeoutMs,
        bool enrichViaHttp,
        CancellationToken cancellationToken)
    {
        // Quick mode (enrichViaHttp false) tries the TCP beacon instead of HTTP enrichment; full
        // mode does the reverse.
        var udpTask = SylaraUdpDiscovery.ScanAsync(
            timeoutMs,
            bindLocalIp,
            enrichViaHttp: enrichViaHttp,
            trySylaraTcpBeacon: !enrichViaHttp,
            cancellationToken);
        var sipTask = RunSipBroadcastAsync(bindLocalIp, timeoutMs, cancellationToken);
        var l2Task = SylaraL2Discovery.ScanAsync(timeoutMs, bindLocalIp, cancellationToken);

        // All three tasks were started before this await, so they run concurrently; WhenAll faults
        // if any of them throws, but the SIP task turns InvalidOperationException into an empty
        // list itself.
        await Task.WhenAll(udpTask, sipTask, l2Task).ConfigureAwait(false);

        var udpDevices = await udpTask.ConfigureAwait(false);
        var sipDevices = await sipTask.ConfigureAwait(false);
        // Merging happens in two stages: UDP with SIP first, then L2 into that result.
        var merged = DeviceDiscoveryMerge.MergeLists(udpDevices, sipDevices);
        var (l2, l2Stats) = await l2Task.ConfigureAwait(false);
        var final = DeviceDiscoveryMerge.MergeLists(merged, l2);

        LogBroadcastMerge(udpDevices, sipDevices, merged, l2, final);
        // Runs after every task has completed, so any SIP summary is already set and the L2 text
        // is appended after it.
        AppendL2DetailMessage(l2Stats);
        return final;
    }

    private async Task<IReadOnlyList<DiscoveryProbeResult>> RunSipBroadcastAsync(
        string? bindLocalIp,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        try
        {
            // The SIP window is clamped independently of the overall timeout, e.g. quick at 800 ms
            // gets 2000 ms and full at 20000 ms gets 8000 ms.
            var sipTimeoutMs = Math.Clamp(timeoutMs, 2000, 8000);
            var (sipDevices, sipStats) = await DeviceManagerSipDiscovery.RunCheckOnlineBroadcastAsync(
                    bindLocalIp,
                    sipTimeoutMs,
                    cancellationToken)
                .ConfigureAwait(false);
            // A summary is written only if something was sent or received; otherwise the message
            // stays null for L2 to fill.
            if (sipStats.TargetsSent > 0 || sipStats.RawResponses > 0)
            {
                _lastDetailMessage =
                    $"SIP check-online {sipStats.BindLocalIp}:{sipStats.LocalBindPort}，{sipStats.TargetsSent} 发 / {sipStats.RawResponses} 回 / {sipStats.ParseFailures} 失败";
            }

            DeviceDiscoveryLog.Channel("sip-check-online", sipDevices.Count,
                $"bind={sipStats.BindLocalIp}:{sipStats.LocalBindPort} sent={sipStats.TargetsSent} " +
                $"rx={sipStats.RawResponses} parseFail={sipStats.ParseFailures}");
            return sipDevices;
        }
        catch (InvalidOperationException ex)
        {
            // The failure text becomes the summary and the scan continues with the UDP and L2
            // results.
            _lastDetailMessage = ex.Message;
            DeviceDiscoveryLog.Warn($"sip-check-online skipped: {ex.Message}");
            return [];
        }
    }

    private void AppendL2DetailMessage(SylaraL2Discovery.L2ScanStats stats)
    {
        // If L2 saw any traffic, its stats are appended; otherwise a missing Npcap adds its status
        // text; if neither applies, the message is unchanged.
        if (stats.RequestsSent > 0 || stats.RawResponses > 0)
        {
            var l2Msg =
                $"L2 0xF2F3 {stats.InterfaceName ?? "unknown"}，{stats.RequestsSent} 发 / {stats.RawResponses} 回 / {stats.ParseFailures} 失败";
            _lastDetailMessage = string.IsNullOrWhiteSpace(_lastDetailMessage)
                ? l2Msg
                : _lastDetailMessage + "；" + l2Msg;
            return;
        }

        if (!NpcapAvailability.IsAvailable)
        {
            var npcapMsg = NpcapAvailability.StatusMessage ?? "L2 发现不可用。";
            _lastDetailMessage = string.IsNullOrWhiteSpace(_lastDetailMessage)
                ? npcapMsg
                : _lastDetailMessage + "；" + npcapMsg;
        }
    }

    private async Task<IReadOnlyList<DiscoveryProbeResult>> DiscoverUnicastAsync(
        DeviceDiscoveryRequest request,
        string? bindLocalIp,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        var startIp = request.UnicastStartIp?.Trim();
        var endIp = request.UnicastEndIp?.Trim();

        if (string.IsNullOrWhiteSpace(startIp) ||
            (string.IsNullOrWhiteSpace(endIp) && startIp?.Contains('/', StringComparison.Ordinal) != true))
        {
            if (string.IsNullOrWhiteSpace(bindLocalIp))
            {
                // DiscoverAndLogAsync logs this exception and rethrows it to the caller.
                throw new InvalidOperationException("网段扫描需要指定 CIDR/起止 IP，或先选择本机网卡。");
            }

            (startIp, endIp) = DiscoveryNetworkExtensions.DefaultUnicastRangeForInterface(bindLocalIp);
        }
        else
        {
            (startIp, endIp) = DiscoveryNetworkExtensions.ResolveUnicastScanRange(startIp, endIp);
        }

        var targets = DiscoveryNetworkExtensions.ExpandIpv4Range(startIp, endIp);
        // The timeout is derived from both the requested value and the number of targets expanded
        // from the range.
        var timeout = DiscoveryNetworkExtensions.ResolveUnicastDiscoveryTimeout(timeoutMs, targets.Count);

        var (devices, stats) = await DeviceManagerSipDiscovery.RunScanAsync(
                bindLocalIp,
                targets,
                timeout,
                cancellationToken)
            .ConfigureAwait(false);
        DeviceDiscoveryLog.Channel("sip-unicast", devices.Count,
            $"bind={stats.BindLocalIp}:{stats.LocalBindPort} sent={stats.TargetsSent} " +
            $"rx={stats.RawResponses} parseFail={stats.ParseFailures}");

        // Unicast replaces the summary rather than appending, since it is the only writer on this
        // path.
        _lastDetailMessage =
            $"{stats.BindLocalIp}:{stats.LocalBindPort}，{startIp}–{endIp}，{stats.TargetsSent} 发 / {stats.RawResponses} 回 / {stats.ParseFailures} 失败";

        // The port hint is added only when probes went out and nothing at all came back.
        if (stats is { TargetsSent: > 0, RawResponses: 0 })
        {
            _lastDetailMessage +=
                "；无 SIP 回包，请确认 5060 端口未被占用，并检查目标设备 UDP 5060 是否可达";
        }

        return devices;
    }

    /// <summary>
    /// Trimmed and lower-cased, so " FULL " maps to "full"; null or any unknown value maps to
    /// "quick".
    /// </summary>
    private static string NormalizeMode(string? mode) =>
        (mode ?? "quick").Trim().ToLowerInvariant() switch
        {
            "full" => "full",
            "unicast" => "unicast",
            _ => "quick"
        };

    /// <summary>
    /// The default applies when no timeout is given, and any value is clamped to the mode's range;
    /// e.g. quick 100 becomes 800 and full 90000 becomes 60000.
    /// </summary>
    private static int ResolveTimeout(string mode, int? requestedTimeout) => mode switch
    {
        "full" => Math.Clamp(requestedTimeout ?? 20000, 5000, 60000),
        "unicast" => Math.Clamp(requestedTimeout ?? 12000, 6000, 20000),
        _ => Math.Clamp(requestedTimeout ?? 4000, 800, 15000)
    };

    private async Task<IReadOnlyList<DiscoveryProbeResult>> DiscoverAndLogAsync(
        DeviceDiscoveryRequest request,
        string mode,
        int timeoutMs,
        string? bindLocalIp,
        CancellationToken cancellationToken)
    {
        DeviceDiscoveryLog.ScanStart(request, mode, timeoutMs, bindLocalIp);
        try
        {
            IReadOnlyList<DiscoveryProbeResult> result = mode switch
            {
                "full" => await DiscoverBroadcastAsync(bindLocalIp, timeoutMs, enrichViaHttp: true, cancellationToken)
                    .ConfigureAwait(false),
                "unicast" => await DiscoverUnicastAsync(request, bindLocalIp, timeoutMs, cancellationToken)
                    .ConfigureAwait(false),
                _ => await DiscoverBroadcastAsync(bindLocalIp, timeoutMs, enrichViaHttp: false, cancellationToken)
                    .ConfigureAwait(false)
            };

            // Logged after the branch so the summary includes every appended part.
            DeviceDiscoveryLog.ScanComplete(result, _lastDetailMessage);
            return result;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is logged and then rethrown with `throw;`,
            // which keeps the original stack trace.
            DeviceDiscoveryLog.Warn($"scan failed: {ex.Message}");
            throw;
        }
    }

    private static void LogBroadcastMerge(
        IReadOnlyList<DiscoveryProbeResult> udp,
        IReadOnlyList<DiscoveryProbeResult> sip,
        IReadOnlyList<DiscoveryProbeResult> afterUdpSip,
        IReadOnlyList<DiscoveryProbeResult> l2,
        IReadOnlyList<DiscoveryProbeResult> final)
    {
        DeviceDiscoveryLog.Channel("udp-8002", udp.Count);
        DeviceDiscoveryLog.Channel("sip-5060", sip.Count);
        // Logs the total input count against the merged count for each of the two merge stages.
        DeviceDiscoveryLog.MergeStep("udp+sip", udp.Count + sip.Count, afterUdpSip.Count);
        DeviceDiscoveryLog.Channel("l2-f2f3", l2.Count);
        DeviceDiscoveryLog.MergeStep("all", afterUdpSip.Count + l2.Count, final.Count);
    }
}
