// Stand-in for a Sylara terminal: answers the discovery probes of AllaDor.Device —
// UDP/TCP 8002 JSON probe, SIP NOTIFY "check-online" (200 OK, fetch scan.cfg, SUBSCRIBE to its PNP IP/Port),
// and (with --l2 IFACE) broadcast L2 frames of EtherType 0xF2F3 carrying the same JSON probe.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SharpPcap;

namespace SylaraTerminal;

public sealed partial class SylaraTerminalHost
{
    private readonly List<Socket> _sockets = [];
    private TcpListener? _beacon;
    private Socket? _sipSocket;
    private readonly HttpClient _scanConfigClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private ILiveDevice? _l2;

    private void StartDiscovery()
    {
        var address = IPAddress.Parse(_options.Ip);
        var discovery = Bind(address, _options.DiscoveryPort, false);
        _sipSocket = Bind(address, _options.SipPort, false);
        _loops.Add(Task.Run(() => UdpLoopAsync(discovery, discovery, OnDiscoveryAsync)));
        _loops.Add(Task.Run(() => UdpLoopAsync(_sipSocket, _sipSocket, OnSipAsync)));
        if (!IPAddress.IsLoopback(address))
        {
            // 广播探测只会送到绑定广播地址（或通配）的套接字；多个替身共用端口。
            var discoveryBroadcast = Bind(IPAddress.Broadcast, _options.DiscoveryPort, true);
            var sipBroadcast = Bind(IPAddress.Broadcast, _options.SipPort, true);
            _loops.Add(Task.Run(() => UdpLoopAsync(discoveryBroadcast, discovery, OnDiscoveryAsync)));
            _loops.Add(Task.Run(() => UdpLoopAsync(sipBroadcast, _sipSocket, OnSipAsync)));
        }

        _beacon = new TcpListener(address, _options.DiscoveryPort);
        _beacon.Start();
        _loops.Add(Task.Run(BeaconLoopAsync));
        if (!string.IsNullOrWhiteSpace(_options.L2Interface))
        {
            StartL2(_options.L2Interface);
        }
    }

    private void StartL2(string interfaceName)
    {
        var device = CaptureDeviceList.Instance.FirstOrDefault(d => d.Name == interfaceName)
                     ?? throw new InvalidOperationException("no capture device " + interfaceName);
        var mac = Convert.FromHexString(_options.EffectiveMac.Replace(":", string.Empty));
        device.Open(DeviceModes.None, 100);
        device.Filter = "ether proto 0xf2f3";
        device.OnPacketArrival += (_, capture) =>
        {
            var data = capture.GetPacket().Data;
            if (data.Length <= 14 || data.Take(6).Any(b => b != 0xFF))
            {
                return; // 只应答广播探测帧
            }

            try
            {
                if (DiscoveryReply(Encoding.UTF8.GetString(data, 14, data.Length - 14).TrimEnd('\0')) is not { } reply)
                {
                    return;
                }

                var payload = Encoding.UTF8.GetBytes(reply);
                var frame = new byte[Math.Max(60, 14 + payload.Length)];
                Array.Copy(data, 6, frame, 0, 6);
                mac.CopyTo(frame, 6);
                (frame[12], frame[13]) = (0xF2, 0xF3);
                payload.CopyTo(frame, 14);
                device.SendPacket(frame);
                _log("l2 discovery probe from " + Convert.ToHexString(data, 6, 6));
            }
            catch (System.Text.Json.JsonException)
            {
            }
        };
        device.StartCapture();
        _l2 = device;
    }

    private void CloseDiscovery()
    {
        _l2?.Close();
        _scanConfigClient.Dispose();
        _beacon?.Stop();
        lock (_sockets)
        {
            _sockets.ForEach(s => s.Dispose());
        }
    }

    private Socket Bind(IPAddress address, int port, bool shared)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        if (shared)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        socket.Bind(new IPEndPoint(address, port));
        lock (_sockets)
        {
            _sockets.Add(socket);
        }

