using System.Net;
using System.Net.Sockets;
using AllaDor.Contracts.Models;
using AllaDor.Playback;
using AllaDor.Tests.Core;

namespace AllaDor.Tests.Playback;

/// <summary>默认投送（SipHotspot → 组播扇出）；发组播，须在 lab 网络命名空间内运行。</summary>
public sealed class BroadcastPlaybackServiceTests
{
    [Fact]
    public async Task MulticastSession_UserPauseStopsRtp_OutlastsAPreemptHold_AndEndsWithItsTerminals()
    {
        var dir = Directory.CreateTempSubdirectory("allador-mcast-").FullName;
        var mp3 = Path.Combine(dir, "tone-2s.mp3");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Playback", "tone-2s.mp3"), mp3);
        var group = IPAddress.Parse("239.77.0.9");
        // The receiver binds to the group address on an ephemeral port. The channel below reuses
        // that port, so the fanout sends straight to it.
        using var receiver = new UdpClient(new IPEndPoint(group, 0));
        receiver.JoinMulticastGroup(group);
        var terminal = new Terminal { Name = "t1", IpAddress = "127.0.0.1", Online = true, SipExtension = "8001", SipPassword = "pw" };
        var channel = new MulticastChannel { Id = "c1", IsSystem = true, Host = group.ToString(), Port = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port };
        using var playback = new BroadcastPlaybackService(new FakeSipBroadcastCaller(), () => [terminal], () => [],
            () => [new Zone { Id = "z1", TerminalIds = [terminal.Id], MulticastChannelId = "c1" }], () => [channel]);
        string[] t = [terminal.Id];
        void Flowing() => Assert.True(receiver.Client.Poll(TimeSpan.FromSeconds(2), SelectMode.SelectRead), "no RTP");
        // The sleep lets packets already in flight arrive so they can be drained. Only then must
        // 200 ms pass with nothing new. Without the drain, a late packet would fail the check.
        void Silent()
        {
            IPEndPoint? from = null;
            Thread.Sleep(60);
            while (receiver.Available > 0) receiver.Receive(ref from);
            Assert.False(receiver.Client.Poll(TimeSpan.FromMilliseconds(200), SelectMode.SelectRead));
        }

        await playback.StartAsync(new AudioSource { SourceType = SourceType.PlaylistAudio, ConnectionInfo = mp3 }, t, "s1", loopFilePlayback: true);
        Flowing();

        await playback.PauseSessionAsync("s1");
        Assert.Equal(["s1"], playback.PausedSessionIds);
        Silent();
        // A preemption hold and reconnect must not undo the user's pause. The session stays silent
        // until ResumeSessionAsync.
        await playback.SuspendSessionForPreemptionAsync("s1", t);
        Assert.True(await playback.TryReconnectPreemptedSessionAsync("s1", t));
        Silent();
        await playback.ResumeSessionAsync("s1");
        Assert.False(playback.IsSessionPaused("s1"));
        Flowing();

        await playback.PauseAsync();
        Silent();
        await playback.ResumeAsync();
        Flowing();

        // 停止该会话的全部终端：组播会话随之结束。
        string? ended = null;
        // Subscribe before stopping, since the end of the session is reported only through this
        // event.
        playback.SessionEnded += id => ended = id;
        await playback.StopTerminalsAsync(t);
        Silent();
        Assert.Equal("s1", ended);
        Assert.False(playback.HasSession("s1"));
        await playback.StopAsync();
        Directory.Delete(dir, recursive: true);
    }
}
