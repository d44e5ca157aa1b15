/*
 * Contract for the broadcast channel arbiter. Callers start a file, local relay or capture session
 * with a priority and a terminal list, get a BroadcastStartResult back, and later stop the session
 * by its Id. The implementation tracks which terminals each session actually holds, and IsBusy,
 * CurrentKind and the held-terminal queries are all answered from that session table.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>播出通道协调：按优先级占用终端、抢占挂起与恢复低层会话。</summary>
public interface IBroadcastTaskCoordinator
{
    /// <summary>占用 / 会话状态变化。</summary>
    event Action? StateChanged;

    /// <summary>被抢占会话的终端已恢复（会话 Id、终端 Id）。</summary>
    event Action<string, IReadOnlyList<string>>? PreemptedSessionTerminalsRestored;

    bool IsBusy { get; }

    BroadcastKind? CurrentKind { get; }

    string? CurrentLabel { get; }

    /// <summary>占用变化计数（控制台指纹用）。</summary>
    long OccupancyRevision { get; }

    bool IsSessionActive(string sessionId);

    /// <summary>
    /// True while some of the session's terminals were taken by a higher-priority session and have
    /// not yet been handed back.
    /// </summary>
    bool IsSessionAwaitingPreemptResume(string sessionId);

    /// <summary>会话绑定的任务 Id（如 <c>__shout__</c> 绑定的喊话任务）。</summary>
    string? GetBoundTaskId(string sessionId);

    void PruneStaleSessions();

    IReadOnlyList<string> GetActivelyHeldTerminalIds();

    IReadOnlyList<string> GetActivelyHeldTerminalIdsForSession(string sessionId);

    /// <summary>
    /// Problems come back as a result rather than an exception: an empty terminal list, terminals
    /// blocked by a session that cannot be preempted, or a failure to start the media.
    /// </summary>
    Task<BroadcastStartResult> TryStartPlaybackAsync(
        BroadcastKind kind,
        AudioSource source,
        IReadOnlyList<string> terminalIds,
        string label,
        int priority,
        string sessionId,
        bool loop = false,
        CancellationToken cancellationToken = default);

    Task<BroadcastStartResult> TryStartLocalRelayAsync(
        string taskId,
        IReadOnlyList<string> terminalIds,
        string label,
        int priority,
        bool followMode,
        CancellationToken cancellationToken = default);

    /// <summary>调度台喊话 / 监听（<c>__shout__</c> 会话，可绑定任务）。</summary>
    Task<BroadcastStartResult> TryStartCaptureAsync(
        IReadOnlyList<string> terminalIds,
        string label,
        int priority,
        string? boundTaskId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// When resumeLowerLayers is false, terminals freed by this stop are not handed back to
    /// preempted sessions.
    /// </summary>
    Task StopSessionAsync(string sessionId, CancellationToken cancellationToken = default, bool resumeLowerLayers = true);

    Task StopAllSessionsAsync(CancellationToken cancellationToken = default);
}