        return socket;
    }

    private async Task UdpLoopAsync(Socket receive, Socket send, Func<Socket, string, IPEndPoint, Task> handler)
    {
        var buffer = new byte[8192];
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var result = await receive.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _stop.Token)
                    .ConfigureAwait(false);
                await handler(send, Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes), (IPEndPoint)result.RemoteEndPoint)
                    .ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is SocketException or HttpRequestException or FormatException or System.Text.Json.JsonException)
            {
                _log("discovery error: " + ex.Message);
            }
        }
    }

    private string? DiscoveryReply(string probe)
    {
        var request = JsonNode.Parse(probe);
        return request?["type"]?["item"]?.GetValue<string>() == "discovery" && request["code"] is null
            ? Reply("discovery", "get", "info", Info(null)).ToJsonString()
            : null;
    }

    private async Task OnDiscoveryAsync(Socket socket, string text, IPEndPoint remote)
    {
        if (DiscoveryReply(text) is { } reply)
        {
            await socket.SendToAsync(Encoding.UTF8.GetBytes(reply), SocketFlags.None, remote).ConfigureAwait(false);
            _log($"udp discovery probe from {remote}");
        }
    }

    private async Task BeaconLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var client = await _beacon!.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                var stream = client.GetStream();
                var buffer = new byte[4096];
                var read = await stream.ReadAsync(buffer, _stop.Token).ConfigureAwait(false);
                if (DiscoveryReply(Encoding.UTF8.GetString(buffer, 0, read)) is { } reply)
                {
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(reply), _stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is SocketException or IOException or System.Text.Json.JsonException)
            {
                _log("beacon error: " + ex.Message);
            }
        }
    }

    private async Task OnSipAsync(Socket socket, string message, IPEndPoint remote)
    {
        if (!message.StartsWith("NOTIFY ", StringComparison.Ordinal)
            || Header(message, "Event")?.StartsWith("check-online", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        var ok = new StringBuilder("SIP/2.0 200 OK\r\n");
        foreach (var name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
        {
            var value = Header(message, name);
            ok.Append(name).Append(": ").Append(name == "To" ? value + ";tag=" + Guid.NewGuid().ToString("N")[..8] : value).Append("\r\n");
        }

        ok.Append("Content-Length: 0\r\n\r\n");
        await socket.SendToAsync(Encoding.UTF8.GetBytes(ok.ToString()), SocketFlags.None, remote).ConfigureAwait(false);

        var url = message[(message.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..].Trim();
        var scanConfig = await _scanConfigClient.GetStringAsync(url, _stop.Token).ConfigureAwait(false);
        var pnpIp = Regex.Match(scanConfig, @"PNP IP\s*:\s*(\S+)").Groups[1].Value;
        var pnpPort = int.Parse(Regex.Match(scanConfig, @"PNP Port\s*:\s*(\d+)").Groups[1].Value);
        var mac = _options.EffectiveMac.Replace(":", string.Empty).ToLowerInvariant();
        var local = $"{_options.Ip}:{_options.SipPort}";
        var subscribe =
            $"SUBSCRIBE sip:{mac}@{pnpIp}:{pnpPort} SIP/2.0\r\n" +
            $"Via: SIP/2.0/UDP {local};rport;branch=z9hG4bK{Guid.NewGuid():N}\r\n" +
            "Max-Forwards: 70\r\n" +
            $"From: <sip:{mac}@{_options.Ip}>;tag={Guid.NewGuid().ToString("N")[..8]}\r\n" +
            $"To: <sip:{mac}@{pnpIp}>\r\n" +
            $"Call-ID: {Guid.NewGuid():N}@{_options.Ip}\r\n" +
            "CSeq: 1 SUBSCRIBE\r\n" +
            $"Contact: <sip:{mac}@{local}>\r\n" +
            $"Event: ua-profile;profile-type=\"device\";vendor=\"Sylara\";model=\"{_options.Model}\";version=\"{_options.Version}\"\r\n" +
            "Expires: 0\r\nContent-Length: 0\r\n\r\n";
        await socket.SendToAsync(Encoding.UTF8.GetBytes(subscribe), SocketFlags.None, new IPEndPoint(IPAddress.Parse(pnpIp), pnpPort))
            .ConfigureAwait(false);
        _log($"sip check-online from {remote}, announced to {pnpIp}:{pnpPort}");
    }

    private static string? Header(string message, string name)
    {
        var match = Regex.Match(message, $@"^{Regex.Escape(name)}\s*:\s*(.*?)\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
