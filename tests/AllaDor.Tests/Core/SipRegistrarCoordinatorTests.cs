using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Device.Control;

namespace AllaDor.Tests.Core;

public sealed class SipRegistrarCoordinatorTests
{
    private readonly AppState _state = new();
    private readonly FakeSipRegistrar _registrar = new();
    private readonly SipRegistrarCoordinator _coordinator;
    private int _saves;

    public SipRegistrarCoordinatorTests()
    {
        _state.Config.SipServer = new SipServerSettings { ListenPort = 2070, Realm = "TEST", RegisterTtlSeconds = 60 };
        _coordinator = new SipRegistrarCoordinator(_registrar);
        _coordinator.Bind(_state);
    }

    private TerminalBatchOperations BatchOps() =>
        new(new SylaraDeviceControlService(), new TerminalService(_state), _coordinator, () => _state.Config.SipServer, () => _saves++);

    [Fact]
    public void SipAccounts_ProvisionedPerTerminal_AndLoadedIntoRegistrar()
    {
        var taken = new Terminal { Name = "taken", SipExtension = "1001", SipPassword = "pw" };
        var a = new Terminal { Name = "a", IpAddress = "127.0.0.1" };
        var b = new Terminal { Name = "b", IpAddress = "127.0.0.2" };
        _state.Config.Terminals.AddRange([taken, a, b]);

        BatchOps().EnsureSipAccountsAndApply([a, b]);

        Assert.Equal(("1002", "1003"), (a.SipExtension, b.SipExtension));
        Assert.Equal(8, a.SipPassword!.Length);
        Assert.NotEqual(a.SipPassword, b.SipPassword);
        Assert.Equal(1, _saves);
        Assert.Equal((2070, "TEST", 60), (_registrar.Options!.Port, _registrar.Options.Realm, _registrar.Options.DefaultExpiresSeconds));
        Assert.Equal(["1001", "1002", "1003"], _registrar.Accounts.Select(x => x.Extension).Order());
        Assert.Equal(a.Id, _registrar.Accounts.Single(x => x.Extension == "1002").TerminalId);
    }

    [Fact]
    public void ProjectPassword_AppliedToAllAccounts_AndResyncedWithoutRestart()
    {
        var a = new Terminal { Name = "a", SipExtension = "2001", SipPassword = "old" };
        var noExtension = new Terminal { Name = "n" };
        _state.Config.Terminals.AddRange([a, noExtension]);
        _coordinator.ApplySettings();

        Assert.Equal(1, SipCredentialProvisioner.ApplyProjectPassword(_state.Config.Terminals, " shared "));
        _coordinator.ApplySettings();

        Assert.Equal(("shared", null), (a.SipPassword, noExtension.SipPassword));
        Assert.Equal(1, _registrar.StartCount);
        Assert.Equal("shared", Assert.Single(_registrar.Accounts).Password);
    }

    [Fact]
    public void Coordinator_MarksTerminalOnlineWhenRegistered_OfflineWhenRegistrationExpires()
    {
        var terminal = new Terminal { Name = "t", SipExtension = "1001", SipPassword = "pw" };
        _state.Config.Terminals.Add(terminal);
        _coordinator.ApplySettings();
        using var monitor = new TerminalPresenceMonitor(new TerminalService(_state), _coordinator);

        _registrar.Register("1001");
        Assert.True(terminal.Online && terminal.SipRegistered);
        Assert.NotNull(terminal.LastSeenAt);

        _registrar.Expire("1001");
        monitor.SyncFromActiveRegistrations();
        Assert.False(terminal.Online || terminal.SipRegistered);
    }

    [Fact]
    public void StartFailure_IsReported_AndExternalServerStopsRegistrar()
    {
        _registrar.StartFailure = new InvalidOperationException("port in use");
        _coordinator.ApplySettings();
        Assert.Contains("port in use", _coordinator.LastStartError);

        _registrar.StartFailure = null;
        _coordinator.ApplySettings();
        Assert.True(_registrar.IsRunning);
        Assert.Null(_coordinator.LastStartError);

        _state.Config.SipServer.UseBuiltInServer = false;
        _state.Config.SipServer.ServerHost = "sip.example";
        _coordinator.ApplySettings();
        Assert.False(_registrar.IsRunning);
        Assert.Equal("sip.example", _coordinator.GetEffectiveServerHost());
    }
}
