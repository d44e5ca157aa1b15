/*
 * Tests SipBroadcastCaller against SipTestPeer terminals on loopback. It checks file playback to
 * an answering terminal, covering PCMU framing, timestamps and decoded accuracy. A talk call made
 * without hanging up others must still end the target's running file call. A call that returns at
 * the first connection must still invite its last target. Hotspot multicast start and stop
 * messages must name the same entry.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;
using SIPSorcery.Net;
using SIPSorcery.SIP;

namespace AllaDor.Tests.Sip;

public sealed class SipBroadcastCallerTests
{
    [Fact]
    public async Task CallAndPlay_DeliversFileAsPcmuFramesToAnsweringTerminal()
    {
        // 25 frames of a sawtooth from -24000 to 23700 in steps of 300, repeating every 160
        // samples.
        var pcm = new short[160 * 25];
        for (var i = 0; i < pcm.Length; i++)
            pcm[i] = (short)((i % 160 - 80) * 300);
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, pcm.SelectMany(BitConverter.GetBytes).ToArray());

        using var terminal = new SipTestPeer();
        var packets = new ConcurrentQueue<RTPPacket>();
        var agent = SipTestPeer.AnsweringTerminal(terminal.Transport, packets);

        using var caller = new SipBroadcastCaller();
        var completed = new TaskCompletionSource<string>();
        // Raised with the file session id when playback finishes; the test waits on it.
        caller.FileSessionPlaybackCompleted += id => completed.TrySetResult(id);
        var result = await caller.CallAndPlayAsync(
            [new SipBroadcastTarget { Extension = "2001", DestinationUri = $"sip:2001@127.0.0.1:{terminal.Port}" }],
            path, fileSessionId: "s1");

        Assert.Equal(1, result.ConnectedCount);
        Assert.Equal("s1", await completed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        var received = packets.ToArray();
        // At least 25 packets; a few extra beyond the file's frames are tolerated.
        Assert.True(received.Length >= 25, $"frames={received.Length}");
        // Payload type 0 is PCMU; 160 bytes is one 20 ms frame.
        Assert.All(received, p => Assert.Equal((0, 160), (p.Header.PayloadType, p.Payload.Length)));
        // Timestamps rise by exactly 160 per packet, with no gaps.
        Assert.Equal(received.Select((_, i) => received[0].Header.Timestamp + 160u * (uint)i), received.Select(p => p.Header.Timestamp));
        var decoded = received.Take(25).SelectMany(p => p.Payload).Select(SipTestPeer.MuLawToLinear).ToArray();
        for (var i = 0; i < pcm.Length; i++)
            Assert.InRange(decoded[i] - pcm[i], -(Math.Abs(pcm[i]) / 16 + 16), Math.Abs(pcm[i]) / 16 + 16);
        await SipTestPeer.WaitUntil(() => !agent.IsCallActive);
        File.Delete(path);
    }

    [Fact]
    public async Task CallAndTalk_WithoutHangingUpOthersEndsTheTargetsFileCallBeforeTalking()
    {
        var path = Path.GetTempFileName();
        // 500 silent frames (10 s) keep the file call running when talk starts.
        File.WriteAllBytes(path, new byte[320 * 500]);
        using var terminal = new SipTestPeer();
        SipTestPeer.AnsweringTerminal(terminal.Transport, new ConcurrentQueue<RTPPacket>());
        var requests = new ConcurrentQueue<(SIPMethodsEnum, string)>();
        // Logs each request's method and Call-ID at the terminal so the file call's BYE can be
        // spotted.
        terminal.Transport.SIPRequestInTraceEvent += (_, _, request) => requests.Enqueue((request.Method, request.Header.CallId));
        using var caller = new SipBroadcastCaller();
        SipBroadcastTarget[] targets = [new() { Extension = "2001", DestinationUri = $"sip:2001@127.0.0.1:{terminal.Port}" }];

        Assert.Equal(1, (await caller.CallAndPlayAsync(targets, path, fileSessionId: "s1")).ConnectedCount);
        // The first request seen is the file call's INVITE; its Call-ID names that call.
        var fileCall = requests.First().Item2;
        Assert.Equal(1, (await caller.CallAndTalkAsync(targets, hangupOthersFirst: false)).ConnectedCount);
        await SipTestPeer.WaitUntil(() => requests.Contains((SIPMethodsEnum.BYE, fileCall)));
        // Wait a second after the BYE to show the new live call was not ended with it.
        await Task.Delay(1000);
        Assert.True(caller.AnyLiveExtensionsActive(["2001"]));
        File.Delete(path);
    }

    [Fact]
    public async Task CallAndTalk_FirstReadyStillInvitesTargetsBeyondTheParallelLimit()
    {
        // 14 terminals; the first and last answer at once, the others after 1.5 s.
        var terminals = Enumerable.Range(0, 14).Select(_ => new SipTestPeer()).ToArray();
        var agents = terminals.Select((t, i) =>
            SipTestPeer.AnsweringTerminal(t.Transport, new ConcurrentQueue<RTPPacket>(), i is 0 or 13 ? 0 : 1500)).ToArray();
        var caller = new SipBroadcastCaller();

        var result = await caller.CallAndTalkAsync(terminals.Select((t, i) =>
            new SipBroadcastTarget { Extension = $"{2001 + i}", DestinationUri = $"sip:{2001 + i}@127.0.0.1:{t.Port}" }),
            returnWhenFirstConnected: true);
        Assert.True(result.ConnectedCount >= 1);
        // The call returns once one target connects, yet the last terminal still gets called and
        // answers.
        await SipTestPeer.WaitUntil(() => agents[13].IsCallActive);
        caller.Dispose();
        foreach (var terminal in terminals) terminal.Dispose();
    }

    [Fact]
    public async Task HotspotNotify_StopNamesTheEntryTheStartNamed()
    {
        using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new SipHotspotMusicNotifyTarget("127.0.0.1", "239.1.1.1", 5004,
            DeviceSipPort: ((IPEndPoint)device.Client.LocalEndPoint!).Port);
        using var caller = new SipBroadcastCaller();
        // Reads the next datagram within 3 s and pulls the digits of the mcEntry name attribute.
        async Task<string> EntryName() => Regex.Match(Encoding.UTF8.GetString(
            (await device.ReceiveAsync(new CancellationTokenSource(3000).Token)).Buffer), "mcEntry name=\"(\\d+)\"").Groups[1].Value;

        await caller.NotifyHotspotMusicMulticastStartAsync([target]);
        var started = await EntryName();
        await caller.NotifyHotspotMusicMulticastStopAsync([target]);
        Assert.Equal(started, await EntryName());
        // Ensures a match of two empty strings cannot pass the equality check.
        Assert.NotEmpty(started);
    }
}
