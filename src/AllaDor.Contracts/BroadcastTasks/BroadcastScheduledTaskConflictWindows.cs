/*
 * Supplies the calendar, weekday and time-of-day overlap tests used by conflict checks. A task's
 * daily windows come from its start times; each start gets an end from
 * BroadcastScheduledTaskWindow and is split at midnight. Two tasks overlap in time when any
 * segment of one intersects any segment of the other.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

internal static class BroadcastScheduledTaskConflictWindows
{
    internal static bool DailyTimeWindowsOverlap(BroadcastTaskRecord a, BroadcastTaskRecord b)
    {
        // Every pair of segments is compared, so cost grows with the product of both tasks'
        // segment counts.
        foreach (var segA in GetDailyWindows(a))
        {
            foreach (var segB in GetDailyWindows(b))
            {
                if (TimeWindowsOverlap(segA.Start, segA.End, segB.Start, segB.End))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static bool WeekdaySetsOverlap(IReadOnlyList<int> left, IReadOnlyList<int> right)
    {
        var leftSet = ExpandWeekdays(left);
        var rightSet = ExpandWeekdays(right);
        return leftSet.Overlaps(rightSet);
    }

    internal static bool CalendarRangesOverlap(
        string? validFromA, string? validToA,
        string? validFromB, string? validToB)
    {
        var fromA = ParseDateOrMin(validFromA);
        var toA = ParseDateOrMax(validToA);
        var fromB = ParseDateOrMin(validFromB);
        var toB = ParseDateOrMax(validToB);
        // Both ranges are inclusive. A blank or unparsable bound is open-ended, so a task with no
        // dates overlaps every range.
        return fromA <= toB && fromB <= toA;
    }

    internal static IEnumerable<(TimeOnly Start, TimeOnly End)> GetDailyWindows(BroadcastTaskRecord task)
    {
        foreach (var startRaw in ResolveStartTimes(task))
        {
            if (!TimeOnly.TryParse(startRaw, out var start))
            {
                continue;
            }

            var end = BroadcastScheduledTaskWindow.ResolveDailyWindowEnd(start, task.EndTime, task.DurationSeconds);
            foreach (var segment in BroadcastScheduledTaskWindow.ExpandToSameDaySegments(start, end))
            {
                yield return segment;
            }
        }
    }

    private static IReadOnlyList<string> ResolveStartTimes(BroadcastTaskRecord task)
    {
        // Start times come from StartTimes if any parse, otherwise StartTime, otherwise PlayAt,
        // otherwise a default of 08:00. Dedup and sort work on the text, so '8:00' and '08:00'
        // both stay.
        var fromList = task.StartTimes
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Where(t => TimeOnly.TryParse(t, out _))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList();
        if (fromList.Count > 0)
        {
            return fromList;
        }

        if (!string.IsNullOrWhiteSpace(task.StartTime) && TimeOnly.TryParse(task.StartTime.Trim(), out _))
        {
            return [task.StartTime.Trim()];
        }

        return string.IsNullOrWhiteSpace(task.PlayAt) || !TimeOnly.TryParse(task.PlayAt.Trim(), out _)
            ? ["08:00"]
            : [task.PlayAt.Trim()];
    }

    internal static HashSet<int> ExpandWeekdays(IReadOnlyList<int> days)
    {
        // An empty list means every weekday. Out-of-range values are dropped, so a list holding
        // only invalid days yields an empty set that overlaps nothing.
        if (days.Count == 0)
        {
            return [0, 1, 2, 3, 4, 5, 6];
        }

        return days.Where(d => d is >= 0 and <= 6).ToHashSet();
    }

    internal static DateOnly ParseDateOrMin(string? text) =>
        string.IsNullOrWhiteSpace(text) || !DateOnly.TryParse(text.Trim(), out var d)
            ? DateOnly.MinValue
            : d;

    internal static DateOnly ParseDateOrMax(string? text) =>
        string.IsNullOrWhiteSpace(text) || !DateOnly.TryParse(text.Trim(), out var d)
            ? DateOnly.MaxValue
            : d;

    /// <summary>
    /// The comparison is strict: windows that only touch, such as 08:00–09:00 and 09:00–10:00, do
    /// not overlap.
    /// </summary>
    private static bool TimeWindowsOverlap(
        TimeOnly aStart, TimeOnly aEnd,
        TimeOnly bStart, TimeOnly bEnd) =>
        aStart < bEnd && bStart < aEnd;
}
