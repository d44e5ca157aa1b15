/*
 * Runs a configured scheduled task right away. It maps the task record to a schedule plan, picks a
 * label and start time, asks the schedule engine to start it, and turns the engine's outcome into
 * a task start result.
 */
using AllaDor.Core.Services.BroadcastTasks.Engines;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Runtimes;

/// <summary>定时调度配置任务的执行运行时。</summary>
internal sealed class ScheduleTaskRuntime
{
    private readonly ScheduleBroadcastTaskEngine _engine;

    public ScheduleTaskRuntime(ScheduleBroadcastTaskEngine scheduleEngine) =>
        _engine = scheduleEngine;

    public async Task<BroadcastStartResult> StartConfiguredAsync(
        BroadcastTaskRecord task,
        CancellationToken cancellationToken = default)
    {
        // The category check ignores case. Any other category fails without recording a play.
        if (!string.Equals(task.Category, "scheduled", StringComparison.OrdinalIgnoreCase))
        {
            return BroadcastStartResult.Failed("不是定时任务。");
        }

        var plan = BroadcastTaskScheduleMapper.ToSchedulePlan(task);
        // The trimmed task name is the label, and the plan name is used when the task name is
        // blank.
        var label = string.IsNullOrWhiteSpace(task.Name) ? plan.Name : task.Name.Trim();
        // Uses the first effective start time, and falls back to the plan's single StartTime when
        // there is none.
        var timeText = plan.GetEffectiveStartTimes().FirstOrDefault() ?? plan.StartTime;
        var outcome = await _engine.TryStartPlanAsync(plan, label, timeText, cancellationToken)
            .ConfigureAwait(false);
        return BroadcastTaskStartResults.FromScheduleOutcome(outcome, task.Id);
    }
}
