using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Tests.Core;

public sealed class ZoneServiceTests
{
    [Fact]
    public void AssignTerminal_MovesBetweenZones_AndBindsZoneChannel()
    {
        var state = new AppState();
        var east = new Zone { Name = "东区" };
        var west = new Zone { Name = "西区", TerminalIds = ["t1"] };
        state.Config.Zones.AddRange([east, west]);
        state.Config.Terminals.Add(new Terminal { Id = "t1", Name = "t1" });
        var zones = new ZoneService(state, new MulticastChannelService(state));

        Assert.True(zones.AssignTerminal(east.Id, "t1"));
        Assert.True(zones.AssignTerminal(east.Id, "t1"));

        Assert.Equal(["t1"], east.TerminalIds);
        Assert.Empty(west.TerminalIds);
        var channel = Assert.Single(state.Config.MulticastChannels);
        Assert.Equal((channel.Id, "东区"), (east.MulticastChannelId, channel.Name));
        Assert.False(ZoneMembershipMigration.SyncTerminalZoneMembership(state));

        Assert.False(zones.AssignTerminal("missing", "t1"));
        Assert.Equal(["t1"], east.TerminalIds);
        Assert.True(zones.UnassignTerminal("t1"));
        Assert.Empty(east.TerminalIds);
    }
}
