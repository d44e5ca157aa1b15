/*
 * Runs enabled scheduled-category tasks at their start times. A background loop started in the
 * constructor fires whatever is due now, then waits until the next start time or until a save
 * releases the wake semaphore. Each due slot becomes a trigger key and is fired at most once per
 * key through the orchestrator. Outcomes go to the notification buffer and the two events. The
 * catch-up calls fire slots whose broadcast window is still open. The fired-key set, guarded by
 * _sync, is shared by the loop, the catch-up calls and HasTriggeredToday.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Scheduling;

namespace AllaDor.Core.Services;

/// <summary>
/// 定时任务调度器：启用的定时任务在其日期/星期的各开始时刻经编排服务开播；
/// 启动与保存后补播仍处于当日播出窗口内的时段。
/// </summary>
public sealed class ScheduleRunner : IDisposable
{
    private readonly BroadcastTaskService _tasks;
    private readonly IBroadcastTaskOrchestrator _orchestrator;
    private readonly ScheduleNotificationBuffer _notifications;
    /// <summary>
    /// Cancelled and disposed by Dispose, which ends the loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Read once here because reading _cts.Token after Dispose throws, while this copy stays usable
    /// by in-flight starts.
    /// </summary>
    private readonly CancellationToken _stopping;
    private readonly object _sync = new();
    /// <summary>保存后唤醒调度循环，按新计划重算下次到点。</summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>已触发的时段键：taskId|yyyy-MM-dd|HH:mm:ss（时刻按解析值，8:00 与 08:00 同键）。</summary>
    private readonly HashSet<string> _firedKeys = new(StringComparer.Ordinal);

    public ScheduleRunner(
        BroadcastTaskService tasks,
        IBroadcastTaskOrchestrator orchestrator,
        ScheduleNotificationBuffer notifications)
    {
        _tasks = tasks;
        _orchestrator = orchestrator;
        _notifications = notifications;
        _stopping = _cts.Token;
        // The loop begins as soon as the runner is constructed and is not awaited.
        _ = Task.Run(() => RunLoopAsync(_stopping));
    }

    /// <summary>到点开播（参数为计划标签）。</summary>
    public event Action<string>? ScheduleTriggered;

    /// <summary>到点未开播（参数为标签与原因）。</summary>
    public event Action<string>? ScheduleSkipped;

    /// <summary>
    /// FindDue runs synchronously before the returned task is discarded, so its exceptions reach
    /// this caller; only the firing runs in the background.
    /// </summary>
    public void CatchUpAllEnabled() => _ = CatchUpAsync(DateTime.Now, null);

    public void CatchUpAfterSave(string taskId)
    {
        _ = CatchUpAsync(DateTime.Now, taskId);
        // Wakes the loop so the next delay is recomputed from the edited start times; each save
        // adds one to the semaphore count.
        _wake.Release();
    }

    public bool HasTriggeredToday(string taskId)
    {
        // The trailing "|" stops an id such as "t1" from matching keys of "t10". Because the
        // prefix uses today's date, an overnight slot keyed to yesterday does not count as
        // triggered today.
        var prefix = $"{taskId}|{DateTime.Now:yyyy-MM-dd}|";
        lock (_sync)
        {
            return _firedKeys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal));
        }
    }

    /// <summary>触发 <paramref name="nowLocal"/> 时刻到点（45 秒窗口内）的时段。</summary>
    internal Task RunDueAsync(DateTime nowLocal) => FireAllAsync(FindDue(nowLocal, null, catchUp: false));

    /// <summary>补播：此刻仍在当日（或跨日前一日）播出窗口内、尚未触发的时段。</summary>
    internal Task CatchUpAsync(DateTime nowLocal, string? taskId) => FireAllAsync(FindDue(nowLocal, taskId, catchUp: true));

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var delay = RunTurn(DateTime.Now);
            try
            {
                // Whether the wait times out or a save wakes it, the next iteration runs a new
                // turn. Only cancellation ends the loop.
                await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>调度循环的一轮：以同一时刻 <paramref name="nowLocal"/> 触发到点时段并计算下次唤醒间隔。</summary>
    internal TimeSpan RunTurn(DateTime nowLocal)
    {
        try
        {
            // 不等开播完成（各次开播由协调器串行）：慢的 SIP 建立不拖过后续时段的 45 秒到点窗口。
            _ = RunDueAsync(nowLocal);
            // The delay comes from every enabled start time. Parse errors in FindDue or
            // NextTargets throw synchronously here, inside this try.
            return ScheduleDueTiming.ComputeWakeDelay(nowLocal, NextTargets(nowLocal));
        }
        catch (Exception ex)
        {
            RenlelinFileLog.Warn("Schedule", "调度循环异常：" + ex.Message);
            // After an error the loop waits the maximum delay instead of stopping.
            return ScheduleDueTiming.MaxWakeDelay;
        }
    }

    private List<(SchedulePlan Plan, DateOnly Day, string Time)> FindDue(DateTime nowLocal, string? taskId, bool catchUp)
    {
        var now = TimeOnly.FromDateTime(nowLocal);
        var today = DateOnly.FromDateTime(nowLocal);
        var due = new List<(SchedulePlan, DateOnly, string)>();
        foreach (var plan in EnabledPlans())
        {
            if (taskId is not null && plan.Id != taskId)
                continue;

            foreach (var text in plan.GetEffectiveStartTimes())
            {
                // An unparseable start time throws here; in the loop this ends the turn through
                // RunTurn's catch.
                var start = TimeOnly.Parse(text);
                var end = BroadcastScheduledTaskWindow.ResolveDailyWindowEnd(start, plan.EndTime ?? string.Empty, plan.DurationSeconds);
                // The first case is the regular hit within MatchWindow after start. When now is
                // earlier than start, the hit must belong to a slot started just before midnight,
                // so it is dated yesterday; for example, start 23:59:50 and now 00:00:20.
                // Otherwise only catch-up applies: a window still open today gives today, and an
                // overnight window still open this morning gives yesterday, for example start
                // 22:00, end 02:00, now 01:00.
                DateOnly? day = ScheduleDueTiming.IsDueAfterTarget(now, start, ScheduleDueTiming.MatchWindow)
                    ? now < start ? today.AddDays(-1) : today
                    : catchUp && ScheduleDueTiming.IsCatchUpEligible(now, start, end) ? today
                    : catchUp && ScheduleDueTiming.IsOvernightMorningCatchUpEligible(now, start, end) ? today.AddDays(-1)
                    : null;
                // The date and weekday rules are checked against the slot's own day, so an
                // overnight slot is judged by yesterday.
                if (day is { } d && SchedulePlanRunRules.ShouldRunOn(plan, d))
                    due.Add((plan, d, text));
            }
        }

        return due;
    }

    private IEnumerable<DateTime> NextTargets(DateTime nowLocal)
    {
        foreach (var plan in EnabledPlans())
        {
            foreach (var text in plan.GetEffectiveStartTimes())
            {
                // The target is today at the start time, or tomorrow if that time is not after
                // now. Day rules are not consulted here, so the loop can wake on a day the plan
                // does not run, and FindDue then filters it out.
                var target = nowLocal.Date + TimeOnly.Parse(text).ToTimeSpan();
                yield return target > nowLocal ? target : target.AddDays(1);
            }
        }
    }

    /// <summary>
    /// Re-read and re-mapped on every call, so saved edits take effect on the next turn or
    /// catch-up.
    /// </summary>
    private IEnumerable<SchedulePlan> EnabledPlans() =>
        _tasks.GetAll("scheduled").ToArray()
            .Where(t => t.Enabled)
            .Select(BroadcastTaskScheduleMapper.ToSchedulePlan);

    private async Task FireAllAsync(List<(SchedulePlan Plan, DateOnly Day, string Time)> due)
    {
        // Slots in one batch start one after another, so a slow start delays the later slots of
        // the same batch.
        foreach (var (plan, day, time) in due)
        {
            await FireAsync(plan, day, time).ConfigureAwait(false);
        }
    }

    private async Task FireAsync(SchedulePlan plan, DateOnly day, string timeText)
    {
        // The day part can be yesterday for an overnight slot, so the key names the broadcast date
        // rather than the firing date.
        var triggerKey = $"{plan.Id}|{day:yyyy-MM-dd}|{TimeOnly.Parse(timeText):HH:mm:ss}";
        lock (_sync)
        {
            // The key is claimed under the lock before starting, so when the loop and a catch-up
            // race for one slot only the first proceeds. The key stays recorded even if the start
            // is skipped or fails, so that slot is not retried.
            if (!_firedKeys.Add(triggerKey))
                return;
            // The yyyy-MM-dd text sorts like the date, so for a slot on day D keys older than D−2
            // are dropped. Keys for D−2, D−1 and D are kept.
            _firedKeys.RemoveWhere(key => string.CompareOrdinal(key.Split('|')[1], $"{day.AddDays(-2):yyyy-MM-dd}") < 0);
        }

        // A task that is already live is skipped without any notification or event.
        if (_orchestrator.IsTaskLive(plan.Id))
            return;

        ScheduledPlanStartOutcome outcome;
        try
        {
            outcome = await _orchestrator.TryStartScheduledPlanAsync(plan, day, timeText, triggerKey, _stopping)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            outcome = new ScheduledPlanStartOutcome(ScheduledPlanStartOutcomeKind.CoordinatorRejected, plan.Name, ex.Message);
        }

        if (outcome.Kind == ScheduledPlanStartOutcomeKind.Started)
        {
            // Only a started outcome raises ScheduleTriggered.
            _notifications.Push(ScheduleNotificationKind.Triggered, $"定时任务已开播：{outcome.Label}");
            ScheduleTriggered?.Invoke(outcome.Label);
            return;
        }

        var detail = $"{outcome.Label}：{outcome.Detail}";
        // Blocked maps to Skipped, and both other failure kinds map to Failed. ScheduleSkipped
        // fires in every non-started case.
        _notifications.Push(
            outcome.Kind == ScheduledPlanStartOutcomeKind.Blocked ? ScheduleNotificationKind.Skipped : ScheduleNotificationKind.Failed,
            "定时任务未开播：" + detail);
        ScheduleSkipped?.Invoke(detail);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
