/*
 * Presents scheduled-category task rows as SchedulePlan objects, converting through
 * BroadcastTaskScheduleMapper in both directions. Update and Remove first confirm the id belongs
 * to a scheduled row. For unknown ids or other categories they return false without touching the
 * task.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>计划编辑视图：以 <see cref="SchedulePlan"/> 读写定时任务行（category=scheduled）。</summary>
public sealed class ScheduleService
{
    private readonly BroadcastTaskService _tasks;

    public ScheduleService(BroadcastTaskService tasks) => _tasks = tasks;

    public IReadOnlyList<SchedulePlan> GetAll() =>
        _tasks.GetAll("scheduled").Select(BroadcastTaskScheduleMapper.ToSchedulePlan).ToList();

    public SchedulePlan Add(SchedulePlan plan) =>
        BroadcastTaskScheduleMapper.ToSchedulePlan(_tasks.Add(BroadcastTaskScheduleMapper.FromSchedulePlan(plan)));

    public bool Update(SchedulePlan plan)
    {
        var existing = FindScheduled(plan.Id);
        // The stored record is handed to the mapper together with the edited plan, and the result
        // goes to the task service's Update.
        return existing is not null && _tasks.Update(BroadcastTaskScheduleMapper.FromSchedulePlan(plan, existing));
    }

    public bool Remove(string id) => FindScheduled(id) is not null && _tasks.Remove(id);

    private BroadcastTaskRecord? FindScheduled(string id)
    {
        var task = _tasks.GetById(id);
        return string.Equals(task?.Category, "scheduled", StringComparison.OrdinalIgnoreCase) ? task : null;
    }
}
