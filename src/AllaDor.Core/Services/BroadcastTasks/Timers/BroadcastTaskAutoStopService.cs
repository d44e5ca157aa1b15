/*
 * Arms one cancellable timer per task that stops its broadcast at a deadline. The deadline moves
 * between an armed table and a parked table as playback pauses, is preempted and resumes. Schedule
 * computes the deadline from a local wall-clock slot or as a relative delay, and RestartTimer
 * replaces any earlier timer for the task. When a timer fires, the shared stop policy decides
 * whether to stop the session and resume lower layers, park the deadline, or re-arm it. Wall-clock
 * tasks are instead hard-stopped even while preempted. Every table is guarded by _sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>
/// 独立定时结束服务（不依赖 TimeAnnouncementService 的整点播报调度）。
/// 每个任务实例独立计算截止时间与停止回调，并持有独立的播音生命周期。
/// </summary>
internal sealed class BroadcastTaskAutoStopService
{
    private readonly IBroadcastTaskCoordinator _coordinator;
    private readonly IPlaybackService _playback;
    private readonly BroadcastTaskLiveStateService _live;
    private readonly Action<string> _finalizeConfiguredTask;
    private readonly object _sync = new();
    /// <summary>
    /// Armed timers keyed by task id. Parking moves an entry from here to _pausedAutoStopDeadlines,
    /// and restoring moves it back through RestartTimer, which first clears both tables for the
    /// task.
    /// </summary>
    private readonly Dictionary<string, AutoStopState> _autoStops = new(StringComparer.Ordinal);
    /// <summary>
    /// Parked deadlines, held unchanged while paused; a matching entry in
    /// _preemptAutoStopParkedAtUtc marks one that is extended on resume.
    /// </summary>
    private readonly Dictionary<string, DateTime> _pausedAutoStopDeadlines = new(StringComparer.Ordinal);
    /// <summary>抢占暂停中的定时结束：记录暂停开始时刻（UTC），恢复时据此顺延截止。</summary>
    private readonly Dictionary<string, DateTime> _preemptAutoStopParkedAtUtc = new(StringComparer.Ordinal);
    /// <summary>
    /// 任务本次启动登记的「按时刻确定的截止」集合：
    /// 调用方在 <see cref="Schedule"/> 中显式传入 <c>scheduledSlotStartLocal</c> 时登记。
    /// 这些任务即使在抢占暂停中也必须按墙上闹钟收尾：
    /// 闹钟触发时直接 <see cref="ExpireTaskSessionAsync"/> 硬停。
    /// 相对延迟结束（未带启动时刻）不在此集合。
    /// </summary>
    private readonly HashSet<string> _wallClockDeadlineTasks = new(StringComparer.Ordinal);

    public BroadcastTaskAutoStopService(
        IBroadcastTaskCoordinator coordinator,
        IPlaybackService playback,
        BroadcastTaskLiveStateService live,
        Action<string> finalizeConfiguredTask)
    {
        _coordinator = coordinator;
        _playback = playback;
        _live = live;
        _finalizeConfiguredTask = finalizeConfiguredTask;
    }

    public void NotifyPlaybackPaused()
    {
        lock (_sync)
        {
            // A plain playback pause parks without a parked-at mark, so on resume the original
            // deadline is kept and the time spent paused is not added.
            foreach (var taskId in _autoStops.Keys.ToArray())
            {
                ParkForPause(taskId, extendDeadlineOnResume: false);
            }
        }
    }

    public void NotifyPlaybackResumed()
    {
        string[] pausedIds;
        lock (_sync)
        {
            pausedIds = _pausedAutoStopDeadlines.Keys.ToArray();
        }

        // Parked deadlines are restored first, outside the lock because restoring may re-arm or
        // stop. Then every armed timer is rechecked: those already due are stopped, and the rest
        // are re-armed against the current clock.
        foreach (var taskId in pausedIds)
        {
            RestoreAfterResume(taskId);
        }

        KeyValuePair<string, AutoStopState>[] armed;
        lock (_sync)
        {
            armed = _autoStops.ToArray();
        }

        foreach (var (taskId, state) in armed)
        {
            if (state.DeadlineUtc - DateTime.UtcNow <= TimeSpan.Zero)
            {
                _ = StopTaskSessionAsync(taskId);
            }
            else
            {
                RestartTimer(taskId, state.DeadlineUtc);
            }
        }
    }

    public void CancelAll()
    {
        lock (_sync)
        {
            foreach (var state in _autoStops.Values)
            {
                // Each token is cancelled before disposal, so a pending Task.Delay ends with
                // OperationCanceledException and the timer loop exits quietly.
                state.Cts.Cancel();
                state.Cts.Dispose();
            }

            _autoStops.Clear();
            _pausedAutoStopDeadlines.Clear();
            _preemptAutoStopParkedAtUtc.Clear();
            _wallClockDeadlineTasks.Clear();
        }
    }

    public void CancelForTask(string taskId)
    {
        // Also drops the wall-clock mark, so a later relative Schedule for the same task is not
        // hard-stopped while preempted.
        ClearTaskState(taskId, clearWallClockMark: true);
    }

    /// <summary>
    /// 清理单任务的定时结束状态；可选择是否同时清除「按时刻锚定」标记。
    /// 重新计时时需要保留标记。
    /// </summary>
    private void ClearTaskState(string taskId, bool clearWallClockMark)
    {
        lock (_sync)
        {
            if (_autoStops.TryGetValue(taskId, out var state))
            {
                _autoStops.Remove(taskId);
                state.Cts.Cancel();
                state.Cts.Dispose();
            }

            _pausedAutoStopDeadlines.Remove(taskId);
            _preemptAutoStopParkedAtUtc.Remove(taskId);
            if (clearWallClockMark)
            {
                _wallClockDeadlineTasks.Remove(taskId);
            }
        }
    }

    /// <summary>读取任务是否仍持有「按时刻锚定」标记（受锁保护）。</summary>
    private bool IsWallClockDeadlineTask(string taskId)
    {
        lock (_sync)
        {
            return _wallClockDeadlineTasks.Contains(taskId);
        }
    }

    /// <summary>
    /// wall-clock 任务到期：即使在抢占暂停中也硬结束会话并尝试收尾播音，
    /// 直接执行结束并清理所有定时记录（不恢复下层播出）。
    /// </summary>
    private async Task ExpireTaskSessionAsync(string taskId)
    {
        // State is cleared first, including the wall-clock mark, so no parked deadline or second
        // timer survives the hard stop. Lower layers are not resumed because the deadline fell
        // during preemption.
        CancelForTask(taskId);
        BroadcastTaskRuntimeLog.AutoStop(taskId);
        AllaDor.Contracts.Logging.BroadcastTaskDiagLog.PriorityPlaybackLost(
            taskId, null, "scheduled_autostop", "deadline_while_preempted resumeLowerLayers=0");
        await _coordinator.StopSessionAsync(taskId, CancellationToken.None, resumeLowerLayers: false)
            .ConfigureAwait(false);
        _finalizeConfiguredTask(taskId);
    }

    private bool IsPreemptPausing(string taskId)
    {
        return BroadcastTaskAutoStopPolicy.IsPreemptPausing(_coordinator, _playback, taskId);
    }

    private void RestartTimer(string taskId, DateTime deadlineUtc)
    {
        // The new token source is made before the lock. ClearTaskState cancels any previous timer
        // for the task but keeps its wall-clock mark; the lock is reentrant, so its nested lock is
        // allowed.
        var cts = new CancellationTokenSource();

        lock (_sync)
        {
            ClearTaskState(taskId, clearWallClockMark: false);
            _autoStops[taskId] = new AutoStopState
            {
                DeadlineUtc = deadlineUtc,
                Cts = cts
            };
        }

        var delay = deadlineUtc - DateTime.UtcNow;
        // Task.Delay rejects negative delays, so a deadline that has already passed fires at once
        // instead.
        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        BroadcastTaskRuntimeLog.AutoStopTimerArmed(taskId, delay, deadlineUtc);
        // Fire-and-forget: failures inside the timer loop are logged there, not observed here.
        _ = Task.Run(() => RunAutoStopTimerAsync(taskId, delay, cts.Token));
    }

    private async Task StopTaskSessionAsync(string taskId)
    {
        // When the policy blocks the stop, a task that is still preempted or has an active session
        // keeps a parked deadline, so a later resume stops it at once; otherwise nothing is kept.
        if (!BroadcastTaskAutoStopPolicy.ShouldExecuteScheduledStop(_coordinator, _playback, taskId))
        {
            var reason = BroadcastTaskAutoStopPolicy.DescribeScheduledStopBlockReason(_coordinator, _playback, taskId);
            BroadcastTaskRuntimeLog.AutoStopDeferred(taskId, "stop_aborted:" + reason);
            if (BroadcastTaskAutoStopPolicy.IsPreemptPausing(_coordinator, _playback, taskId)
                || _coordinator.IsSessionActive(taskId))
            {
                ReparkPastDeadline(taskId);
            }

            return;
        }

        BroadcastTaskRuntimeLog.AutoStop(taskId);
        AllaDor.Contracts.Logging.BroadcastTaskDiagLog.PriorityPlaybackLost(
            taskId, null, "scheduled_autostop", "timer_deadline_reached resumeLowerLayers=1");
        await _coordinator.StopSessionAsync(taskId, CancellationToken.None, resumeLowerLayers: true)
            .ConfigureAwait(false);
        _finalizeConfiguredTask(taskId);
    }

    private void ReparkPastDeadline(string taskId)
    {
        lock (_sync)
        {
            // An armed timer moves its deadline to the parked table and is cancelled.
            if (_autoStops.TryGetValue(taskId, out var state))
            {
                _pausedAutoStopDeadlines[taskId] = state.DeadlineUtc;
                _preemptAutoStopParkedAtUtc.TryAdd(taskId, DateTime.UtcNow);
                _autoStops.Remove(taskId);
                state.Cts.Cancel();
                state.Cts.Dispose();
                BroadcastTaskRuntimeLog.AutoStopPark(taskId, state.DeadlineUtc);
                return;
            }

            // With no armed timer, the parked deadline becomes now, or an earlier deadline already
            // parked. For a fresh entry the parked-at time is read after the deadline, so
            // RestoreAfterResume sees the deadline as already passed and stops immediately.
            var deadlineUtc = DateTime.UtcNow;
            if (_pausedAutoStopDeadlines.TryGetValue(taskId, out var existing) && existing < deadlineUtc)
            {
                deadlineUtc = existing;
            }

            _pausedAutoStopDeadlines[taskId] = deadlineUtc;
            _preemptAutoStopParkedAtUtc.TryAdd(taskId, DateTime.UtcNow);
            BroadcastTaskRuntimeLog.AutoStopPark(taskId, deadlineUtc);
        }
    }

    /// <param name="scheduledSlotStartLocal">
    /// 排期启动为当日 <b>本地墙上时刻</b>；有值时截止为「当日该时刻 + EndTime 或 Duration」，而非「启动后再加时长」。
    /// 若登记播音处理有延迟（启动时刻已过），会通过 <see cref="BroadcastPlaybackTiming.ExtendDeadlineForLateScheduledStart"/> 延长截止。
    /// 同时把 taskId 记入「按时刻锚定」集合，使该任务在抢占暂停中也按固定时刻结束（含 wall-clock 强结束路径）。
    /// 条件：<c>scheduledSlotStartLocal.HasValue</c> 为真即视为按时刻锚定；等价于「启动时刻即墙上闹钟时刻」。
    /// </param>
    public void Schedule(string taskId, string? endTime, int durationSeconds, TimeOnly? scheduledSlotStartLocal = null)
    {
        // Nothing is armed without an end strategy, and any existing timer for the task is left as
        // it is.
        if (!BroadcastPlaybackTiming.HasScheduledEndStrategy(endTime, durationSeconds))
        {
            BroadcastTaskRuntimeLog.AutoStopNoSchedule(taskId, "no_end_time_and_no_duration");
            return;
        }

        DateTime deadlineUtc;
        var wantsWallClockPriority = false;
        if (scheduledSlotStartLocal is { } startClock)
        {
            wantsWallClockPriority = true;
            // If the slot window has already ended, the deadline becomes now, so the timer fires
            // immediately and the stop policy decides the outcome.
            if (!BroadcastPlaybackTiming.TryResolveScheduledStopDeadlineUtc(startClock, endTime, durationSeconds, out deadlineUtc))
            {
                deadlineUtc = DateTime.UtcNow;
                BroadcastTaskRuntimeLog.AutoStopScheduled(
                    taskId,
                    startClock.ToString("HH:mm:ss"),
                    endTime,
                    durationSeconds,
                    deadlineUtc,
                    "window_already_ended_use_now");
            }
            else
            {
                // The UTC deadline is converted to local time so the late-start extension is
                // computed on the same clock as the local slot start and DateTime.Now, then
                // converted back. ext is used only for the log note.
                var intendedLocal = DateTime.SpecifyKind(deadlineUtc.ToLocalTime(), DateTimeKind.Local);
                var wall = DateTime.Now;
                var adjusted = BroadcastPlaybackTiming.ExtendDeadlineForLateScheduledStart(intendedLocal, startClock, wall);
                var ext = adjusted - intendedLocal;
                var localDeadline = DateTime.SpecifyKind(adjusted, DateTimeKind.Local);
                deadlineUtc = localDeadline.ToUniversalTime();
                var note = ext > TimeSpan.Zero
                    ? $"late_start_extend_sec={ext.TotalSeconds:F1}"
                    : "on_time_window";
                BroadcastTaskRuntimeLog.AutoStopScheduled(
                    taskId,
                    startClock.ToString("HH:mm:ss"),
                    endTime,
                    durationSeconds,
                    deadlineUtc,
                    note);
            }
        }
        else
        {
            var delay = BroadcastPlaybackTiming.ResolveStopDelay(endTime, durationSeconds);
            if (!delay.HasValue)
            {
                BroadcastTaskRuntimeLog.AutoStopNoSchedule(taskId, "no_end_time_and_no_duration");
                return;
            }

            // Relative path: the deadline is now plus the resolved delay, and no wall-clock mark
            // is added.
            deadlineUtc = DateTime.UtcNow + delay.Value;
            BroadcastTaskRuntimeLog.AutoStopScheduled(
                taskId,
                null,
                endTime,
                durationSeconds,
                deadlineUtc,
                $"relative_delay_sec={delay.Value.TotalSeconds:F1}");
        }

        // The mark is added before RestartTimer, which clears timer state but keeps this mark, so
        // a timer firing during preemption already sees it.
        if (wantsWallClockPriority)
        {
            lock (_sync)
            {
                _wallClockDeadlineTasks.Add(taskId);
            }
        }

        RestartTimer(taskId, deadlineUtc);
    }

    public void ReconcilePreemptAutoStop()
    {
        // Preempted live tasks park with extension on resume, except wall-clock tasks, whose
        // timers keep running. Live tasks no longer preempted get any parked deadline restored.
        foreach (var taskId in _live.GetLiveTaskIds())
        {
            if (IsPreemptPausing(taskId))
            {
                // 按时刻锚定的任务在抢占暂停中不停表，到点由定时器直接结束。
                if (!IsWallClockDeadlineTask(taskId))
                {
                    ParkForPause(taskId, extendDeadlineOnResume: true);
                }
            }
            else
            {
                RestoreAfterResume(taskId);
            }
        }

        lock (_sync)
        {
            // Then any armed or parked task that is no longer live loses all its timer state;
            // CancelForTask re-enters _sync, which the reentrant lock allows.
            foreach (var taskId in _autoStops.Keys
                         .Concat(_pausedAutoStopDeadlines.Keys)
                         .Distinct(StringComparer.Ordinal)
                         .ToArray())
            {
                if (!_live.IsTaskLive(taskId))
                {
                    CancelForTask(taskId);
                }
            }
        }
    }

    public void ParkForPause(string taskId, bool extendDeadlineOnResume = true)
    {
        lock (_sync)
        {
            // Tasks without an armed timer are left untouched, so parking twice keeps the first
            // parked deadline.
            if (!_autoStops.TryGetValue(taskId, out var state))
            {
                return;
            }

            _pausedAutoStopDeadlines[taskId] = state.DeadlineUtc;
            if (extendDeadlineOnResume)
            {
                // TryAdd keeps an earlier parked-at time if one exists, so repeated parking does
                // not shorten the later extension.
                _preemptAutoStopParkedAtUtc.TryAdd(taskId, DateTime.UtcNow);
            }
            else
            {
                // Without a mark, RestoreAfterResume restores the deadline unchanged.
                _preemptAutoStopParkedAtUtc.Remove(taskId);
            }

            BroadcastTaskRuntimeLog.AutoStopPark(taskId, state.DeadlineUtc);
            _autoStops.Remove(taskId);
            state.Cts.Cancel();
            state.Cts.Dispose();
        }
    }

    public void RestoreAfterResume(string taskId)
    {
        DateTime originalDeadlineUtc;
        DateTime parkedAtUtc;
        bool hadParkedMark;

        lock (_sync)
        {
            if (!_pausedAutoStopDeadlines.Remove(taskId, out originalDeadlineUtc))
            {
                return;
            }

            hadParkedMark = _preemptAutoStopParkedAtUtc.Remove(taskId, out parkedAtUtc);
        }

        // With a parked-at mark, a deadline that had already passed when parking began stops at
        // once. Otherwise the extension helper moves the deadline using the parked-at time and
        // now. Example: parked at 10:00 with deadline 10:05 and resumed at 10:20, the deadline
        // goes to the helper rather than being stopped.
        if (hadParkedMark)
        {
            if (originalDeadlineUtc <= parkedAtUtc)
            {
                BroadcastTaskRuntimeLog.AutoStopDeferred(taskId, "restored_deadline_already_passed");
                _ = StopTaskSessionAsync(taskId);
                return;
            }

            var beforeExtend = originalDeadlineUtc;
            originalDeadlineUtc = BroadcastPlaybackTiming.ExtendDeadlineAfterPreemptPause(
                originalDeadlineUtc,
                parkedAtUtc,
                DateTime.UtcNow);
            BroadcastTaskRuntimeLog.AutoStopRestore(taskId, beforeExtend, originalDeadlineUtc, extendedForPreemptPause: true);
        }
        else
        {
            BroadcastTaskRuntimeLog.AutoStopRestore(taskId, originalDeadlineUtc, originalDeadlineUtc, extendedForPreemptPause: false);
        }

        // Checked again after extension: an unextended deadline that passed while paused stops now
        // instead of being re-armed.
        if (originalDeadlineUtc <= DateTime.UtcNow)
        {
            BroadcastTaskRuntimeLog.AutoStopDeferred(taskId, "restored_deadline_already_passed");
            _ = StopTaskSessionAsync(taskId);
            return;
        }

        RestartTimer(taskId, originalDeadlineUtc);
    }

    private async Task RunAutoStopTimerAsync(string taskId, TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);

            // On expiry while preempted, wall-clock tasks are hard-stopped, and the others park
            // with extension on resume until the preemption ends.
            if (IsPreemptPausing(taskId))
            {
                // 按时刻锚定的任务即便在抢占暂停中也要按时刻结束。
                // 其他任务暂停等抢占播完再恢复。
                if (IsWallClockDeadlineTask(taskId))
                {
                    await ExpireTaskSessionAsync(taskId).ConfigureAwait(false);
                    return;
                }

                var pauseReason = BroadcastTaskAutoStopPolicy.DescribeScheduledStopBlockReason(_coordinator, _playback, taskId);
                BroadcastTaskRuntimeLog.AutoStopDeferred(taskId, pauseReason);
                ParkForPause(taskId);
                return;
            }

            // If the policy still blocks the stop, an active or preempted session re-arms when its
            // stored deadline is still ahead or parks when it has passed. A missing armed entry
            // means the timer was already cleared, so nothing is done.
            if (!BroadcastTaskAutoStopPolicy.ShouldExecuteScheduledStop(_coordinator, _playback, taskId))
            {
                var reason = BroadcastTaskAutoStopPolicy.DescribeScheduledStopBlockReason(_coordinator, _playback, taskId);
                BroadcastTaskRuntimeLog.AutoStopDeferred(taskId, reason);
                if (_coordinator.IsSessionActive(taskId) || BroadcastTaskAutoStopPolicy.IsPreemptPausing(_coordinator, _playback, taskId))
                {
                    DateTime deadlineUtc;
                    lock (_sync)
                    {
                        if (!_autoStops.TryGetValue(taskId, out var state))
                        {
                            return;
                        }

                        deadlineUtc = state.DeadlineUtc;
                    }

                    if (deadlineUtc > DateTime.UtcNow)
                    {
                        RestartTimer(taskId, deadlineUtc);
                    }
                    else
                    {
                        ParkForPause(taskId);
                    }
                }

                return;
            }

            // With no active session, only the finalize callback runs and no stop is sent.
            if (_coordinator.IsSessionActive(taskId))
            {
                await StopTaskSessionAsync(taskId).ConfigureAwait(false);
            }
            else
            {
                _finalizeConfiguredTask(taskId);
            }
        }
        catch (OperationCanceledException)
        {
            // reschedule 或停止
        }
        catch (Exception ex)
        {
            // Other errors are only logged under the timer_error reason; the task's timer tables
            // are left as they were.
            BroadcastTaskRuntimeLog.AutoStopDeferred(taskId, "timer_error:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Deadline and token source of one armed timer; every path that removes an entry also cancels
    /// and disposes its source.
    /// </summary>
    private sealed class AutoStopState
    {
        public required DateTime DeadlineUtc { get; init; }
        public required CancellationTokenSource Cts { get; init; }
    }
}
