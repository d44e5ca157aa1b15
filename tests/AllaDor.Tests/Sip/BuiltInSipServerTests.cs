/*
 * Tests REGISTER handling with digest authentication by sending hand-written datagrams through
 * SipTestPeer.Register. The first test walks through a 401 challenge, then a 403 for a wrong
 * password with no registration recorded. It ends with a 200 carrying the configured expiry and a
 * registration that holds the extension, source IP and the credential's TerminalId. The theory
 * runs against both registrar classes. It checks that another socket's unauthenticated REGISTER
 * for the same extension does not void the nonce given to the first.
 */
using System.Net;
using System.Net.Sockets;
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
        // Every attempt shares the socket and SipTestPeer's fixed Call-ID; only CSeq and
        // credentials change.
        Task<string> Register(int cseq, string? password = null, string nonce = "") =>
            SipTestPeer.Register(terminal, port, "2001", "RENLELIN", cseq, password, nonce);

        var challenge = await Register(1);
        Assert.StartsWith("SIP/2.0 401", challenge);
        Assert.Contains("WWW-Authenticate: Digest realm=\"RENLELIN\"", challenge);
        // The same nonce is used after the failed attempt, so a wrong password must not consume
        // it.
        var nonce = SipTestPeer.Nonce(challenge);

        Assert.StartsWith("SIP/2.0 403", await Register(2, "wrong", nonce));
        Assert.Empty(server.GetActiveRegistrations());

        var ok = await Register(3, "secret", nonce);
        Assert.StartsWith("SIP/2.0 200", ok);
        // The reply carries DefaultExpiresSeconds (120), not the 600 the request asked for.
        Assert.Contains("Expires: 120", ok);
        var registration = Assert.Single(server.GetActiveRegistrations());
        Assert.Equal(("2001", "127.0.0.1", "t1"), (registration.Extension, registration.RemoteIp, registration.TerminalId));
        // Lookup by extension returns the same object as the listing.
        Assert.Same(registration, server.FindActiveRegistration("2001"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Register_PendingChallengeSurvivesAnotherUnauthenticatedRegister(bool socketRegistrar)
    {
        var port = SipTestPeer.FreeUdpPort();
        using ISipRegistrarService server = socketRegistrar ? new BuiltInSipRegistrarService() : new BuiltInSipServerService();
        server.Start(new SipRegistrarOptions { BindAddress = "127.0.0.1", Port = port },
            [new SipAccountCredential { Extension = "2001", Password = "secret" }]);
        using var terminal = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        var nonce = SipTestPeer.Nonce(await SipTestPeer.Register(terminal, port, "2001", "RENLELIN", 1));
        // The second socket gets its own 401, a fresh challenge for the same extension.
        Assert.StartsWith("SIP/2.0 401", await SipTestPeer.Register(other, port, "2001", "RENLELIN", 1));
        // The first socket's earlier nonce must still be accepted.
        Assert.StartsWith("SIP/2.0 200", await SipTestPeer.Register(terminal, port, "2001", "RENLELIN", 2, "secret", nonce));
    }
}
