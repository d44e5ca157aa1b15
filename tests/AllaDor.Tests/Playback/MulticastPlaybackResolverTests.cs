/*
 * Tests MulticastPlaybackResolver.TryResolveAll, which turns terminals, zones and channels into
 * multicast routes. In the first test, terminals from two zones that name the same channel merge
 * into one route, with their ids in order. A terminal in no zone lands on the system channel. The
 * theory starts from one terminal, zone and channel that match, breaks one input per case, and
 * expects false, that reason code and an empty route list.
 */
using AllaDor.Contracts.Models;
using AllaDor.Playback;

namespace AllaDor.Tests.Playback;

public sealed class MulticastPlaybackResolverTests
{
    private static readonly Terminal[] Terminals = [new() { Id = "t1" }, new() { Id = "t2" }, new() { Id = "t3" }, new() { Id = "t4" }];

    [Fact]
    public void GroupsTerminalsByZoneChannel_UnzonedOnSystemDefault()
    {
        var channels = new List<MulticastChannel>
        {
            new() { Id = "default", IsSystem = true, Host = "239.1.1.1", Port = 5004 },
            new() { Id = "c2", Host = "239.1.1.2", Port = 5004 }
        };
        var zones = new List<Zone>
        {
            new() { Id = "z1", TerminalIds = ["t1", "t3"], MulticastChannelId = "c2" },
            new() { Id = "z2", TerminalIds = ["t2"], MulticastChannelId = "c2" }
        };

        Assert.True(MulticastPlaybackResolver.TryResolveAll(Terminals, zones, channels, out var routes, out _));

        Assert.Collection(
            routes,
            r => Assert.Equal(("c2", "239.1.1.2", 5004, "t1,t2,t3"), (r.Target.ChannelId, r.Target.Host, r.Target.Port, string.Join(",", r.TerminalIds))),
            r => Assert.Equal(("default", "t4"), (r.Target.ChannelId, string.Join(",", r.TerminalIds))));
    }

    [Theory]
    [InlineData("no_channels")]
    [InlineData("no_zones")]
    [InlineData("terminal_no_zone")]
    [InlineData("channel_missing")]
    [InlineData("no_multicast_address")]
    [InlineData("invalid_multicast_address")]
    public void ReportsWhyNoRoute(string expected)
    {
        var channel = new MulticastChannel { Id = "c1", Host = "239.1.1.1", Port = 5004 };
        var zone = new Zone { Id = "z1", TerminalIds = ["t1"], MulticastChannelId = "c1" };
        var zones = new List<Zone> { zone };
        var channels = new List<MulticastChannel> { channel };
        // Baseline: t1 in zone z1 on channel c1; each case below changes exactly one thing.
        var terminals = Terminals[..1];
        switch (expected)
        {
            case "no_channels": channels.Clear(); break;
            case "no_zones": zones.Clear(); break;
            // Adds t2, which no zone lists; unlike the first test there is no system channel here
            // to fall back on.
            case "terminal_no_zone": terminals = Terminals[..2]; break;
            case "channel_missing": zone.MulticastChannelId = "gone"; break;
            // A whitespace-only host counts as no address.
            case "no_multicast_address": channel.Host = " "; break;
            case "invalid_multicast_address": channel.Host = "10.77.0.11"; break;
        }

        Assert.False(MulticastPlaybackResolver.TryResolveAll(terminals, zones, channels, out var routes, out var reason));
        Assert.Equal(expected, reason);
        Assert.Empty(routes);
    }
}
