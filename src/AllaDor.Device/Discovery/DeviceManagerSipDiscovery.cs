/*
 * Finds devices on the local network over SIP by sending NOTIFY requests to UDP 5060 and listening
 * on one UDP socket while a local host serves the scan configuration. Sending and receiving run at
 * the same time. A 200 OK answering the NOTIFY records the replying IP, and a later SUBSCRIBE from
 * that IP adds MAC, model and version, and is answered with a 200 OK. DiscoveryScanIdleWait
 * decides when to stop from the time of the last SUBSCRIBE, after which the receive loop is
 * cancelled and awaited before the devices and counters are returned.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace AllaDor.Device.Discovery;

/// <summary>
/// DeviceManager 式 SIP 发现：向设备 UDP 5060 发 NOTIFY（Event: check-online，正文为扫描配置 URL），
/// 设备回 200 OK，再从 <see cref="DeviceManagerScanConfigHost"/> 拉取 scan.cfg，
/// 按其中 PNP IP/Port 向本机发 SUBSCRIBE（From 为 MAC，Event 参数带型号/版本）。
/// </summary>
internal static partial class DeviceManagerSipDiscovery
{
    internal const int SipPort = 5060;
    private const string BroadcastSource = "sip-check-online";
    private const string UnicastSource = "sip-unicast";
    /// <summary>
    /// After every 256 targets the send loop pauses for 5 ms.
    /// </summary>
    private const int SendPauseEvery = 256;

    internal static Task<(IReadOnlyList<DiscoveryProbeResult> Devices, DiscoveryScanStats Stats)> RunCheckOnlineBroadcastAsync(
        string? bindLocalIp,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        var localIp = ResolveLocalIp(bindLocalIp);
        // Broadcast mode targets the limited broadcast address, plus the local subnet's directed
        // broadcast when one can be derived.
        var targets = new List<string> { IPAddress.Broadcast.ToString() };
        if (DiscoveryNetworkExtensions.DirectedBroadcast(localIp) is { } directed)
        {
            targets.Add(directed.ToString());
        }

        return RunAsync(localIp, targets, timeoutMs, BroadcastSource, cancellationToken);
    }

    internal static Task<(IReadOnlyList<DiscoveryProbeResult> Devices, DiscoveryScanStats Stats)> RunScanAsync(
        string? bindLocalIp,
        IReadOnlyList<string> targets,
        int timeoutMs,
        CancellationToken cancellationToken) =>
        RunAsync(ResolveLocalIp(bindLocalIp), targets, timeoutMs, UnicastSource, cancellationToken);

    /// <summary>
    /// Throws when no local interface address can be chosen, so both entry points fail before any
    /// socket is opened.
    /// </summary>
    private static string ResolveLocalIp(string? bindLocalIp) =>
        DiscoveryNetworkExtensions.ResolveScannerBindLocalIp(bindLocalIp)
        ?? throw new InvalidOperationException("没有可用的本机网卡地址，无法进行 SIP 发现，请先选择本机网卡。");

    private static async Task<(IReadOnlyList<DiscoveryProbeResult> Devices, DiscoveryScanStats Stats)> RunAsync(
        string localIp,
        IReadOnlyList<string> targets,
        int timeoutMs,
        string source,
        CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(localIp, out var localAddress))
        {
            throw new InvalidOperationException($"本机网卡地址无效：{localIp}");
        }

        using var socket = BindSipSocket(localAddress);
        // The bound port is read back because BindSipSocket may have fallen back to an ephemeral
        // port; the NOTIFY headers and the config host then use the real port.
        var localPort = ((IPEndPoint)socket.LocalEndPoint!).Port;
        // The config host is disposed asynchronously when RunAsync ends, after the receive loop
        // has stopped.
        await using var configHost = new DeviceManagerScanConfigHost(localIp, localIp, localPort);
        configHost.Start();

        var state = new ScanState(source);
        // Linked so the receive loop stops on caller cancellation or once waiting is over,
        // whichever comes first.
        using var receiveCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var receiveTask = ReceiveLoopAsync(socket, state, receiveCts.Token);
        // The send task gets the caller's token directly, not the receive token, so ending the
        // receive loop does not cancel sending.
        var sendTask = SendNotifiesAsync(socket, localIp, localPort, configHost.ConfigUrl(localIp), targets, cancellationToken);
        DiscoveryScanIdleWait.SendBatchTiming timing;
        try
        {
            timing = await DiscoveryScanIdleWait.WaitForResponsesAsync(
                    sendTask,
                    () => Interlocked.Read(ref state.LastResponseUtcTicks),
                    timeoutMs,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Cancelling in finally ends the loop even if waiting throws; awaiting it before
            // reading state means the dictionary and counters are no longer being written.
            receiveCts.Cancel();
            await receiveTask.ConfigureAwait(false);
        }

        // ProbesSent counts only NOTIFYs handed to the socket; unparsable targets and failed sends
        // are left out.
        var stats = new DiscoveryScanStats(localIp, localPort, timing.ProbesSent, state.RawResponses, state.ParseFailures);
        return (state.Devices.Values.ToArray(), stats);
    }

    /// <summary>优先绑定 5060（设备默认回此端口）；被占用时退回临时端口。</summary>
    private static Socket BindSipSocket(IPAddress localAddress)
    {
        // Broadcast is enabled so sends to the broadcast targets are allowed.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
        try
        {
            socket.Bind(new IPEndPoint(localAddress, SipPort));
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            DeviceDiscoveryLog.Warn($"sip discovery port {SipPort} busy on {localAddress}, using ephemeral port");
            // The scan goes on with an ephemeral port; the Via, From and Contact headers carry
            // that port.
            socket.Bind(new IPEndPoint(localAddress, 0));
        }
        catch (SocketException ex)
        {
            // Other bind errors dispose the socket before the error is wrapped.
            socket.Dispose();
            throw new InvalidOperationException($"SIP 发现无法绑定 {localAddress}（{ex.SocketErrorCode}），请检查本机网卡。", ex);
        }

        return socket;
    }

    private static async Task<DiscoveryScanIdleWait.SendBatchTiming> SendNotifiesAsync(
        Socket socket,
        string localIp,
        int localPort,
        string configUrl,
        IReadOnlyList<string> targets,
        CancellationToken cancellationToken)
    {
        var sent = 0;
        for (var index = 0; index < targets.Count; index++)
        {
            var target = targets[index];
            // Strings that are not IP addresses are skipped quietly but still count toward the
            // pause cadence, since index still advances.
            if (!IPAddress.TryParse(target, out var address))
            {
                continue;
            }

            var message = Encoding.UTF8.GetBytes(BuildNotify(localIp, localPort, target, configUrl));
            try
            {
                await socket.SendToAsync(message, SocketFlags.None, new IPEndPoint(address, SipPort), cancellationToken)
                    .ConfigureAwait(false);
                sent++;
            }
            catch (SocketException ex)
            {
                DeviceDiscoveryLog.Warn($"sip notify to {target} failed: {ex.SocketErrorCode}");
            }

            // With 1000 targets, pauses come after the 256th, 512th and 768th.
            if ((index + 1) % SendPauseEvery == 0)
            {
                await Task.Delay(5, cancellationToken).ConfigureAwait(false);
            }
        }

        // Returns the number sent together with the time sending finished, in UTC ticks.
        return new DiscoveryScanIdleWait.SendBatchTiming(sent, DateTime.UtcNow.Ticks);
    }

    internal static string BuildNotify(string localIp, int localPort, string target, string configUrl)
    {
        // Tag, branch and Call-ID are new GUID-based values for each message; the tag keeps the
        // first 10 hex characters.
        var tag = Guid.NewGuid().ToString("N")[..10];
        // The body is the config URL plus CRLF; Content-Length uses its UTF-8 byte count, so
        // non-ASCII characters are counted as bytes.
        var body = configUrl + "\r\n";
        return
            $"NOTIFY sip:{target}:{SipPort} SIP/2.0\r\n" +
            $"Via: SIP/2.0/UDP {localIp}:{localPort};rport;branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
            "Max-Forwards: 70\r\n" +
            $"From: <sip:devicemanager@{localIp}:{localPort}>;tag={tag}\r\n" +
            $"To: <sip:{target}:{SipPort}>\r\n" +
            $"Call-ID: {Guid.NewGuid():N}@{localIp}\r\n" +
            "CSeq: 1 NOTIFY\r\n" +
            $"Contact: <sip:devicemanager@{localIp}:{localPort}>\r\n" +
            "Event: check-online\r\n" +
            "Subscription-State: terminated\r\n" +
            "Content-Type: text/plain\r\n" +
            $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n" +
            body;
    }

    private static async Task ReceiveLoopAsync(Socket socket, ScanState state, CancellationToken cancellationToken)
    {
        // One buffer is reused for every datagram; each one is decoded to text before the next
        // receive overwrites it.
        var buffer = new byte[8192];
        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try
            {
                received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket error skips that receive and the loop keeps listening.
                continue;
            }

            var remote = (IPEndPoint)received.RemoteEndPoint;
            var text = Encoding.UTF8.GetString(buffer, 0, received.ReceivedBytes);
            // NOTIFY text is dropped before counting, so it never shows up in RawResponses or
            // ParseFailures.
            if (text.StartsWith("NOTIFY ", StringComparison.Ordinal))
            {
                continue; // 本机广播回环
            }

            // Every other datagram counts as raw; those Accept rejects also count as parse
            // failures.
            Interlocked.Increment(ref state.RawResponses);
            if (!state.Accept(text, remote.Address.ToString()))
            {
                Interlocked.Increment(ref state.ParseFailures);
                continue;
            }

            // Responses stop here; only accepted requests, which Accept limits to SUBSCRIBE,
            // update the idle timer and get a reply.
            if (!text.StartsWith("SIP/2.0", StringComparison.Ordinal))
            {
                // 只有带身份的 SUBSCRIBE 才算有效应答；200 OK 后设备还要拉取 scan.cfg。
                Interlocked.Exchange(ref state.LastResponseUtcTicks, DateTime.UtcNow.Ticks);
                await ReplyOkAsync(socket, text, remote, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task ReplyOkAsync(Socket socket, string request, IPEndPoint remote, CancellationToken cancellationToken)
    {
        // Copies Via, From, To, Call-ID and CSeq from the request in that order when present, then
        // adds Expires 0 and an empty body.
        var headers = new StringBuilder("SIP/2.0 200 OK\r\n");
        foreach (var name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
        {
            if (Header(request, name) is { } value)
            {
                headers.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }

        headers.Append("Expires: 0\r\nContent-Length: 0\r\n\r\n");
        try
        {
            // Send errors are ignored; the device is already recorded by Accept.
            await socket.SendToAsync(Encoding.UTF8.GetBytes(headers.ToString()), SocketFlags.None, remote, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SocketException)
        {
        }
    }

    private static string? Header(string message, string name)
    {
        // Finds the first line that starts with the header name, ignoring case; in Multiline mode
        // $ sits before the newline, so \r? drops a trailing CR, and "cseq: 1 NOTIFY" yields "1
        // NOTIFY".
        var match = Regex.Match(message, $@"^{Regex.Escape(name)}\s*:\s*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// The From user part must be 12 to 17 hex digits, colons or hyphens before '@', as in
    /// sip:001122334455@ or the same with separators.
    /// </summary>
    [GeneratedRegex(@"<?sip:([0-9A-Fa-f:\-]{12,17})@", RegexOptions.CultureInvariant)]
    private static partial Regex MacUserPattern();

    /// <summary>
    /// Captures model= and version= parameters, quoted or not; ";model=X1;version=2.0" yields X1
    /// and 2.0.
    /// </summary>
    [GeneratedRegex(@";\s*(model|version)\s*=\s*""?([^"";]*)""?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EventParamPattern();

    private sealed class ScanState(string source)
    {
        /// <summary>
        /// Keyed by remote IP ignoring case; every write here is wrapped in lock(Devices).
        /// </summary>
        internal readonly Dictionary<string, DiscoveryProbeResult> Devices = new(StringComparer.OrdinalIgnoreCase);
        internal int RawResponses;
        internal int ParseFailures;
        /// <summary>
        /// Written by the receive loop and read by the idle wait, both through Interlocked.
        /// </summary>
        internal long LastResponseUtcTicks;

        /// <summary>200 OK 记录在线 IP；SUBSCRIBE 补全 MAC/型号/版本。其它报文计为解析失败。</summary>
        internal bool Accept(string message, string remoteIp)
        {
            if (message.StartsWith("SIP/2.0 ", StringComparison.Ordinal))
            {
                // Only 200 replies whose CSeq method is NOTIFY are accepted; any other response
                // counts as a parse failure.
                if (!message.StartsWith("SIP/2.0 200", StringComparison.Ordinal)
                    || Header(message, "CSeq")?.EndsWith("NOTIFY", StringComparison.OrdinalIgnoreCase) != true)
                {
                    return false;
                }

                lock (Devices)
                {
                    // TryAdd keeps an existing entry, so a late 200 OK does not erase MAC data
                    // from an earlier SUBSCRIBE.
                    Devices.TryAdd(remoteIp, new DiscoveryProbeResult(remoteIp, null, null, null, source));
                }

                return true;
            }

            if (!message.StartsWith("SUBSCRIBE ", StringComparison.Ordinal))
            {
                return false;
            }

            // A missing From header gives an empty match; when NormalizeMac returns null the
            // SUBSCRIBE is rejected and counted as a parse failure.
            var mac = DiscoveryNetworkExtensions.NormalizeMac(MacUserPattern().Match(Header(message, "From") ?? string.Empty).Groups[1].Value);
            if (mac is null)
            {
                return false;
            }

            string? model = null, version = null;
            foreach (Match param in EventParamPattern().Matches(Header(message, "Event") ?? string.Empty))
            {
                // An empty value sets the field to null, and when a parameter repeats the last one
                // wins.
                var value = param.Groups[2].Value.Trim();
                if (param.Groups[1].Value.Equals("model", StringComparison.OrdinalIgnoreCase))
                {
                    model = value.Length > 0 ? value : null;
                }
                else
                {
                    version = value.Length > 0 ? value : null;
                }
            }

            var probe = new DiscoveryProbeResult(remoteIp, mac, model, version, source);
            lock (Devices)
            {
                // SUBSCRIBE data replaces any earlier entry for that IP, including the bare one
                // added from a 200 OK.
                Devices[remoteIp] = probe;
            }

            DeviceDiscoveryLog.DeviceFound(source, probe, remoteIp);
            return true;
        }
    }
}
