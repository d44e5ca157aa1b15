/*
 * With a fake SIP caller, checks that LoopbackRelayService mutes the default render endpoint while
 * relaying. When StopAsync's token is cancelled during hangup, relaying must still end and the
 * speaker must be unmuted before the cancellation surfaces.
 */
using AllaDor.Contracts.Models;
using AllaDor.Playback;
using AllaDor.Tests.Core;
using NAudio.CoreAudioApi;

namespace AllaDor.Tests.Playback;

/// <summary>本机播放转发：采集与扬声器为 NAudio.Windows 替身，呼叫层为替身。</summary>
public sealed class LoopbackRelayServiceTests
{
    [Fact]
    public async Task StopCancelledDuringHangup_StillEndsTheRelayAndRestoresTheSpeaker()
    {
        var terminal = new Terminal { Name = "t1", IpAddress = "127.0.0.1", SipExtension = "8001", SipPassword = "pw" };
        var sip = new FakeSipBroadcastCaller();
        using var relay = new LoopbackRelayService(sip, () => [terminal], () => []);
        var speaker = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).AudioEndpointVolume;
        await relay.StartAsync([terminal.Id]);
        Assert.True(speaker.Mute);

        using var cts = new CancellationTokenSource();
        // The token is cancelled from inside the fake's hangup path, so the stop is interrupted
        // midway.
        sip.BeforeHangupLive = cts.Cancel;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => relay.StopAsync(cts.Token));
        Assert.False(relay.IsRelaying);
        Assert.False(speaker.Mute);
    }
}
