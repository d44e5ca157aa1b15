// Stand-in for SIPSorcery (not served here): one UDP SIP channel per transport, shared by several user agents;
// responses go to their client transaction (Via branch), in-dialog requests to the user agent owning the Call-ID,
// request retransmissions are absorbed by resending the last response.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.SIP;

public sealed class SIPUDPChannel
{
    internal readonly Socket Socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode = false)
    {
        try { Socket.Bind(endPoint); }
        catch { Socket.Dispose(); throw; }
        ListeningSIPEndPoint = new SIPEndPoint((IPEndPoint)Socket.LocalEndPoint!);
    }

    public SIPEndPoint? ListeningSIPEndPoint { get; }
}

public sealed class SIPTransport
{
    private static readonly TimeSpan TxLifetime = TimeSpan.FromMinutes(3);
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, (DateTime At, SIPResponse? Last)> _serverTx = new();
    private readonly ConcurrentDictionary<string, (DateTime At, Action<SIPResponse> OnResponse)> _clientTx = new();
    internal readonly ConcurrentDictionary<string, Action<SIPRequest>> Dialogs = new();
    private SIPUDPChannel? _channel;
    private DateTime _lastSweep = DateTime.UtcNow;

    public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseInTraceEvent;
    public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        // Each call replaces the single channel used for sending, whereas SIPSorcery's transport
        // keeps every channel added to it.
        _channel = channel;
        _ = Task.Run(() => ReceiveLoopAsync(channel));
    }

    public void Shutdown()
    {
        _cts.Cancel();
        _channel?.Socket.Dispose();
        Dialogs.Clear();
    }

    /// <summary>
    /// waitForDns is ignored: a host name in the request URI is always resolved with a blocking DNS
    /// lookup, whereas SIPSorcery waits for the lookup only when this is true.
    /// </summary>
    public Task SendRequestAsync(SIPRequest request, bool waitForDns = false)
    {
        var remote = request.URI.ToIPEndPoint();
        var text = request.ToString();
        SIPRequestOutTraceEvent?.Invoke(Local, new SIPEndPoint(remote), request);
        return SendAsync(text, remote);
    }

    public Task SendResponseAsync(SIPResponse response)
    {
        var remote = response.Header.Vias.TopViaHeader!.ResponseTarget();
        var key = TxKey(response.Header, response.Header.CSeqMethod);
        if (_serverTx.ContainsKey(key)) _serverTx[key] = (DateTime.UtcNow, response);
        var text = response.ToString();
        SIPResponseOutTraceEvent?.Invoke(Local, new SIPEndPoint(remote), response);
        return SendAsync(text, remote);
    }

    private SIPEndPoint Local => _channel?.ListeningSIPEndPoint ?? new SIPEndPoint(new IPEndPoint(IPAddress.Any, 0));

    private async Task SendAsync(string text, IPEndPoint remote)
    {
        var channel = _channel ?? throw new InvalidOperationException("No SIP channel.");
        await channel.Socket.SendToAsync(Encoding.UTF8.GetBytes(text), SocketFlags.None, remote).ConfigureAwait(false);
    }

    internal void AddClientTx(SIPRequest request, Action<SIPResponse> onResponse)
    {
        Sweep();
        _clientTx[TxKey(request.Header, request.MethodText)] = (DateTime.UtcNow, onResponse);
    }

    /// <summary>The address the channel is reached at from <paramref name="remote"/> (route lookup when bound to Any).</summary>
    internal IPEndPoint LocalEndPointFor(IPEndPoint remote)
    {
        var local = Local.GetIPEndPoint();
        return local.Address.Equals(IPAddress.Any) ? new IPEndPoint(RouteAddress(remote.Address), local.Port) : local;
    }

    private static IPAddress RouteAddress(IPAddress remote)
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(remote, 9);
        return ((IPEndPoint)probe.LocalEndPoint!).Address;
    }

    private static string TxKey(SIPHeader h, string method) =>
        $"{h.Vias.TopViaHeader?.Branch}|{h.CallId}|{h.CSeq}|{method.ToUpperInvariant()}";

    private async Task ReceiveLoopAsync(SIPUDPChannel channel)
    {
        var buffer = new byte[65535];
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var result = await channel.Socket.ReceiveFromAsync(buffer, SocketFlags.None,
                    new IPEndPoint(IPAddress.Any, 0), _cts.Token).ConfigureAwait(false);
                Dispatch(Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes), (IPEndPoint)result.RemoteEndPoint);
            }
            catch (Exception) when (!_cts.IsCancellationRequested)
            {
                // malformed datagram or ICMP error: drop it and keep receiving
            }
            catch
            {
                return;
            }
        }
    }

    private void Dispatch(string text, IPEndPoint remoteEndPoint)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var remote = new SIPEndPoint(remoteEndPoint);
        if (text.StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
        {
            var response = SIPResponse.ParseSIPResponse(text);
            SIPResponseInTraceEvent?.Invoke(Local, remote, response);
            if (_clientTx.TryGetValue(TxKey(response.Header, response.Header.CSeqMethod), out var client))
                client.OnResponse(response);
            return;
        }

        var request = SIPRequest.ParseSIPRequest(text);
        request.RemoteSIPEndPoint = remote;
        var via = request.Header.Vias.TopViaHeader;
        if (via is null) return;
        via.Set("received", remoteEndPoint.Address.ToString());
        if (via.Has("rport")) via.Set("rport", remoteEndPoint.Port.ToString());
        SIPRequestInTraceEvent?.Invoke(Local, remote, request);

        var isAck = request.Method == SIPMethodsEnum.ACK;
        var key = TxKey(request.Header, isAck ? "INVITE" : request.MethodText);
        if (_serverTx.TryGetValue(key, out var server) && !(isAck && server.Last?.StatusCode is >= 200 and < 300))
        {
            if (!isAck && server.Last is not null) _ = SendResponseAsync(server.Last);
            return;
        }

        if (!isAck)
        {
            Sweep();
            _serverTx[key] = (DateTime.UtcNow, null);
        }

        if (Dialogs.TryGetValue(request.Header.CallId, out var dialog))
        {
            dialog(request);
            return;
        }

        foreach (var handler in SIPTransportRequestReceived?.GetInvocationList() ?? [])
            _ = ((Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>)handler)(Local, remote, request);
    }

    private void Sweep()
    {
        var now = DateTime.UtcNow;
        if (now - _lastSweep < TimeSpan.FromSeconds(10)) return;
        _lastSweep = now;
        foreach (var kv in _serverTx.Where(kv => now - kv.Value.At > TxLifetime)) _serverTx.TryRemove(kv.Key, out _);
        foreach (var kv in _clientTx.Where(kv => now - kv.Value.At > TxLifetime)) _clientTx.TryRemove(kv.Key, out _);
    }
}
