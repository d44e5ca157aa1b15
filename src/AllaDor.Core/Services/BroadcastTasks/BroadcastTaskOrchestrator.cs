/*
 * Exposes the broadcast task operations that callers see, and hands every call to one shared play
 * service, which owns all playback state and coordination. Most members pass their arguments
 * straight through. A few map onto differently named service methods, and the scheduled-plan entry
 * builds a display label before passing the plan on. Callers therefore see one stable surface for
 * configured tasks, web shout sessions, manual and local follow playback, console snapshots and
 * global pause and resume. Calls on this type have no effect on their own; everything happens
 * inside the play service.
 */
using AllaDor.Core.Services.BroadcastTasks.Runtimes;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>负责启动、停止与控制台播出协调的编排服务。</summary>
public sealed class BroadcastTaskOrchestrator : IBroadcastTaskOrchestrator
{
    /// <summary>
    /// The single play service behind every member. It carries all runtime state, so two
    /// orchestrators built over the same service see the same live tasks. Some calls are renamed on
    /// the way in: StartConfiguredTaskAsync goes to PlayTaskAsync, StopLocalFollowAsync to
    /// StopLocalAndFinalizeAsync, and StopActivePlaybackAsync to StopAndFinalizeAsync.
    /// TryStartScheduledPlanAsync builds the label as plan name, " @ ", then the time text, so a
    /// plan named Morning at 07:30 gets "Morning @ 07:30". It passes only the plan, label, time
    /// text and token.
    /// </summary>
    private readonly BroadcastTaskPlayService _play;

    /// <inheritdoc />
    public Task PushVolumeForTaskAsync(string taskId, CancellationToken cancellationToken = default) =>
        _play.PushVolumeForTaskAsync(taskId, cancellationToken);

    /// <inheritdoc />
    public void NotifyGlobalPlaybackPaused() => _play.NotifyPlaybackPaused();

    /// <inheritdoc />
    public void NotifyGlobalPlaybackResumed() => _play.NotifyPlaybackResumed();

    /// <inheritdoc />
    public Task PauseGlobalFilePlaybackAsync(CancellationToken cancellationToken = default) =>
        _play.PauseGlobalFilePlaybackAsync(cancellationToken);

    /// <inheritdoc />
    public Task ResumeGlobalFilePlaybackAsync(CancellationToken cancellationToken = default) =>
        _play.ResumeGlobalFilePlaybackAsync(cancellationToken);

    /// <inheritdoc />
    public Task<BroadcastStartResult> StartLocalFollowAsync(
        string taskId,
        IReadOnlyList<string> terminalIds,
        int volume,
        CancellationToken cancellationToken = default) =>
        _play.StartLocalFollowAsync(taskId, terminalIds, volume, cancellationToken);

    /// <inheritdoc />
    public Task StopLocalFollowAsync(CancellationToken cancellationToken = default) =>
        _play.StopLocalAndFinalizeAsync(cancellationToken);

    /// <inheritdoc />
    public void OnLocalFollowCallStarted() => _play.OnLocalFollowCallStarted();

    /// <inheritdoc />
    public void OnLocalFollowCallEnded() => _play.OnLocalFollowCallEnded();

    /// <inheritdoc />
    public void OnLocalFollowStopped() => _play.OnLocalFollowStopped();

    /// <inheritdoc />
    public LocalPlaybackSnapshot GetLocalPlaybackSnapshot() => _play.GetLocalPlaybackSnapshot();

    /// <inheritdoc />
    public Task PauseLocalRelayAsync(CancellationToken cancellationToken = default) =>
        _play.PauseLocalRelayAsync(cancellationToken);

    /// <inheritdoc />
    public Task ResumeLocalRelayAsync(CancellationToken cancellationToken = default) =>
        _play.ResumeLocalRelayAsync(cancellationToken);

    /// <inheritdoc />
    public void SetLocalRelayVolume(int volume) => _play.SetLocalRelayVolume(volume);

    /// <inheritdoc />
    public Task RefreshConsolePlaybackAsync(CancellationToken cancellationToken = default) =>
        _play.RefreshConsolePlaybackAsync(cancellationToken);

