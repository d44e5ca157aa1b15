using System.Collections.Concurrent;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;
using SIPSorcery.Net;

namespace AllaDor.Tests.Sip;

public sealed class SipBroadcastCallerTests
{
    [Fact]
    public async Task CallAndPlay_DeliversFileAsPcmuFramesToAnsweringTerminal()
    {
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
        caller.FileSessionPlaybackCompleted += id => completed.TrySetResult(id);
        var result = await caller.CallAndPlayAsync(
            [new SipBroadcastTarget { Extension = "2001", DestinationUri = $"sip:2001@127.0.0.1:{terminal.Port}" }],
            path, fileSessionId: "s1");

        Assert.Equal(1, result.ConnectedCount);
        Assert.Equal("s1", await completed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        var received = packets.ToArray();
        Assert.True(received.Length >= 25, $"frames={received.Length}");
        Assert.All(received, p => Assert.Equal((0, 160), (p.Header.PayloadType, p.Payload.Length)));
        Assert.Equal(received.Select((_, i) => received[0].Header.Timestamp + 160u * (uint)i), received.Select(p => p.Header.Timestamp));
        var decoded = received.Take(25).SelectMany(p => p.Payload).Select(SipTestPeer.MuLawToLinear).ToArray();
        for (var i = 0; i < pcm.Length; i++)
            Assert.InRange(decoded[i] - pcm[i], -(Math.Abs(pcm[i]) / 16 + 16), Math.Abs(pcm[i]) / 16 + 16);
        await SipTestPeer.WaitUntil(() => !agent.IsCallActive);
        File.Delete(path);
    }
}
