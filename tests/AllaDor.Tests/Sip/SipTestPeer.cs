using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;

namespace AllaDor.Tests.Sip;

/// <summary>测试用的远端 SIP 终端（127.0.0.1 上的独立传输与 RTP 会话）。</summary>
internal sealed class SipTestPeer : IDisposable
{
    public SIPTransport Transport { get; } = new();
    public int Port { get; }

    public SipTestPeer()
    {
        var channel = new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 0));
        Transport.AddSIPChannel(channel);
        Port = channel.ListeningSIPEndPoint!.Port;
    }

    public static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public static VoIPMediaSession CreateMedia() =>
        new(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = new AudioExtrasSource(new AudioEncoder(), new AudioSourceOptions()) },
            BindAddress = IPAddress.Loopback,
            RtpPortRange = new PortRange(41000, 41199)
        }) { AcceptRtpFromAny = true };

    /// <summary>以分机 <paramref name="extension"/> 的身份呼叫 <paramref name="uri"/>。</summary>
    public static Task<bool> Call(SIPUserAgent agent, string uri, string extension) =>
        agent.Call(new SIPCallDescriptor(null, null, uri, $"<sip:{extension}@127.0.0.1>", uri, null, null, null,
            SIPCallDirection.Out, null, null, null), CreateMedia(), 0);

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        for (var waited = 0; !condition() && waited < timeoutMs; waited += 20)
            await Task.Delay(20);
        Assert.True(condition());
    }

    public void Dispose() => Transport.Shutdown();
}