    /// <inheritdoc />
    public ConsolePlaybackSnapshot GetConsolePlaybackSnapshot(bool drainScheduleNotifications = true) =>
        _play.GetConsolePlaybackSnapshot(drainScheduleNotifications);

    /// <inheritdoc />
    public Task<ConsolePlaybackControlOutcome> TryPauseGlobalFilePlaybackAsync(
        CancellationToken cancellationToken = default) =>
        _play.TryPauseGlobalFilePlaybackAsync(cancellationToken);

    /// <inheritdoc />
    public Task<ConsolePlaybackControlOutcome> TryResumeGlobalFilePlaybackAsync(
        CancellationToken cancellationToken = default) =>
        _play.TryResumeGlobalFilePlaybackAsync(cancellationToken);
    /// <summary>
    /// Internal, so only code in this assembly can build the orchestrator, and it must supply the
    /// play service it forwards to.
    /// </summary>
    internal BroadcastTaskOrchestrator(BroadcastTaskPlayService play) => _play = play;

    /// <inheritdoc />
    public Task<BroadcastStartResult> StartConfiguredTaskAsync(string taskId, CancellationToken cancellationToken = default) =>
        _play.PlayTaskAsync(taskId, cancellationToken);

    /// <inheritdoc />
    public Task<BroadcastStartResult> StartWebShoutSessionAsync(
        WebShoutSessionRequest request,
        CancellationToken cancellationToken = default) => _play.StartWebShoutSessionAsync(request, cancellationToken);

    /// <inheritdoc />
    public void NotifyWebShoutStopped() => _play.NotifyWebShoutStopped();

    /// <inheritdoc />
    public Task StopWebShoutAsync(
        string? recordStopMessage = null,
        CancellationToken cancellationToken = default) => _play.StopWebShoutAsync(recordStopMessage, cancellationToken);

    /// <inheritdoc />
    public Task<BroadcastStartResult> StartManualPlaybackAsync(
        string sourceId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default) =>
        _play.StartManualPlaybackAsync(sourceId, terminalIds, cancellationToken);

    /// <inheritdoc />
    public void SyncRuntimeStatus() => _play.SyncRuntimeStatus();

    /// <inheritdoc />
    public bool IsTaskLive(string taskId) => _play.IsTaskLive(taskId);

    /// <inheritdoc />
    public string ResolvePersistedStatus(string taskId, string requested) => _play.ResolvePersistedStatus(taskId, requested);
    /// <inheritdoc />
    public IReadOnlyList<string> ResolvePlayableTerminalIds(IReadOnlyList<string> terminalIds) =>
        _play.ResolvePlayableTerminalIds(terminalIds);

    /// <inheritdoc />
    public IReadOnlyList<string> GetLiveTaskIds() => _play.GetLiveTaskIds();

    /// <inheritdoc />
    public Task StopConfiguredTasksAsync(
        IReadOnlyList<string> taskIds,
        CancellationToken cancellationToken = default) =>
        _play.StopTasksAsync(taskIds, cancellationToken);

    /// <inheritdoc />
    public Task PauseConfiguredTasksAsync(
        IReadOnlyList<string> taskIds,
        CancellationToken cancellationToken = default) =>
        _play.PauseTasksAsync(taskIds, cancellationToken);

    /// <inheritdoc />
    public Task ResumeConfiguredTasksAsync(
        IReadOnlyList<string> taskIds,
        CancellationToken cancellationToken = default) =>
        _play.ResumeTasksAsync(taskIds, cancellationToken);

    /// <inheritdoc />
    public Task StopActivePlaybackAsync(CancellationToken cancellationToken = default) =>
        _play.StopAndFinalizeAsync(cancellationToken);

    /// <inheritdoc />
    public Task<ScheduledPlanStartOutcome> TryStartScheduledPlanAsync(
        SchedulePlan plan,
        DateOnly today,
        string timeText,
        string triggerKey,
        CancellationToken cancellationToken = default) =>
        _play.TryStartScheduledPlanAsync(plan, $"{plan.Name} @ {timeText}", timeText, cancellationToken);
}
