/*
 * Drives SipRegistrarCoordinator against the built-in registrar on a free UDP port, with realm
 * TEST and a 60 s registration lifetime, while SipTestPeer sends digest-authenticated REGISTER
 * requests. The coordinator is bound to the shared AppState in the constructor and disposed after
 * each test. ApplySettings reloads accounts and starts or stops the registrar from the current
 * settings. The tests cover account provisioning through TerminalBatchOperations, a shared project
 * password, presence as registrations arrive and expire, and the settings under which the
 * registrar must not run.
 */
using System.Net;
using System.Net.Sockets;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Device.Control;
using AllaDor.Sip;
using AllaDor.Tests.Sip;

namespace AllaDor.Tests.Core;

/// <summary>协调器驱动真实内置 Registrar（监听全部地址，测试在 lab 内跑），终端以 127.0.0.1 上的 REGISTER 登记。</summary>
public sealed class SipRegistrarCoordinatorTests : IDisposable
{
    private readonly AppState _state = new();
    private readonly BuiltInSipServerService _registrar = new();
    private readonly SipRegistrarCoordinator _coordinator;
    /// <summary>
    /// Each test instance picks its own free UDP port for the registrar.
    /// </summary>
    private readonly int _port = SipTestPeer.FreeUdpPort();
    /// <summary>
    /// Counts calls to the save callback handed to TerminalBatchOperations.
    /// </summary>
    private int _saves;

    public SipRegistrarCoordinatorTests()
    {
        _state.Config.SipServer = new SipServerSettings { ListenPort = _port, Realm = "TEST", RegisterTtlSeconds = 60 };
        _coordinator = new SipRegistrarCoordinator(_registrar);
        _coordinator.Bind(_state);
    }

    public void Dispose() => _coordinator.Dispose();

    /// <summary>
    /// Returns the registrar's raw response text, checked by its status line and headers.
    /// </summary>
    private Task<string> Register(string extension, string password) => SipTestPeer.RegisterWithDigest(_port, extension, password, "TEST");

    [Fact]
    public async Task SipAccounts_ProvisionedPerTerminal_AndLoadedIntoRegistrar()
    {
        var taken = new Terminal { Name = "taken", SipExtension = "1001", SipPassword = "pw" };
        var a = new Terminal { Name = "a", IpAddress = "127.0.0.1" };
        var b = new Terminal { Name = "b", IpAddress = "127.0.0.2" };
        _state.Config.Terminals.AddRange([taken, a, b]);

        new TerminalBatchOperations(new SylaraDeviceControlService(), new TerminalService(_state), _coordinator, () => _state.Config.SipServer, () => _saves++)
            .EnsureSipAccountsAndApply([a, b]);

        // Extension 1001 is already taken, so the new accounts get 1002 and 1003, each with its
        // own eight-character password.
        Assert.Equal(("1002", "1003"), (a.SipExtension, b.SipExtension));
        Assert.Equal(8, a.SipPassword!.Length);
        Assert.NotEqual(a.SipPassword, b.SipPassword);
        // Provisioning both terminals saves the config once, not once per terminal.
        Assert.Equal(1, _saves);
        Assert.Equal((true, _port), (_registrar.IsRunning, _registrar.ListenPort));
        // The registrar answers with the configured 60 s lifetime and records the registration
        // against terminal a's Id.
        Assert.Contains("Expires: 60", await Register("1002", a.SipPassword));
        Assert.Equal(a.Id, _registrar.FindActiveRegistration("1002")!.TerminalId);
    }

    [Fact]
    public async Task ProjectPassword_AppliedToAllAccounts_AndResyncedWithoutRestart()
    {
        var a = new Terminal { Name = "a", SipExtension = "2001", SipPassword = "old" };
        var noExtension = new Terminal { Name = "n" };
        _state.Config.Terminals.AddRange([a, noExtension]);
        _coordinator.ApplySettings();
        Assert.StartsWith("SIP/2.0 200", await Register("2001", "old"));

        // The password is trimmed, and only the one terminal with an extension is counted and
        // changed; the one without keeps a null password.
        Assert.Equal(1, SipCredentialProvisioner.ApplyProjectPassword(_state.Config.Terminals, " shared "));
        _coordinator.ApplySettings();

        Assert.Equal(("shared", null), (a.SipPassword, noExtension.SipPassword));
        // ApplySettings reloads credentials without a restart, so the earlier registration of 2001
        // is still active and a new REGISTER with the shared password succeeds.
        Assert.NotNull(_registrar.FindActiveRegistration("2001"));
        Assert.StartsWith("SIP/2.0 200", await Register("2001", "shared"));
    }

    [Fact]
    public async Task Coordinator_MarksTerminalOnlineWhenRegistered_OfflineWhenRegistrationExpires()
    {
        // A 1 s lifetime lets the registration expire within the test.
        _state.Config.SipServer.RegisterTtlSeconds = 1;
        var terminal = new Terminal { Name = "t", SipExtension = "1001", SipPassword = "pw" };
        _state.Config.Terminals.Add(terminal);
        _coordinator.ApplySettings();
        using var monitor = new TerminalPresenceMonitor(new TerminalService(_state), _coordinator);

        Assert.StartsWith("SIP/2.0 200", await Register("1001", "pw"));
        // Online and SipRegistered are set asynchronously after the REGISTER, so the test polls
        // for them.
        await SipTestPeer.WaitUntil(() => terminal.Online && terminal.SipRegistered);
        Assert.NotNull(terminal.LastSeenAt);

        await Task.Delay(1100);
        // Once the 1 s lifetime has passed, an explicit sync against active registrations clears
        // both flags.
        monitor.SyncFromActiveRegistrations();
        Assert.False(terminal.Online || terminal.SipRegistered);
    }

    [Fact]
    public void AutoStartOff_StartFailure_AndExternalServer_StopRegistrar()
    {
        _state.Config.SipServer.AutoStart = false;
        _coordinator.ApplySettings();
        // With AutoStart off, ApplySettings leaves the registrar stopped.
        Assert.False(_registrar.IsRunning);

        _state.Config.SipServer.AutoStart = true;
        // Holding the port with another UDP socket makes the start fail, and LastStartError then
        // names UDP and the port.
        using (new UdpClient(new IPEndPoint(IPAddress.Loopback, _port)))
            _coordinator.ApplySettings();
        Assert.Contains($"UDP {_port}", _coordinator.LastStartError);

        // Once the socket is released, the next ApplySettings starts the registrar and clears the
        // error.
        _coordinator.ApplySettings();
        Assert.True(_registrar.IsRunning);
        Assert.Null(_coordinator.LastStartError);

        // Switching to an external server stops the built-in registrar, and the effective host
        // becomes the configured external host.
        _state.Config.SipServer.UseBuiltInServer = false;
        _state.Config.SipServer.ServerHost = "sip.example";
        _coordinator.ApplySettings();
        Assert.False(_registrar.IsRunning);
        Assert.Equal("sip.example", _coordinator.GetEffectiveServerHost());
    }
}
