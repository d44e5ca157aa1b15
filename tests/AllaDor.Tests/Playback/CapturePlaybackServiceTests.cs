/*
 * Runs CapturePlaybackService and SipBroadcastCaller against a SIPSorcery user agent on loopback
 * port 5060 that answers calls and records RTP. The first test checks that an output level set
 * during a shout does not carry over. After the shout stops and its call ends, a live call on the
 * same caller must deliver samples at the amplitude they were pushed with. The second test stops
 * the service while the first call is still unanswered. It expects the pending start to fail with
 * cancellation, capture to be off, and the terminal's call to end.
 */
using System.Collections.Concurrent;
using System.Net;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;
using AllaDor.Playback;
using AllaDor.Sip;
using AllaDor.Tests.Device;
using AllaDor.Tests.Sip;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace AllaDor.Tests.Playback;

/// <summary>喊话采集经真实 SIP 呼叫层推给 127.0.0.1:5060 上的测试终端（与替身终端测试组共用该端口，串行）。</summary>
[Collection(SylaraTerminalFixture.Collection)]
public sealed class CapturePlaybackServiceTests
{
    [Fact]
    public async Task TaskBoundShoutVolume_EndsWithTheShout_LaterLiveAudioPlaysAtItsOwnLevel()
    {
        var transport = new SIPTransport();
        transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 5060)));
        var packets = new ConcurrentQueue<RTPPacket>();
        var agent = SipTestPeer.AnsweringTerminal(transport, packets);
        var terminal = new Terminal { Name = "t1", IpAddress = "127.0.0.1", SipExtension = "2001", SipPassword = "pw" };
        SipActiveRegistration[] registrations = [];
        using var caller = new SipBroadcastCaller();
        using var capture = new CapturePlaybackService(caller, new SipInboundAudioHub(), () => [terminal], () => registrations);

        await capture.StartAsync([terminal.Id]);
        // Level 4 is applied while the shout runs; the rest of the test checks it is gone once the
        // shout stops.
        capture.SetOutputLevel(4);
        await capture.StopAsync();
        await SipTestPeer.WaitUntil(() => !agent.IsCallActive);
        // Drop the shout's packets so the peak check sees only the later live call.
        packets.Clear();

        // 之后的本机播放转发：同一实时通话层，按其自身电平。
        var targets = SipBroadcastTargetResolver.Resolve([terminal], registrations).Targets;
        Assert.True((await caller.CallAndTalkAsync(targets, CancellationToken.None, true, true)).Success);
        // One 20 ms frame at 8 kHz: 160 samples alternating +8000 and -8000, so the expected peak
        // is known.
        var frame = Enumerable.Range(0, 160).Select(i => (short)(i % 2 == 0 ? 8000 : -8000)).ToArray();
        for (var i = 0; i < 25; i++)
            caller.PushLivePcm8kMono((short[])frame.Clone());
        // 0xFF and 0x7F are the two µ-law codes for zero, so this waits for 20 packets that carry
        // real audio.
        await SipTestPeer.WaitUntil(() => packets.Count(p => p.Payload.Any(b => b is not (0xFF or 0x7F))) >= 20);

        var peak = packets.SelectMany(p => p.Payload).Max(code => Math.Abs((int)SipTestPeer.MuLawToLinear(code)));
        // The window allows for µ-law quantization around the pushed 8000; a gain still left over
        // from the shout would have to stay inside it to pass.
        Assert.InRange(peak, 7000, 9000);
        await caller.HangupLiveCallsAsync(CancellationToken.None);
        transport.Shutdown();
    }

    [Fact]
    public async Task StopWhileTheFirstCallConnects_HangsItUpAndStartFails()
    {
        var transport = new SIPTransport();
        transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 5060)));
        var ringing = new TaskCompletionSource();
        var answer = new TaskCompletionSource();
        // The incoming-call handler accepts at once but waits on answer, so the call stays
        // unanswered while StopAsync runs.
        var agent = new SIPUserAgent(transport, null, true);
        agent.OnIncomingCall += async (ua, request) =>
        {
            var call = ua.AcceptCall(request);
            ringing.TrySetResult();
            await answer.Task;
            await ua.Answer(call, SipTestPeer.CreateMedia());
        };
        var terminal = new Terminal { Name = "t1", IpAddress = "127.0.0.1", SipExtension = "2001", SipPassword = "pw" };
        using var caller = new SipBroadcastCaller();
        using var capture = new CapturePlaybackService(caller, new SipInboundAudioHub(), () => [terminal], () => []);

        // Not awaited: StartAsync must still be connecting when StopAsync is called.
        var start = capture.StartAsync([terminal.Id]);
        await ringing.Task;
        await capture.StopAsync();
        // The terminal answers only after the service has stopped, so the late-answered call must
        // then be hung up by the caller.
        answer.SetResult();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start);
        Assert.False(capture.IsCapturing);
        await SipTestPeer.WaitUntil(() => !agent.IsCallActive);
        transport.Shutdown();
    }
}
