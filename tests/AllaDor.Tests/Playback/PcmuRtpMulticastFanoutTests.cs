/*
 * Tests PcmuRtpMulticastFanout by aiming its endpoints at loopback UDP sockets and parsing the RTP
 * packets it sends. Input files are built so each 160-sample frame repeats one value, which makes
 * every packet's µ-law payload a single known code. The tests cover looping with gain to two
 * endpoints followed by a stop. They also cover a PlaybackCompleted handler that swaps in a second
 * track, moving TrackGeneration forward by one, and a preempt pause that keeps the play position
 * while a suppressed endpoint receives nothing.
 */
using System.Net;
using System.Net.Sockets;
using AllaDor.Playback;
using NAudio.Codecs;

namespace AllaDor.Tests.Playback;

public sealed class PcmuRtpMulticastFanoutTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("allador-fanout-").FullName;
    /// <summary>
    /// Port 0 lets the OS pick a free port, read back through Port.
    /// </summary>
    private readonly UdpClient _receiver = new(new IPEndPoint(IPAddress.Loopback, 0));

    public void Dispose()
    {
        _receiver.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private int Port => ((IPEndPoint)_receiver.Client.LocalEndPoint!).Port;

    /// <summary>每帧 160 个相同样本，取值依次为 <paramref name="values"/>。</summary>
    private string WritePcm(string name, params short[] values)
    {
        var path = Path.Combine(_dir, name);
        // Each value becomes 160 16-bit samples, one 20 ms frame, in BitConverter's byte order.
        File.WriteAllBytes(path, values.SelectMany(v => Enumerable.Repeat(v, 160)).SelectMany(BitConverter.GetBytes).ToArray());
        return path;
    }

    private byte[] Receive()
    {
        // Poll with a 2 s limit so a silent fanout fails with a message instead of blocking in
        // Receive.
        Assert.True(_receiver.Client.Poll(TimeSpan.FromSeconds(2), SelectMode.SelectRead), "no RTP packet");
        IPEndPoint? from = null;
        return _receiver.Receive(ref from);
    }

    [Fact]
    public void SendsPcmuFramesToEveryEndpoint_LoopsWithGain_AndStops()
    {
        using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var fanout = new PcmuRtpMulticastFanout();
        fanout.AddEndpoint("127.0.0.1", Port, 0);
        fanout.AddEndpoint("127.0.0.1", ((IPEndPoint)other.Client.LocalEndPoint!).Port, 0);
        // Gain 0.5 halves every sample: 1000, -2000, 3000 become the 500, -1000, 1500 asserted
        // below.
        fanout.SetGainScale(0.5f);
        fanout.Start(WritePcm("a.pcm", 1000, -2000, 3000), loop: true);

        // Seven packets from a three-frame file prove playback wraps around.
        var packets = Enumerable.Range(0, 7).Select(_ => Receive()).ToArray();
        Assert.True(other.Client.Poll(TimeSpan.FromSeconds(2), SelectMode.SelectRead));

        for (var i = 0; i < packets.Length; i++)
        {
            var p = packets[i];
            // 12-byte RTP header plus 160 µ-law bytes, one per sample.
            Assert.Equal(12 + 160, p.Length);
            // 0x80 is RTP version 2 with no padding, extension or CSRCs.
            Assert.Equal(0x80, p[0]);
            // Marker bit only on the first packet; wrapping the loop does not set it again.
            Assert.Equal(i == 0 ? 0x80 : 0x00, p[1]);
            // Sequence rises by 1 and timestamp by 160 per packet, unbroken across the wrap.
            Assert.Equal((ushort)(Seq(packets[0]) + i), Seq(p));
            Assert.Equal(Ts(packets[0]) + 160u * (uint)i, Ts(p));
            Assert.All(p[12..], b => Assert.Equal(MuLawEncoder.LinearToMuLawSample((short)(new short[] { 500, -1000, 1500 }[i % 3])), b));
        }

        Assert.True(fanout.IsActive);
        fanout.Stop();
        Assert.False(fanout.IsActive);
        // Let in-flight packets land, drain them, then require 200 ms of quiet to show sending has
        // stopped.
        Thread.Sleep(100);
        while (_receiver.Available > 0)
        {
            Receive();
        }

        Assert.False(_receiver.Client.Poll(TimeSpan.FromMilliseconds(200), SelectMode.SelectRead));
    }

    [Fact]
    public void CompletionCallback_CanReplaceTheTrack_ThenEnds()
    {
        using var fanout = new PcmuRtpMulticastFanout();
        // The third argument shows up as the RTP payload type, asserted as 9 below.
        fanout.AddEndpoint("127.0.0.1", Port, 9);
        var next = WritePcm("b.pcm", 300, 400);
        var completed = 0;
        var ended = new ManualResetEventSlim();
        fanout.PlaybackCompleted += () =>
        {
            // The first completion replaces the track; the second is the real end and releases the
            // wait.
            if (Interlocked.Increment(ref completed) == 1)
            {
                fanout.ReplacePcm(next, loop: false);
            }
            else
            {
                ended.Set();
            }
        };
        fanout.Start(WritePcm("a.pcm", 100, 200), loop: false);
        var generation = fanout.TrackGeneration;

        // Payload type and first payload byte of four packets: two frames from a.pcm, then two
        // from b.pcm.
        var payloads = Enumerable.Range(0, 4).Select(_ => Receive()).Select(p => (p[1] & 0x7F, p[12])).ToArray();

        Assert.True(ended.Wait(TimeSpan.FromSeconds(2)));
        Assert.Equal(new short[] { 100, 200, 300, 400 }.Select(v => (9, MuLawEncoder.LinearToMuLawSample(v))), payloads);
        Assert.Equal(generation + 1, fanout.TrackGeneration);
        Assert.False(fanout.IsActive);
    }

    [Fact]
    public void PreemptPause_HoldsThePosition_SuppressedEndpointGetsNothing()
    {
        using var suppressed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var fanout = new PcmuRtpMulticastFanout();
        var suppressedPort = ((IPEndPoint)suppressed.Client.LocalEndPoint!).Port;
        fanout.AddEndpoint("127.0.0.1", Port, 0);
        fanout.AddEndpoint("127.0.0.1", suppressedPort, 0);
        fanout.SetEndpointSuppressed($"127.0.0.1:{suppressedPort}", true);
        // Fifty frames valued 100, 200, … 5000, so the value in the resumed packet reveals the
        // play position.
        fanout.Start(WritePcm("a.pcm", Enumerable.Range(1, 50).Select(k => (short)(100 * k)).ToArray()), loop: false);
        var received = new List<byte[]> { Receive() };

        fanout.SetPreemptPaused(true);
        // Packets sent before the pause took effect are drained into received.
        Thread.Sleep(60);
        while (_receiver.Available > 0)
        {
            received.Add(Receive());
        }

        // Nothing may arrive for 150 ms while paused.
        Assert.False(_receiver.Client.Poll(TimeSpan.FromMilliseconds(150), SelectMode.SelectRead));
        fanout.SetPreemptPaused(false);
        var resumed = Receive();

        // Sequence numbering resumes without a gap.
        Assert.Equal((ushort)(Seq(received[^1]) + 1), Seq(resumed));
        // The first packet after resuming carries the marker bit.
        Assert.Equal(0x80, resumed[1] & 0x80);
        // With N frames received before the pause, the next frame holds 100·(N+1); e.g. N = 3
        // gives 400, so no frame was skipped.
        Assert.Equal(MuLawEncoder.LinearToMuLawSample((short)(100 * (received.Count + 1))), resumed[12]);
        // The suppressed endpoint got nothing during the whole test.
        Assert.False(suppressed.Client.Poll(TimeSpan.Zero, SelectMode.SelectRead));
    }

    /// <summary>
    /// RTP sequence number, big-endian in bytes 2–3.
    /// </summary>
    private static ushort Seq(byte[] packet) => (ushort)(packet[2] << 8 | packet[3]);

    /// <summary>
    /// RTP timestamp, big-endian in bytes 4–7.
    /// </summary>
    private static uint Ts(byte[] packet) => (uint)(packet[4] << 24 | packet[5] << 16 | packet[6] << 8 | packet[7]);
}
