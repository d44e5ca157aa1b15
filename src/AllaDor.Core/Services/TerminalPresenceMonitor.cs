/*
 * Keeps each terminal's online flag in step with the SIP registrar and tells listeners of changes.
 * Each refresh prunes expired registrations, re-syncs terminal states through the coordinator, and
 * compares online flags with a snapshot taken just before to decide whether to persist. Refreshes
 * come from the registrar's change event, a timer started by Start, and explicit calls; only the
 * change event raises TerminalStatusChanged, once for every terminal. Dispose unhooks the
 * registrar event and stops the timer.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>终端在线/SIP 状态变更事件。</summary>
public sealed class TerminalStatusChangedEventArgs : EventArgs
{
    public required string TerminalId { get; init; }
    public bool Online { get; init; }
    public bool SipRegistered { get; init; }
}

/// <summary>以 SIP 注册表为准维护终端在线状态。</summary>
public sealed class TerminalPresenceMonitor : IDisposable
{
    private readonly TerminalService _terminalService;
    private readonly SipRegistrarCoordinator _sipCoordinator;
    private readonly Action? _persist;
    private readonly Timer _sipTimer;

    public event EventHandler<TerminalStatusChangedEventArgs>? TerminalStatusChanged;

    public TerminalPresenceMonitor(
        TerminalService terminalService,
        SipRegistrarCoordinator sipCoordinator,
        Action? persist = null)
    {
        _terminalService = terminalService;
        _sipCoordinator = sipCoordinator;
        _persist = persist;
        _sipCoordinator.Registrar.RegistrationChanged += OnRegistrationChanged;
        // The timer is created stopped and begins firing only once Start is called.
        _sipTimer = new Timer(CheckSipExpirations, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        SyncFromActiveRegistrations(persistChanges: true);
        // First expiry check 5 seconds after Start, then every 10 seconds.
        _sipTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
    }

    /// <summary>立即从 SIP 注册表刷新在线状态（页面切换时调用）。</summary>
    public void SyncFromActiveRegistrations()
    {
        // This overload refreshes without persisting; saving is left to the timer, event and
        // RefreshAllAsync paths.
        SyncFromActiveRegistrations(persistChanges: false);
    }

    public void SyncFromActiveRegistrations(bool persistChanges)
    {
        var before = SnapshotOnline();
        _sipCoordinator.PruneExpiredRegistrations();
        _sipCoordinator.SyncTerminalRegistrationStates();

        // Persist runs only if some terminal's online flag differs from the snapshot or a terminal
        // was not in it.
        if (persistChanges && OnlineChanged(before))
        {
            _persist?.Invoke();
        }
    }

    public Task RefreshAllAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SyncFromActiveRegistrations(persistChanges: true);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _sipCoordinator.Registrar.RegistrationChanged -= OnRegistrationChanged;
        _sipTimer.Dispose();
    }

    private void OnRegistrationChanged(object? sender, EventArgs e)
    {
        SyncFromActiveRegistrations(persistChanges: true);
        // An event is raised for every terminal after the sync, whether its status changed or not.
        foreach (var terminal in _terminalService.GetAll())
        {
            RaiseTerminalChanged(terminal);
        }
    }

    private void CheckSipExpirations(object? state)
    {
        SyncFromActiveRegistrations(persistChanges: true);
    }

    private Dictionary<string, bool> SnapshotOnline()
    {
        return _terminalService.GetAll()
            .ToDictionary(t => t.Id, t => t.Online, StringComparer.Ordinal);
    }

    private bool OnlineChanged(IReadOnlyDictionary<string, bool> previous)
    {
        foreach (var terminal in _terminalService.GetAll())
        {
            // A terminal id absent from the snapshot counts as a change.
            if (!previous.TryGetValue(terminal.Id, out var was) || was != terminal.Online)
            {
                return true;
            }
        }

        return false;
    }

    private void RaiseTerminalChanged(Terminal terminal)
    {
        TerminalStatusChanged?.Invoke(this, new TerminalStatusChangedEventArgs
        {
            TerminalId = terminal.Id,
            Online = terminal.Online,
            SipRegistered = terminal.SipRegistered
        });
    }
}
