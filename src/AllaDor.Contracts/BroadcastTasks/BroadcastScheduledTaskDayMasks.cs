/*
 * Decides whether two tasks' day selections can coincide. Two daily tasks compare DaysOfMonth, two
 * non-daily tasks compare DaysOfWeek, and a mixed pair is always treated as overlapping.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

internal static class BroadcastScheduledTaskDayMasks
{
    internal static bool ScheduleDayMasksOverlap(BroadcastTaskRecord a, BroadcastTaskRecord b)
    {
        var dailyA = IsDaily(a.ScheduleType);
        var dailyB = IsDaily(b.ScheduleType);
        if (dailyA && dailyB)
        {
            return MonthDaySetsOverlap(a.DaysOfMonth, b.DaysOfMonth);
        }

        if (!dailyA && !dailyB)
        {
            return BroadcastScheduledTaskConflictWindows.WeekdaySetsOverlap(a.DaysOfWeek, b.DaysOfWeek);
        }

        return true;
    }

    /// <summary>
    /// Only 'daily', in any case, counts; null or any other value is non-daily.
    /// </summary>
    internal static bool IsDaily(string? scheduleType) =>
        string.Equals(scheduleType, "daily", StringComparison.OrdinalIgnoreCase);

    private static bool MonthDaySetsOverlap(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        var leftSet = ExpandMonthDays(left);
        var rightSet = ExpandMonthDays(right);
        return leftSet.Overlaps(rightSet);
    }

    internal static HashSet<int> ExpandMonthDays(IReadOnlyList<int> days)
    {
        // An empty list means all days 1–31. Values outside that range are dropped, so an
        // all-invalid list overlaps nothing.
        if (days.Count == 0)
        {
            return Enumerable.Range(1, 31).ToHashSet();
        }

        return days.Where(d => d is >= 1 and <= 31).ToHashSet();
    }
}
