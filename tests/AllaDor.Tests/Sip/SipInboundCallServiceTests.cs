/*
 * Tests SipInboundCallService behind BuiltInSipServerService, with SipTestPeer calling as
 * extension 2001. The constructor wires the service to the hub, a terminal list, a busy flag and a
 * registration lookup that individual tests change. A console call to extension 0 should ring with
 * the caller's details, then answer and hang up without a missed entry. While outbound is busy the
 * call is refused with 486 and listed as missed. The caller's A-law RTP must be decoded into the
 * hub. A peer call to a registered extension is refused busy while an earlier call to it is
 * pending.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace AllaDor.Tests.Sip;

public sealed class SipInboundCallServiceTests : IDisposable
{
    /// <summary>
    /// The caller's extension maps to this terminal, whose name and id the ringing state must
    /// report.
    /// </summary>
    private readonly List<Terminal> _terminals = [new() { Id = "t1", Name = "门厅", SipExtension = "2001", IpAddress = "127.0.0.1" }];
    private readonly SipInboundAudioHub _hub = new();
    private readonly SipInboundCallService _inbound;
    private readonly BuiltInSipServerService _server;
    private readonly SipTestPeer _terminal = new();
    private readonly int _port = SipTestPeer.FreeUdpPort();
    /// <summary>
    /// Read through lambdas at call time, so tests can change these after construction.
    /// </summary>
    private bool _outboundBusy;
    private SipActiveRegistration? _registration;

    public SipInboundCallServiceTests()
    {
        _inbound = new SipInboundCallService(_hub, () => _terminals, () => _outboundBusy, null, _ => _registration);
        _server = new BuiltInSipServerService(_inbound);
        // Started with no credentials; the calls here are not authenticated by the registrar.
        _server.Start(new SipRegistrarOptions { BindAddress = "127.0.0.1", Port = _port }, []);
    }

    [Fact]
    public async Task ConsoleCall_RingsIsAnsweredAndHungUp()
    {
        var caller = new SIPUserAgent(_terminal.Transport, null);
        // Extension 0 addresses the console.
        var call = SipTestPeer.Call(caller, $"sip:0@127.0.0.1:{_port}", "2001");

        await SipTestPeer.WaitUntil(() => _inbound.GetState().Ringing);
        Assert.Equal(("2001", "门厅", "t1"), (_inbound.GetState().CallerExtension, _inbound.GetState().CallerDisplayName, _inbound.GetState().TerminalId));

        await _inbound.AnswerAsync();
        Assert.True(await call.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.True(_inbound.IsConnected && caller.IsCallActive);

        await _inbound.HangupAsync();
        Assert.False(_inbound.HasActiveCall);
        await SipTestPeer.WaitUntil(() => !caller.IsCallActive);
        // An answered call must not appear as missed.
        Assert.Empty(_inbound.GetSnapshot().Missed);
    }

    [Fact]
    public async Task ConsoleCall_WhileBroadcastingIsRefusedBusyAndListedAsMissed()
    {
        // Set before the INVITE so the busy lambda sees it when the call arrives.
        _outboundBusy = true;
        var caller = new SIPUserAgent(_terminal.Transport, null);
        SIPResponse? refusal = null;
        caller.ClientCallFailed += (_, _, response) => refusal = response;

        Assert.False(await SipTestPeer.Call(caller, $"sip:0@127.0.0.1:{_port}", "2001").WaitAsync(TimeSpan.FromSeconds(5)));
        // 486 is SIP Busy Here.
        Assert.Equal(486, refusal?.StatusCode);
        Assert.Equal("2001", Assert.Single(_inbound.GetSnapshot().Missed).CallerExtension);
        Assert.False(_inbound.HasActiveCall);
    }

    [Fact]
    public async Task ConsoleCall_PublishesTheCallersALawAudioDecoded()
    {
        var heard = new ConcurrentQueue<short[]>();
        _hub.Pcm8kMonoPublished += heard.Enqueue;
        var caller = new SIPUserAgent(_terminal.Transport, null);
        string? answer = null;
        // Keep the SDP answer to learn the service's RTP port.
        caller.ClientCallAnswered += (_, response) => answer = response.Body;
        var call = SipTestPeer.Call(caller, $"sip:0@127.0.0.1:{_port}", "2001");
        await SipTestPeer.WaitUntil(() => _inbound.GetState().Ringing);
        await _inbound.AnswerAsync();
        Assert.True(await call.WaitAsync(TimeSpan.FromSeconds(5)));

        using var rtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var rtpPort = int.Parse(Regex.Match(answer!, @"m=audio (\d+)").Groups[1].Value);
        // RTP header: version 2, payload type 8 (PCMA), sequence 1, timestamp 160, SSRC 1, then
        // four A-law codes.
        await rtp.SendAsync(new byte[] { 0x80, 8, 0, 1, 0, 0, 0, 160, 0, 0, 0, 1, 0xD5, 0xC5, 0xAA, 0x2A },
            new IPEndPoint(IPAddress.Loopback, rtpPort));
        await SipTestPeer.WaitUntil(() => !heard.IsEmpty);
        // Exactly one published buffer, holding one decoded sample per code in order.
        Assert.Equal(new short[] { 8, 264, 32256, -32256 }, heard.Single());
        await _inbound.HangupAsync();
    }

    [Fact]
    public async Task PeerCall_WhileAnotherRingsTheCalleeIsRefusedBusy()
    {
        using var callee = new SipTestPeer();
        var invites = 0;
        callee.Transport.SIPTransportRequestReceived += (_, _, _) => Task.FromResult(Interlocked.Increment(ref invites));
        // The lookup returns this registration for any extension, sending calls for 2002 to the
        // callee's port.
        _registration = new SipActiveRegistration { Extension = "2002", Contact = $"<sip:2002@127.0.0.1:{callee.Port}>" };
        _ = SipTestPeer.Call(new SIPUserAgent(_terminal.Transport, null), $"sip:2002@127.0.0.1:{_port}", "2001");
        // The handler counts every request the callee receives; one means the first call was
        // forwarded.
        await SipTestPeer.WaitUntil(() => invites == 1);

        var second = new SIPUserAgent(_terminal.Transport, null);
        SIPResponse? refusal = null;
        second.ClientCallFailed += (_, _, response) => refusal = response;
        Assert.False(await SipTestPeer.Call(second, $"sip:2002@127.0.0.1:{_port}", "2003").WaitAsync(TimeSpan.FromSeconds(5)));
        // The second call is refused busy and the callee still saw only one request, so it was not
        // forwarded.
        Assert.Equal((486, 1), (refusal?.StatusCode, invites));
    }

    public void Dispose()
    {
        _server.Dispose();
        _terminal.Dispose();
    }
}
