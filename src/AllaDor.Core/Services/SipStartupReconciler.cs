/*
 * After a short startup delay, waits for provisioned terminals to REGISTER on their own with the
 * built-in SIP registrar, then refreshes their stored states and logs which extensions are still
 * missing. Start launches RunAsync in the background and Stop cancels it through the shared _cts.
 * RunAsync stops early if the built-in server is off or not running, or if no terminal has an IP,
 * extension and password. Otherwise it applies coordinator settings, polls active registrations
 * every PollInterval until all targets appear or a TTL-derived deadline passes, and then hands the
 * leftovers to Finish. Cancellation ends the run silently, and other exceptions are only logged.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;

namespace AllaDor.Core.Services;

/// <summary>
/// 启动后等待终端<b>自然 REGISTER</b>（不打自研 HTTP），
/// 超时后仅刷新状态，不反复强制改号或拨打通知。
/// </summary>
public sealed class SipStartupReconciler
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    private readonly TerminalService _terminalService;
    private readonly SipRegistrarCoordinator _sipCoordinator;
    private readonly Func<SipServerSettings> _getSipServer;
    private readonly Action? _saveConfig;
    private CancellationTokenSource? _cts;

    public SipStartupReconciler(
        TerminalService terminalService,
        SipRegistrarCoordinator sipCoordinator,
        Func<SipServerSettings> getSipServer,
        Action? saveConfig = null)
    {
        _terminalService = terminalService;
        _sipCoordinator = sipCoordinator;
        _getSipServer = getSipServer;
        _saveConfig = saveConfig;
    }

    /// <summary>启动后台自然 REGISTER 等待（不打自研 HTTP）。</summary>
    public void Start()
    {
        // Cancelling the previous token first stops an earlier polling loop, so repeated Start
        // calls leave only the newest run active.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The task is not awaited; RunAsync catches its own exceptions, so failures surface only
        // through the log.
        _ = Task.Run(() => RunAsync(token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(StartupDelay, cancellationToken).ConfigureAwait(false);

            var settings = _getSipServer();
            if (!settings.UseBuiltInServer || !_sipCoordinator.Registrar.IsRunning)
            {
                Log("Skip reconcile: built-in SIP not running");
                return;
            }

            _sipCoordinator.ApplySettings();

            // Terminals need all three of IP, extension and password to be waited on, which is
            // also why the null-forgiving SipExtension access in WaitForRegistrationsAsync holds.
            var targets = _terminalService.GetAll()
                .Where(t => !string.IsNullOrWhiteSpace(t.IpAddress)
                            && !string.IsNullOrWhiteSpace(t.SipExtension)
                            && !string.IsNullOrWhiteSpace(t.SipPassword))
                .ToList();
            if (targets.Count == 0)
            {
                Log("Skip reconcile: no provisioned SIP terminals");
                return;
            }

            var naturalWait = ResolveNaturalWait(settings.RegisterTtlSeconds);
            Log($"Reconcile start count={targets.Count} host={_sipCoordinator.GetEffectiveServerHost()}:{settings.ListenPort} " +
                $"naturalWait={naturalWait.TotalSeconds:0}s (no HTTP push)");

            var pending = await WaitForRegistrationsAsync(targets, naturalWait, cancellationToken)
                .ConfigureAwait(false);

            Finish(pending);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log("Reconcile fatal: " + ex.Message);
        }
    }

    private static TimeSpan ResolveNaturalWait(int registerTtlSeconds)
    {
        // The TTL is clamped to 30..600 and then capped at 120, so the wait always falls between
        // 30 and 120 seconds: TTL 3600 gives 600, capped to 120s, and TTL 10 gives 30s.
        var capped = Math.Min(Math.Clamp(registerTtlSeconds, 30, 600), 120);
        return TimeSpan.FromSeconds(Math.Max(15, capped));
    }

    private async Task<List<Terminal>> WaitForRegistrationsAsync(
        IReadOnlyList<Terminal> terminals,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The active set is rebuilt on every poll with ordinal comparison; only the terminal's
            // extension is trimmed before lookup.
            var active = _sipCoordinator.Registrar.GetActiveRegistrations()
                .Select(r => r.Extension)
                .ToHashSet(StringComparer.Ordinal);

            var pending = terminals
                .Where(t => !active.Contains(t.SipExtension!.Trim()))
                .ToList();

            // One registrar check always happens before the deadline test, so even a zero timeout
            // reports the real pending list.
            if (pending.Count == 0 || DateTimeOffset.UtcNow >= deadline)
            {
                return pending;
            }

            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private void Finish(IReadOnlyList<Terminal> stillMissing)
    {
        // States are synced and the config saved whether or not every terminal registered.
        _sipCoordinator.SyncTerminalRegistrationStates();
        _saveConfig?.Invoke();

        var active = _sipCoordinator.Registrar.RegisteredCount;
        var msg = stillMissing.Count == 0
            ? $"Reconcile done: natural REGISTER ok, active={active}"
            : $"Reconcile done: still waiting for REGISTER [{string.Join(",", stillMissing.Select(t => t.SipExtension))}], active={active}";
        Log(msg);
    }

    private static void Log(string message) => RenlelinFileLog.Info("SIP.Registrar", message);
}
