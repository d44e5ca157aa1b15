/*
 * Keeps an embedded SIP registrar in step with the app configuration and copies its registrations
 * back onto terminals. Bind must be called with the AppState first; until then ApplySettings and
 * SyncTerminalRegistrationStates return without doing anything. ApplySettings starts, stops or
 * only resyncs the registrar under a lock. It records the port and realm of the last start in
 * _started, so a restart happens only when one of them changes. SyncTerminalRegistrationStates
 * reads active registrations and sets each terminal's registered flag, and also its online flag
 * while the registrar runs.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Sip;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

/// <summary>内置 SIP Registrar 的启停、账号同步与终端注册状态回写。</summary>
public sealed class SipRegistrarCoordinator : IDisposable
{
    private readonly object _sync = new();
    private AppState? _appState;
    /// <summary>
    /// Port and realm of the last successful start; null when stopped or after a failed start,
    /// which makes the next ApplySettings call Start again.
    /// </summary>
    private (int Port, string Realm)? _started;

    public SipRegistrarCoordinator(ISipRegistrarService registrar)
    {
        Registrar = registrar;
    }

    public ISipRegistrarService Registrar { get; }

    /// <summary>最近一次启动内置服务器失败的说明；成功或停用时为 null。</summary>
    public string? LastStartError { get; private set; }

    public void Bind(AppState appState) => _appState = appState;

    /// <summary>按 SIP 服务器设置启停内置服务器；已运行且端口/域不变时仅同步账号与有效期。</summary>
    public void ApplySettings()
    {
        if (_appState is null)
            return;

        var config = _appState.Config;
        var settings = config.SipServer;
        // Accounts are built before taking the lock, from a snapshot of the terminal list.
        var accounts = SipServerAddressResolver.BuildAccounts(config.Terminals.ToList()).ToList();
        lock (_sync)
        {
            if (!settings.UseBuiltInServer)
            {
                if (Registrar.IsRunning)
                {
                    Registrar.Stop();
                    Log("Built-in SIP server stopped (external server configured)");
                }

                _started = null;
                LastStartError = null;
                return;
            }

            // 未设自动启动：平台不拉起内置服务器；已在运行则照常同步。
            if (!settings.AutoStart && !Registrar.IsRunning)
                return;

            // Options start from SipRegistrarOptions defaults; only a positive port, a non-blank
            // realm and a positive TTL override them.
            var options = new SipRegistrarOptions();
            if (settings.ListenPort > 0)
                options.Port = settings.ListenPort;
            if (!string.IsNullOrWhiteSpace(settings.Realm))
                options.Realm = settings.Realm.Trim();
            if (settings.RegisterTtlSeconds > 0)
                options.DefaultExpiresSeconds = settings.RegisterTtlSeconds;

            // Tuple equality compares the trimmed realm ordinally, so only a change of port or
            // realm text triggers a full restart; otherwise the expiry and accounts are updated in
            // place on the running registrar.
            if (Registrar.IsRunning && _started == (options.Port, options.Realm))
            {
                Registrar.SetDefaultExpiresSeconds(options.DefaultExpiresSeconds);
                Registrar.SyncAccounts(accounts);
                return;
            }

            try
            {
                // Start errors are not rethrown: the message is kept in LastStartError and logged,
                // and _started is cleared so the next call retries the start.
                Registrar.Start(options, accounts);
                _started = (options.Port, options.Realm);
                LastStartError = null;
            }
            catch (Exception ex)
            {
                _started = null;
                LastStartError = $"内置 SIP 服务器启动失败（UDP {options.Port}）：{ex.Message}";
                RenlelinFileLog.Warn("SIP.Registrar", LastStartError);
            }
        }
    }

    /// <summary>平台下发给终端的 SIP 服务器地址。</summary>
    public string GetEffectiveServerHost() =>
        _appState is null ? string.Empty : SipServerAddressResolver.ResolveServerHost(_appState.Config.SipServer);

    /// <summary>以有效登记回写终端 SipRegistered / Online；内置服务器未运行时在线状态交给网络探测。</summary>
    public void SyncTerminalRegistrationStates()
    {
        if (_appState is null)
            return;

        var running = Registrar.IsRunning;
        // When the registrar is stopped the dictionary is empty, so every terminal is marked
        // unregistered; extensions are matched ordinally after trimming the terminal's value.
        var active = running
            ? Registrar.GetActiveRegistrations().ToDictionary(r => r.Extension, StringComparer.Ordinal)
            : new Dictionary<string, SipActiveRegistration>(StringComparer.Ordinal);
        var terminals = new TerminalService(_appState);
        foreach (var terminal in terminals.GetAll().ToList())
        {
            var ext = terminal.SipExtension?.Trim();
            var registration = string.IsNullOrEmpty(ext) ? null : active.GetValueOrDefault(ext);
            terminals.SetSipRegistered(terminal.Id, registration != null, registration?.RegisteredAt);
            // Online status is written here only while the registrar runs; otherwise it is left to
            // network probing, as RefreshOnlineAsync does.
            if (running)
                terminals.SetOnlineStatus(terminal.Id, registration != null, registration?.RegisteredAt);
        }
    }

    public void PruneExpiredRegistrations()
    {
        if (Registrar.IsRunning)
            Registrar.PruneExpiredRegistrations(DateTimeOffset.UtcNow);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Disposal takes the same lock as ApplySettings, so it cannot interleave with a start
            // or an account sync.
            Registrar.Dispose();
            _started = null;
        }
    }

    private static void Log(string message) => RenlelinFileLog.Info("SIP.Registrar", message);
}
