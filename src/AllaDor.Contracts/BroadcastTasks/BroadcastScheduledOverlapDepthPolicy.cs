/*
 * Computes the greatest number of scheduled tasks overlapping for one terminal. Task terminal ids
 * are trimmed and compared case-insensitively. At each distinct window start, the active tasks are
 * filtered for every weekday 0–6 and month day 1–31. The result is the most validity periods that
 * share one date.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>同一终端同一时刻（同一天、有效期内）同时生效的定时任务最大条数。</summary>
public static class BroadcastScheduledOverlapDepthPolicy
{
    public static int ComputeMaxConcurrentDepth(List<BroadcastTaskRecord> related, string terminalId)
    {
        var key = terminalId.Trim();
        var tasks = related
            .Where(t => t.TerminalIds.Any(id => string.Equals(id.Trim(), key, StringComparison.OrdinalIgnoreCase)))
            .Select(t => (Task: t, Windows: BroadcastScheduledTaskConflictWindows.GetDailyWindows(t).ToList()))
            .ToList();

        var depth = 0;
        // Checking only window starts is enough, because the number of half-open windows covering
        // a moment can only rise at a start. For example, 08:00–09:00 and 08:30–10:00 peak at
        // 08:30 with 2.
        foreach (var moment in tasks.SelectMany(t => t.Windows).Select(w => w.Start).Distinct())
        {
            var active = tasks
                .Where(t => t.Windows.Any(w => w.Start <= moment && moment < w.End))
                .Select(t => t.Task)
                .ToList();
            for (var weekday = 0; weekday <= 6; weekday++)
            {
                for (var monthDay = 1; monthDay <= 31; monthDay++)
                {
                    var onDay = active.Where(t => RunsOn(t, weekday, monthDay)).ToList();
                    depth = Math.Max(depth, MaxOnOneDate(onDay));
                }
            }
        }

        return depth;
    }

    /// <summary>
    /// Tasks that IsDaily reports are matched on month days; all other tasks are matched on
    /// weekdays.
    /// </summary>
    private static bool RunsOn(BroadcastTaskRecord task, int weekday, int monthDay) =>
        BroadcastScheduledTaskDayMasks.IsDaily(task.ScheduleType)
            ? BroadcastScheduledTaskDayMasks.ExpandMonthDays(task.DaysOfMonth).Contains(monthDay)
            : BroadcastScheduledTaskConflictWindows.ExpandWeekdays(task.DaysOfWeek).Contains(weekday);

    /// <summary>有效期区间两两相交的最大组：必含某条任务的起始日。</summary>
    private static int MaxOnOneDate(List<BroadcastTaskRecord> tasks) =>
        tasks.Select(p => From(p))
            .Select(date => tasks.Count(t => From(t) <= date && date <= To(t)))
            .DefaultIfEmpty(0)
            .Max();

    private static DateOnly From(BroadcastTaskRecord task) => BroadcastScheduledTaskConflictWindows.ParseDateOrMin(task.ValidFrom);

    private static DateOnly To(BroadcastTaskRecord task) => BroadcastScheduledTaskConflictWindows.ParseDateOrMax(task.ValidTo);
}
