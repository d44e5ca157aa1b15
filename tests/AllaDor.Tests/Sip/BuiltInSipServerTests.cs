using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;

namespace AllaDor.Tests.Sip;

public sealed class BuiltInSipServerTests
{
    [Fact]
    public async Task Register_IsChallengedThenAcceptedWithRightDigestOnly()
    {
        var port = SipTestPeer.FreeUdpPort();
        using var server = new BuiltInSipServerService();
        server.Start(new SipRegistrarOptions { BindAddress = "127.0.0.1", Port = port, DefaultExpiresSeconds = 120 },
            [new SipAccountCredential { Extension = "2001", Password = "secret", TerminalId = "t1" }]);
        using var terminal = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var cseq = 0;

        async Task<string> Register(string? password, string nonce = "")
        {
            var uri = $"sip:127.0.0.1:{port}";
            var auth = password is null ? "" :
                $"Authorization: Digest username=\"2001\", realm=\"RENLELIN\", nonce=\"{nonce}\", uri=\"{uri}\", " +
                $"response=\"{Md5($"{Md5($"2001:RENLELIN:{password}")}:{nonce}:00000001:c1:auth:{Md5("REGISTER:" + uri)}")}\", " +
                "qop=auth, nc=00000001, cnonce=\"c1\"\r\n";
            var text = $"REGISTER {uri} SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:{((IPEndPoint)terminal.Client.LocalEndPoint!).Port};branch=z9hG4bKr{++cseq};rport\r\n" +
                       $"From: <sip:2001@127.0.0.1>;tag=t1\r\nTo: <sip:2001@127.0.0.1>\r\nCall-ID: reg-1\r\nCSeq: {cseq} REGISTER\r\n" +
                       $"Contact: <sip:2001@127.0.0.1:5060>\r\nExpires: 600\r\n{auth}Content-Length: 0\r\n\r\n";
            await terminal.SendAsync(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, port));
            var reply = await terminal.ReceiveAsync(new CancellationTokenSource(3000).Token);
            return Encoding.UTF8.GetString(reply.Buffer);
        }

        var challenge = await Register(null);
        Assert.StartsWith("SIP/2.0 401", challenge);
        Assert.Contains("WWW-Authenticate: Digest realm=\"RENLELIN\"", challenge);
        var nonce = Regex.Match(challenge, "nonce=\"([^\"]+)\"").Groups[1].Value;

        Assert.StartsWith("SIP/2.0 403", await Register("wrong", nonce));
        Assert.Empty(server.GetActiveRegistrations());

        var ok = await Register("secret", nonce);
        Assert.StartsWith("SIP/2.0 200", ok);
        Assert.Contains("Expires: 120", ok);
        var registration = Assert.Single(server.GetActiveRegistrations());
        Assert.Equal(("2001", "127.0.0.1", "t1"), (registration.Extension, registration.RemoteIp, registration.TerminalId));
        Assert.Same(registration, server.FindActiveRegistration("2001"));
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
