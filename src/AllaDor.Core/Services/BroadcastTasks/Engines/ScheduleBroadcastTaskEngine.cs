/*
 * Starts playback for one schedule plan. It checks terminals and the source queue, asks the host's
 * coordinator to start the first track, then on success registers multi-track playlists, applies
 * the task volume and marks the start. Each exit writes a schedule record through the host:
 * "failed" for configuration problems, the coordinator's result when refused, and "running" when
 * started. It returns an outcome kind that ScheduleRunner turns into notifications.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Engines;

/// <summary>定时计划开播引擎（调度器到点与任务列表「播放」共用）。</summary>
internal sealed class ScheduleBroadcastTaskEngine
{
    private readonly IBroadcastTaskPlayHost _host;
    private readonly BroadcastTaskService _tasks;

    public ScheduleBroadcastTaskEngine(IBroadcastTaskPlayHost host, BroadcastTaskService tasks)
    {
        _host = host;
        _tasks = tasks;
    }

    public async Task<ScheduledPlanStartOutcome> TryStartPlanAsync(
        SchedulePlan plan,
        string label,
        string scheduledStartTimeText,
        CancellationToken cancellationToken = default)
    {
        // Both counts are checked so the message can tell "none selected" apart from "all selected
        // terminals unavailable".
        var terminalIds = _host.ResolvePlayableTerminalIds(plan.TerminalIds);
        if (plan.TerminalIds.Count == 0 || terminalIds.Count == 0)
        {
            return Invalid(plan, label, plan.TerminalIds.Count == 0 ? "未选择终端。" : "所选终端均不可用（离线或已删除）。");
        }

        if (!_host.Sources.TryResolvePlayQueue(plan.SourceId, out var queue, out var error))
        {
            return Invalid(plan, label, error);
        }

        // The task row can be null here; the volume steps are then skipped, and the priority
        // policy receives null.
        var task = _tasks.GetById(plan.Id);
        var source = queue[0];
        var multi = queue.Count > 1;
        // For a single file the loop flag goes to the coordinator so the file itself repeats. For
        // a multi-track queue the coordinator gets false and the flag is passed to
        // RegisterMusicPlaylist instead. For example, three tracks with loop true gives
        // coordinator loop false and playlist loop true.
        var loop = BroadcastPlaybackTiming.ShouldLoopFileForSchedule(plan.EndTime, plan.DurationSeconds);
        var priority = BroadcastPriorityPolicy.ForScheduledTask(task?.Priority);
        if (task is not null)
        {
            _host.PrepareHotspotNotifyVolume(task);
        }

        // Prepared before the start call and keyed by plan.Id, which is also the session id handed
        // to the coordinator.
        _host.PrepareHotspotNotifyPriority(plan.Id, priority);
        var result = await _host.Coordinator
            .TryStartPlaybackAsync(
                BroadcastKind.ScheduledPlan, source, terminalIds, label, priority, plan.Id, loop && !multi,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // A rejection maps to Blocked, which the runner reports as skipped. Any other failure maps
        // to CoordinatorRejected, which it reports as failed.
        if (!result.Started)
        {
            _host.RecordSchedulePlan(plan, BroadcastRecordFactory.ResultOf(result), source.Name, result.Message, false);
            return new ScheduledPlanStartOutcome(
                result.Rejected ? ScheduledPlanStartOutcomeKind.Blocked : ScheduledPlanStartOutcomeKind.CoordinatorRejected,
                label,
                result.Message);
        }

        // The playlist is registered only after the first track actually started, keyed by the
        // plan id.
        if (multi)
        {
            _host.RegisterMusicPlaylist(plan.Id, queue, loop);
        }

        _host.OnSchedulePlaybackStarted(plan, label, scheduledStartTimeText);
        if (task is not null)
        {
            // Volume is applied and pushed only after the session exists.
            _host.ApplyTaskPlaybackVolume(task);
            _host.SchedulePushTaskVolume(task);
        }

        _host.RecordSchedulePlan(plan, "running", source.Name, result.Message, true);
        BroadcastTaskRuntimeLog.ScheduledStarted(plan.Id, plan.Name, terminalIds.Count, scheduledStartTimeText);
        return new ScheduledPlanStartOutcome(ScheduledPlanStartOutcomeKind.Started, label);
    }

    /// <summary>
    /// Configuration failures record an empty source name and do not begin an active session.
    /// </summary>
    private ScheduledPlanStartOutcome Invalid(SchedulePlan plan, string label, string message)
    {
        _host.RecordSchedulePlan(plan, "failed", string.Empty, message, false);
        return new ScheduledPlanStartOutcome(ScheduledPlanStartOutcomeKind.ConfigurationInvalid, label, message);
    }
}
