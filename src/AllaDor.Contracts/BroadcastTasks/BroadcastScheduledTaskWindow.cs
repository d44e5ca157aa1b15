/*
 * Resolves a scheduled task's daily window, where an end before the start means the window crosses
 * midnight. Helpers split such a window into same-day segments or place it on actual local dates
 * relative to now.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>定时任务时段写入 <see cref="BroadcastTaskRecord.StartTime"/> / <see cref="BroadcastTaskRecord.EndTime"/> 后的跨天判定与展开。</summary>
public static class BroadcastScheduledTaskWindow
{
    public static bool IsOvernight(TimeOnly start, TimeOnly end) => end < start;

    /// <summary>
    /// A blank, unparsable or start-equal end falls back to start plus duration. TimeOnly.Add
    /// wraps, so 23:30 plus 3600 seconds gives 00:30, an overnight window. With no duration, the
    /// end equals the start.
    /// </summary>
    public static TimeOnly ResolveDailyWindowEnd(TimeOnly start, string endTime, int durationSeconds) =>
        string.IsNullOrWhiteSpace(endTime) || !TimeOnly.TryParse(endTime.Trim(), out var parsedEnd) || parsedEnd == start
            ? durationSeconds > 0
                ? start.Add(TimeSpan.FromSeconds(durationSeconds))
                : start
            : parsedEnd;

    public static IEnumerable<(TimeOnly Start, TimeOnly End)> ExpandToSameDaySegments(TimeOnly start, TimeOnly end)
    {
        if (end > start)
        {
            yield return (start, end);
            yield break;
        }

        // Equal start and end yield no segment, so zero-length windows never overlap. A window of
        // 22:00–02:00 yields 22:00–max and 00:00–02:00.
        if (end < start)
        {
            yield return (start, TimeOnly.MaxValue);
            if (end > TimeOnly.MinValue)
            {
                yield return (TimeOnly.MinValue, end);
            }
        }
    }

    /// <summary>给定槽位开始时刻，解析三色条左端对应的本地日期时刻（处理跨天前半段与次日凌晨后半段）。</summary>
    public static DateTime ResolveStartOccurrenceLocal(
        TimeOnly slotStart,
        TimeOnly windowEnd,
        DateTime nowLocal)
    {
        var sameDay = nowLocal.Date + slotStart.ToTimeSpan();
        if (!IsOvernight(slotStart, windowEnd))
        {
            return sameDay;
        }

        if (nowLocal >= sameDay)
        {
            return sameDay;
        }

        // Before today's start, now may still fall inside yesterday's overnight run. For slot
        // 22:00–02:00, now at 01:00 gives yesterday 22:00, and now at 10:00 gives today 22:00.
        var previousSweepEnd = nowLocal.Date + windowEnd.ToTimeSpan();
        return nowLocal < previousSweepEnd ? sameDay.AddDays(-1) : sameDay;
    }

    /// <summary>给定槽位开始日，解析三色条右端对应的本地日期时刻。</summary>
    public static DateTime ResolveWindowEndDateTime(DateTime startOccurrenceLocal, TimeOnly windowEnd)
    {
        var startTime = TimeOnly.FromDateTime(startOccurrenceLocal);
        var endDate = IsOvernight(startTime, windowEnd)
            ? startOccurrenceLocal.Date.AddDays(1)
            : startOccurrenceLocal.Date;
        return DateTime.SpecifyKind(endDate + windowEnd.ToTimeSpan(), DateTimeKind.Local);
    }
}
