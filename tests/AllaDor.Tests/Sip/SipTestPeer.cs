/*
 * A remote SIP terminal for tests, plus helpers shared by the SIP and playback tests. An instance
 * owns a SIPTransport on a loopback UDP port chosen by the OS. The static helpers build a loopback
 * media session, an auto-answering user agent that queues the RTP it receives, and outgoing calls
 * as a given extension. They also hand-write REGISTER requests with optional digest auth, decode
 * µ-law, and poll for a condition.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.Media;
using SIPSorcery.Net;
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
        // Read after the channel binds port 0, giving the actual port.
        Port = channel.ListeningSIPEndPoint!.Port;
    }

    public static int FreeUdpPort()
    {
        // The probe socket is disposed on return, so the caller binds the port afterwards.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Binds to loopback, takes RTP ports from 41000–41199, and accepts RTP from any source
    /// address.
    /// </summary>
    public static VoIPMediaSession CreateMedia() =>
        new(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = new AudioExtrasSource(new AudioEncoder(), new AudioSourceOptions()) },
            BindAddress = IPAddress.Loopback,
            RtpPortRange = new PortRange(41000, 41199)
        }) { AcceptRtpFromAny = true };

    /// <summary>在 <paramref name="transport"/> 上自动接听（可延迟 <paramref name="answerDelayMs"/>）来电的终端；收到的 RTP 放入 <paramref name="packets"/>。</summary>
    public static SIPUserAgent AnsweringTerminal(SIPTransport transport, ConcurrentQueue<RTPPacket> packets, int answerDelayMs = 0)
    {
        var agent = new SIPUserAgent(transport, null, true);
        agent.OnIncomingCall += async (ua, request) =>
        {
            await Task.Delay(answerDelayMs);
            var media = CreateMedia();
            // Hooked before answering so the first packets are captured.
            media.OnRtpPacketReceived += (_, _, packet) => packets.Enqueue(packet);
            await ua.Answer(ua.AcceptCall(request), media);
        };
        return agent;
    }

    /// <summary>G.711 µ-law 码字解码为 16 bit 线性样本。</summary>
    public static short MuLawToLinear(byte code)
    {
        // G.711 µ-law codes are stored inverted; low 4 bits are the mantissa, bits 4–6 the
        // exponent, bit 7 the sign, and 0x84 (132) is the bias. Example: 0xFF inverts to 0x00,
        // magnitude 132, result 132 − 132 = 0; 0x7F also gives 0.
        code = (byte)~code;
        var magnitude = (((code & 0x0F) << 3) + 0x84) << ((code & 0x70) >> 4);
        return (short)((code & 0x80) != 0 ? 0x84 - magnitude : magnitude - 0x84);
    }

    /// <summary>以分机 <paramref name="extension"/> 的身份呼叫 <paramref name="uri"/>。</summary>
    public static Task<bool> Call(SIPUserAgent agent, string uri, string extension) =>
        agent.Call(new SIPCallDescriptor(null, null, uri, $"<sip:{extension}@127.0.0.1>", uri, null, null, null,
            SIPCallDirection.Out, null, null, null), CreateMedia(), 0);

    /// <summary>以分机身份向 127.0.0.1:<paramref name="port"/> 发一次 REGISTER（有密码时附 Digest 应答），返回回复原文。</summary>
    public static async Task<string> Register(UdpClient terminal, int port, string extension, string realm, int cseq, string? password = null, string nonce = "")
    {
        // The registrar address, used both in the request line and as the digest uri.
        var uri = $"sip:127.0.0.1:{port}";
        // Digest with qop=auth: response = MD5(HA1:nonce:nc:cnonce:qop:HA2), where HA1 =
        // MD5(user:realm:password) and HA2 = MD5(REGISTER:uri), with nc fixed at 00000001 and
        // cnonce at c1.
        var auth = password is null ? "" :
            $"Authorization: Digest username=\"{extension}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", " +
            $"response=\"{Md5($"{Md5($"{extension}:{realm}:{password}")}:{nonce}:00000001:c1:auth:{Md5("REGISTER:" + uri)}")}\", " +
            "qop=auth, nc=00000001, cnonce=\"c1\"\r\n";
        // Via carries the socket's real port plus rport and a fresh branch per request; From tag
        // and Call-ID stay fixed per extension, and Contact always names port 5060.
        var text = $"REGISTER {uri} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{((IPEndPoint)terminal.Client.LocalEndPoint!).Port};branch=z9hG4bK{Guid.NewGuid():N};rport\r\n" +
                   $"From: <sip:{extension}@127.0.0.1>;tag=t1\r\nTo: <sip:{extension}@127.0.0.1>\r\nCall-ID: reg-{extension}\r\nCSeq: {cseq} REGISTER\r\n" +
                   $"Contact: <sip:{extension}@127.0.0.1:5060>\r\nExpires: 600\r\n{auth}Content-Length: 0\r\n\r\n";
        await terminal.SendAsync(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, port));
        // With no reply within 3 s the cancellation surfaces as an exception.
        var reply = await terminal.ReceiveAsync(new CancellationTokenSource(3000).Token);
        return Encoding.UTF8.GetString(reply.Buffer);
    }

    /// <summary>取 401 挑战后带密码重发 REGISTER，返回最终回复。</summary>
    public static async Task<string> RegisterWithDigest(int port, string extension, string password, string realm = "RENLELIN")
    {
        using var terminal = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var nonce = Nonce(await Register(terminal, port, extension, realm, 1));
        return await Register(terminal, port, extension, realm, 2, password, nonce);
    }

    /// <summary>
    /// Yields an empty string when the text holds no nonce.
    /// </summary>
    public static string Nonce(string challenge) => Regex.Match(challenge, "nonce=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>
    /// Lowercase hex, the form digest hashes are compared in.
    /// </summary>
    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        // Polls every 20 ms up to the timeout, then asserts once more, so a condition that turns
        // true late passes and one that never does fails the test.
        for (var waited = 0; !condition() && waited < timeoutMs; waited += 20)
            await Task.Delay(20);
        Assert.True(condition());
    }

    public void Dispose() => Transport.Shutdown();
}
