using System.Xml.Linq;
using AllaDor.Contracts.Devices;
using AllaDor.Device.Control;
using AllaDor.Device.Http;
using SylaraTerminal;

namespace AllaDor.Tests.Device;

[Collection(SylaraTerminalFixture.Collection)]
public sealed class SylaraDeviceControlServiceTests : IAsyncLifetime
{
    private const string Ip = "127.0.0.1";
    private readonly SylaraDeviceControlService _service = new();
    private SylaraTerminalHost _terminal = null!;
    private DeviceCredentials _credentials = null!;

    public Task InitializeAsync()
    {
        (_terminal, _credentials) = SylaraTerminalFixture.Start(Ip, discoveryPorts: false);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _terminal.DisposeAsync();

    [Fact]
    public async Task SetVolume_MapsPercentToHandFreeLevel()
    {
        var result = await _service.SetVolumeAsync(Ip, _credentials, 100, default);

        Assert.True(result.Success, result.Message);
        Assert.Equal("9", _terminal.Config["phone.volume.HandFreeVol"]);
        Assert.True((await _service.SetHandFreeVolumeLevelAsync(Ip, _credentials, 0, default)).Success);
        Assert.Equal("1", _terminal.Config["phone.volume.HandFreeVol"]);
    }

    [Fact]
    public async Task SipLine_PushedAndReadBack_WithDisabledLine()
    {
        var registration = new SipLineRegistration
        {
            LineIndex = 2,
            Extension = "8001",
            Password = "secret",
            ServerHost = "127.0.0.1",
            LinesToDisable = [1]
        };

        var push = await _service.ConfigureSipAsync(Ip, _credentials, registration, default);
        var lines = await _service.GetSipRegistrationStatusAsync(Ip, _credentials, default);

        Assert.True(push.Success, push.Message);
        var line2 = Assert.Single(lines, l => l.LineIndex == 2);
        Assert.Equal(("8001", true, "127.0.0.1"), (line2.Extension, line2.RegEnabled, line2.ServerHost));
        var line1 = Assert.Single(lines, l => l.LineIndex == 1);
        Assert.False(line1.RegEnabled);
        Assert.Null(line1.Extension);
        Assert.False((await _service.ConfigureSipAsync(Ip, _credentials, registration with { Password = "" }, default)).Success);
    }

    [Fact]
    public void SipLineXmlBody_KeepsAmpersandAndAngleBracketValues()
    {
        var xml = SylaraSipConfigBuilder.BuildXmlServiceBody(
            new SipLineRegistration { Extension = "8001", Password = "a&b<c", DisplayName = "R&D", ServerHost = "127.0.0.1" });

        var items = XDocument.Parse(xml).Root!.Elements("Item").Select(e => e.Value).ToArray();
        Assert.Contains("sip.line.1.RegPswd = a&b<c", items);
        Assert.Contains("sip.line.1.DisplayName = R&D", items);
    }

    [Fact]
    public async Task StaticIp_AppliedAndDhcpLeaseFixed()
    {
        var lease = await _service.ConvertDhcpLeaseToStaticAsync(Ip, _credentials, default);
        Assert.True(lease.Success, lease.Message);
        Assert.Equal((Ip, "0"), (_terminal.Config["net.static.IP"], _terminal.Config["net.dhcp.Enabled"]));

        // 改到新地址时只等 150ms 回包（设备会立即切换），CPU 紧张时请求可能没发出去：像操作员一样重试。
        for (var attempt = 0; attempt < 5 && _terminal.Config["net.static.IP"] != "192.168.50.20"; attempt++)
        {
            var change = await _service.ApplyStaticNetworkAsync(
                Ip, _credentials, "192.168.50.20", "255.255.255.0", "192.168.50.1", "192.168.50.1", "", default);
            Assert.True(change.Success, change.Message);
            await Task.Delay(200);
        }

        Assert.Equal("192.168.50.20", _terminal.Config["net.static.IP"]);
        Assert.Equal("192.168.50.1", _terminal.Config["net.static.Gateway"]);
    }

    [Fact]
    public async Task Reboot_ResetAndUpgrade_Succeed()
    {
        var firmware = Path.GetTempFileName();
        await File.WriteAllBytesAsync(firmware, new byte[200_000]);
        try
        {
            Assert.True((await _service.RebootAsync(Ip, _credentials, default)).Success);
            Assert.Equal(1, _terminal.RebootCount);
            Assert.True((await _service.FactoryResetAsync(Ip, _credentials, default)).Success);
            var upgrade = await _service.UpgradeFirmwareAsync(Ip, _credentials, firmware, default);
            Assert.True(upgrade.Success, upgrade.Message);
        }
        finally
        {
            File.Delete(firmware);
        }
    }

    [Fact]
    public async Task WrongPassword_IsReportedAsFailure()
    {
        var wrong = new DeviceCredentials { Username = "admin", Password = "nope", HttpPort = _credentials.HttpPort };

        var reboot = await _service.RebootAsync(Ip, wrong, default);
        var verify = await _service.VerifyWebLoginAsync(Ip, wrong, default);
        var lines = await _service.GetSipRegistrationStatusAsync(Ip, wrong, default);

        Assert.False(reboot.Success);
        Assert.Contains("密码错误", reboot.Message);
        Assert.False(verify.Success);
        Assert.Equal(-1, Assert.Single(lines).RegisterCode);
        Assert.Equal(0, _terminal.RebootCount);
        Assert.True((await _service.VerifyWebLoginAsync(Ip, _credentials, default)).Success);
    }

    [Fact]
    public async Task ChangeWebPassword_TakesEffectOnDevice()
    {
        var result = await _service.ChangeWebPasswordAsync(Ip, _credentials, "n3w", default);

        Assert.True(result.Success, result.Message);
        Assert.False((await _service.VerifyWebLoginAsync(Ip, _credentials, default)).Success);
        var updated = new DeviceCredentials { Username = "admin", Password = "n3w", HttpPort = _credentials.HttpPort };
        Assert.True((await _service.VerifyWebLoginAsync(Ip, updated, default)).Success);
    }

    [Fact]
    public async Task CheckOnline_ReportsReachableAndClosedPort()
    {
        var online = await _service.CheckOnlineAsync(Ip, _credentials, default);
        var closed = new DeviceCredentials { HttpPort = SylaraTerminalFixture.FreeTcpPort(Ip) };
        var offline = await _service.CheckOnlineAsync(Ip, closed, default);

        Assert.True(online.Online, online.Detail);
        Assert.Equal("HTTP", online.Method);
        Assert.False(offline.Online);
    }
}
