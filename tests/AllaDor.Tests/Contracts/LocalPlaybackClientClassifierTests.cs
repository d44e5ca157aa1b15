/*
 * Decides whether a local playback client runs on the server machine or must capture audio in the
 * browser. Loopback addresses and IPv4-mapped server addresses count as the server. So does a
 * client whose address equals the connection's local address once unmapped. Everything else,
 * including an unknown remote, falls back to browser capture.
 */
using System.Net;
using AllaDor.Contracts.BroadcastTasks;

namespace AllaDor.Tests.Contracts;

public sealed class LocalPlaybackClientClassifierTests
{
    /// <summary>
    /// The whitespace-only entry must not break matching against the real server address.
    /// </summary>
    private static readonly string[] ServerIps = ["10.77.0.1", " "];

    [Theory]
    [InlineData("127.0.0.1", null, LocalPlaybackCaptureMode.ServerLoopback)]
    [InlineData("::1", null, LocalPlaybackCaptureMode.ServerLoopback)]
    [InlineData("::ffff:10.77.0.1", null, LocalPlaybackCaptureMode.ServerLoopback)]
    [InlineData("10.77.0.12", "::ffff:10.77.0.12", LocalPlaybackCaptureMode.ServerLoopback)]
    [InlineData("10.77.0.12", "10.77.0.1", LocalPlaybackCaptureMode.BrowserCapture)]
    [InlineData("fe80::1", null, LocalPlaybackCaptureMode.BrowserCapture)]
    public void Classify_DetectsSameMachineClients(string remote, string? connectionLocal, LocalPlaybackCaptureMode expected) =>
        Assert.Equal(expected, LocalPlaybackClientClassifier.Classify(
            IPAddress.Parse(remote), ServerIps, connectionLocal is null ? null : IPAddress.Parse(connectionLocal)));

    [Fact]
    public void Classify_UnknownRemote_FallsBackToBrowserCapture() =>
        Assert.Equal(LocalPlaybackCaptureMode.BrowserCapture, LocalPlaybackClientClassifier.Classify(null, ServerIps));
}
