/*
 * Tests TerminalBatchOperations against a simulated Sylara terminal on 127.0.0.1. One ledger
 * terminal points at the simulator's HTTP port; the other points at a free port where nothing
 * answers. The SIP settings name an external server, so the coordinator does not run the built-in
 * registrar. The tests check batch reboot, web password change, SIP line push and delete per
 * terminal, and the re-push that a server-settings change schedules for terminals whose last push
 * was recorded.
 */
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Device.Control;
using AllaDor.Sip;
using AllaDor.Tests.Device;
using SylaraTerminal;

namespace AllaDor.Tests.Core;

public sealed class TerminalBatchOperationsTests : IAsyncLifetime
{
    private const string Ip = "127.0.0.1";
    private readonly AppState _state = new();
    private SylaraTerminalHost _device = null!;
    private Terminal _online = null!;
    private Terminal _silent = null!;
    private TerminalBatchOperations _ops = null!;

    /// <summary>
    /// IAsyncLifetime gives each test a fresh simulator, ledger and batch object; the simulator is
    /// disposed in DisposeAsync.
    /// </summary>
    public Task InitializeAsync()
    {
        (_device, var credentials) = SylaraTerminalFixture.Start(Ip, discoveryPorts: false);
        _online = new Terminal { Name = "online", IpAddress = Ip, HttpPort = credentials.HttpPort, Password = "admin", SipExtension = "3001", SipPassword = "pw" };
        // A free TCP port with no listener makes every command to this terminal fail.
        _silent = new Terminal { Name = "silent", IpAddress = Ip, HttpPort = SylaraTerminalFixture.FreeTcpPort(Ip), Password = "admin", SipExtension = "3002", SipPassword = "pw" };
        _state.Config.Terminals.AddRange([_online, _silent]);
        _state.Config.SipServer = new SipServerSettings { UseBuiltInServer = false, ServerHost = "127.0.0.1", ServerPort = 5060 };
        var coordinator = new SipRegistrarCoordinator(new BuiltInSipServerService());
        coordinator.Bind(_state);
        // The save callback does nothing, since these tests check the ledger objects directly.
        _ops = new TerminalBatchOperations(new SylaraDeviceControlService(), new TerminalService(_state), coordinator, () => _state.Config.SipServer, () => { });
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _device.DisposeAsync();

    [Fact]
    public async Task Reboot_ReportsPerTerminal_ForAnsweringAndSilentDevice()
    {
        var batch = await _ops.RebootAsync([_online, _silent, new Terminal { Name = "no-ip" }]);

        // Results keep input order; the terminal without an IP fails too, only the simulator
        // reboots, and the summary counts one of three.
        Assert.Equal(["online", "silent", "no-ip"], batch.Items.Select(i => i.Terminal.Name));
        Assert.Equal([true, false, false], batch.Items.Select(i => i.Result.Success));
        Assert.Equal(1, _device.RebootCount);
        Assert.StartsWith("完成 1/3 台", batch.Summary);
    }

    [Fact]
    public async Task ChangeWebPassword_UpdatesLedger_SoLaterCommandsLogIn()
    {
        var batch = await _ops.ChangeWebPasswordAsync([_online, _silent], "n3w");

        // Only the answering terminal's ledger password changes, and a later reboot through the
        // ledger still succeeds.
        Assert.Equal(("n3w", "admin"), (_online.Password, _silent.Password));
        Assert.True(batch.Items[0].Result.Success);
        Assert.True((await _ops.RebootAsync([_online])).AllSucceeded);
    }

    [Fact]
    public async Task ConfigureSip_PushesLine_AndDeleteClearsItFromDevice()
    {
        _online.SipLineIndex = 2;
        _online.LastPushedSipLineIndex = 1;
        var result = await _ops.ConfigureSipAsync([_online], null, null, false, null, default);

        Assert.True(result.AllSucceeded, result.Summary);
        Assert.Equal(("3001", "1", "0"), (_device.Config["sip.line.2.PhoneNumber"], _device.Config["sip.line.2.RegEnabled"], _device.Config["sip.line.1.RegEnabled"]));
        // The pushed line index and fingerprint are recorded, so no further push is needed under
        // the current server settings.
        Assert.Equal(2, _online.LastPushedSipLineIndex);
        Assert.False(TerminalSipConfigFingerprint.NeedsDevicePush(_online, _state.Config.SipServer));

        // Delete removes the terminal from the ledger and turns registration off on its pushed
        // line.
        var outcome = Assert.Single(await _ops.DeleteAsync([_online]));
        Assert.True(outcome.Removed && outcome.DeviceCleared, outcome.Message);
        Assert.Equal("0", _device.Config["sip.line.2.RegEnabled"]);
        Assert.DoesNotContain(_online, _state.Config.Terminals);
    }

    [Fact]
    public async Task ServerSettingsChange_RepushesOnlyTrackedTerminals()
    {
        var server = _state.Config.SipServer;
        // Only _online is marked as pushed; the untracked terminal gets no fingerprint.
        TerminalSipConfigFingerprint.MarkDevicePushSucceeded(_online, server);
        // previous copies the settings from before the port change, so the scheduler sees a real
        // difference.
        var previous = new SipServerSettings { UseBuiltInServer = false, ServerHost = server.ServerHost, ServerPort = server.ServerPort };
        var untracked = new Terminal { Name = "new", IpAddress = Ip, HttpPort = _online.HttpPort, Password = "admin", SipExtension = "3003", SipPassword = "pw" };
        _state.Config.Terminals.Add(untracked);

        server.ServerPort = 5070;
        _ops.ScheduleSipPushAfterServerSettingsChanged(previous, server);

        // The push runs in the background, so poll up to 50 times at 100 ms until the fingerprint
        // matches.
        for (var i = 0; i < 50 && TerminalSipConfigFingerprint.NeedsDevicePush(_online, server); i++)
            await Task.Delay(100);
        Assert.False(TerminalSipConfigFingerprint.NeedsDevicePush(_online, server));
        Assert.Equal(("5070", "3001"), (_device.Config["sip.line.1.RegPort"], _device.Config["sip.line.1.PhoneNumber"]));
        Assert.Null(untracked.SipConfigFingerprint);
    }
}
