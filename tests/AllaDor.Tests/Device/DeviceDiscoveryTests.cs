using AllaDor.Contracts.Devices;
using AllaDor.Device;
using AllaDor.Device.Discovery;
using SylaraTerminal;

namespace AllaDor.Tests.Device;

[Collection(SylaraTerminalFixture.Collection)]
public sealed class DeviceDiscoveryTests : IAsyncLifetime
{
    private const string Ip = "127.0.0.1";
    private readonly SylaraDeviceDiscoveryService _service = new();
    private SylaraTerminalHost _terminal = null!;

    public Task InitializeAsync()
    {
        (_terminal, _) = SylaraTerminalFixture.Start(Ip, discoveryPorts: true);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _terminal.DisposeAsync();

    [Fact]
    public async Task UnicastScan_FindsTerminalWithModelAndMac()
    {
        var result = await _service.DiscoverAsync(new DeviceDiscoveryRequest
        {
            Mode = "unicast",
            BindLocalIp = Ip,
            UnicastStartIp = Ip + "/32"
        });

        var device = Assert.Single(result.Devices);
        Assert.Equal((Ip, "0C:38:3E:AA:00:02", "A201", "2.1.7"), (device.IpAddress, device.MacAddress, device.Model, device.FirmwareVersion));
        Assert.True(device.IsBroadcastTerminal);
        Assert.Contains("1 发", result.DetailMessage);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DiscoverAsync(
            new DeviceDiscoveryRequest { Mode = "unicast", BindLocalIp = Ip, UnicastStartIp = "127.0.0.0/8" }));
    }

    [Fact]
    public async Task ProbeIdentity_ReadsTerminalIdentity()
    {
        var device = await _service.ProbeIdentityAsync(Ip);

        Assert.NotNull(device);
        Assert.Equal(("0C:38:3E:AA:00:02", "A201", "2.1.7"), (device.MacAddress, device.Model, device.FirmwareVersion));
    }

    [Fact]
    public void Merge_PrefersL2ThenUdpThenSip()
    {
        var udp = new DiscoveryProbeResult("10.0.0.5", "AA:BB:CC:00:00:01", "A201", null, SylaraUdpDiscovery.Source);
        var sip = new DiscoveryProbeResult("10.0.0.6", "AA:BB:CC:00:00:01", "i16S", "2.0", "sip-check-online");
        var sipOnly = new DiscoveryProbeResult("10.0.0.8", null, null, null, "sip-check-online");
        var l2 = new DiscoveryProbeResult("10.0.0.7", "AA:BB:CC:00:00:01", null, null, SylaraL2Discovery.Source);

        var udpSip = DeviceDiscoveryMerge.MergeLists([udp], [sip, sipOnly]);
        var merged = Assert.Single(udpSip, d => d.MacAddress is not null);
        Assert.Equal(("10.0.0.5", "A201", "2.0", SylaraUdpDiscovery.Source), (merged.IpAddress, merged.Model, merged.Version, merged.Source));
        Assert.Equal(2, udpSip.Count);

        var all = Assert.Single(DeviceDiscoveryMerge.MergeLists([merged], [l2]));
        Assert.Equal(("10.0.0.7", "A201", "L2"), (all.IpAddress, all.Model, all.Source));
    }
}
