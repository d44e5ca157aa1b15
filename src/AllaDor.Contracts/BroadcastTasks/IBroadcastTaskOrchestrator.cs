/*
 * Contract for the broadcast orchestrator. It covers configured, manual and scheduled task starts
 * and stops, global file playback pause and resume, local relay playback, console snapshots and
 * web shout sessions. Most asynchronous members take an optional cancellation token.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>广播任务编排：任务启停、控制台播出、本机播放与喊话。</summary>
public interface IBroadcastTaskOrchestrator
{
    Task PushVolumeForTaskAsync(string taskId, CancellationToken cancellationToken = default);

    void NotifyGlobalPlaybackPaused();

    void NotifyGlobalPlaybackResumed();

    Task PauseGlobalFilePlaybackAsync(CancellationToken cancellationToken = default);

    Task ResumeGlobalFilePlaybackAsync(CancellationToken cancellationToken = default);

    Task<BroadcastStartResult> StartLocalFollowAsync(
        string taskId,
        IReadOnlyList<string> terminalIds,
        int volume,
        CancellationToken cancellationToken = default);

    Task StopLocalFollowAsync(CancellationToken cancellationToken = default);

    void OnLocalFollowCallStarted();

    void OnLocalFollowCallEnded();

    void OnLocalFollowStopped();

    LocalPlaybackSnapshot GetLocalPlaybackSnapshot();

    Task PauseLocalRelayAsync(CancellationToken cancellationToken = default);

    Task ResumeLocalRelayAsync(CancellationToken cancellationToken = default);

    void SetLocalRelayVolume(int volume);

    Task RefreshConsolePlaybackAsync(CancellationToken cancellationToken = default);

    ConsolePlaybackSnapshot GetConsolePlaybackSnapshot(bool drainScheduleNotifications = true);

    Task<ConsolePlaybackControlOutcome> TryPauseGlobalFilePlaybackAsync(CancellationToken cancellationToken = default);

    Task<ConsolePlaybackControlOutcome> TryResumeGlobalFilePlaybackAsync(CancellationToken cancellationToken = default);

    Task<BroadcastStartResult> StartConfiguredTaskAsync(string taskId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The shout WebSocket calls this with the parsed first frame, then sends Started and Message
    /// back to the client before any audio flows.
    /// </summary>
    Task<BroadcastStartResult> StartWebShoutSessionAsync(
        WebShoutSessionRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Called by the shout endpoint on disconnect when capture has already stopped, instead of
    /// StopWebShoutAsync.
    /// </summary>
    void NotifyWebShoutStopped();

    /// <summary>
    /// The shout endpoint passes null and CancellationToken.None when the connection ends while
    /// capture is still running.
    /// </summary>
    Task StopWebShoutAsync(string? recordStopMessage = null, CancellationToken cancellationToken = default);

    Task<BroadcastStartResult> StartManualPlaybackAsync(
        string sourceId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default);

    void SyncRuntimeStatus();

    bool IsTaskLive(string taskId);

    string ResolvePersistedStatus(string taskId, string requested);

    IReadOnlyList<string> ResolvePlayableTerminalIds(IReadOnlyList<string> terminalIds);

    IReadOnlyList<string> GetLiveTaskIds();

    Task StopConfiguredTasksAsync(IReadOnlyList<string> taskIds, CancellationToken cancellationToken = default);

    Task PauseConfiguredTasksAsync(IReadOnlyList<string> taskIds, CancellationToken cancellationToken = default);

    Task ResumeConfiguredTasksAsync(IReadOnlyList<string> taskIds, CancellationToken cancellationToken = default);

    Task StopActivePlaybackAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the date and the time text separately, along with a trigger key, and returns a
    /// ScheduledPlanStartOutcome instead of a BroadcastStartResult.
    /// </summary>
    Task<ScheduledPlanStartOutcome> TryStartScheduledPlanAsync(
        SchedulePlan plan,
        DateOnly today,
        string timeText,
        string triggerKey,
        CancellationToken cancellationToken = default);
}
