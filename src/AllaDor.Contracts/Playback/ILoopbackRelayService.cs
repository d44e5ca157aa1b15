/*
 * Contract for relaying the computer's own audio to terminals over a SIP call. It supports a
 * standalone relay and task sessions keyed by Id. The coordinator can suspend a task session for
 * preemption and later reconnect it.
 */
namespace AllaDor.Contracts.Playback;

/// <summary>本机播放：采集电脑声音经 SIP 实时通话转播到终端（含跟听模式）。</summary>
public interface ILoopbackRelayService
{
    bool IsRelaying { get; }

    bool IsPaused { get; }

    bool IsSilent { get; }

    bool IsFollowing { get; }

    bool IsCallActive { get; }

    IReadOnlyList<string> CurrentTerminalIds { get; }

    string LastStatusDetail { get; }

    string? ActiveTaskSessionId { get; }

    Task StartAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default);

    Task StartFollowAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// The coordinator calls this with the trimmed task Id as the session Id, so each task has at
    /// most one relay session.
    /// </summary>
    Task StartTaskRelayAsync(
        string taskSessionId,
        IReadOnlyList<string> terminalIds,
        bool followMode,
        CancellationToken cancellationToken = default);

    bool HasActiveSession(string taskSessionId);

    bool IsSessionPreemptSuspended(string taskSessionId);

    Task SuspendSessionForPreemptionAsync(
        string taskSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default,
        bool sipDialogVacate = false);

    /// <summary>
    /// Returns whether the relay took the given terminals back. On false, the coordinator drops
    /// those terminals from the session and stops the session once it has none left.
    /// </summary>
    Task<bool> TryReconnectPreemptedSessionAsync(
        string taskSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default);

    Task StopSessionAsync(string? taskSessionId, CancellationToken cancellationToken = default);

    Task PauseAsync(CancellationToken cancellationToken = default);

    Task ResumeAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>音量 1～9。</summary>
    void SetVolume(int level);
}
