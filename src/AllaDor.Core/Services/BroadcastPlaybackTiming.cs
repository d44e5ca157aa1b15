/*
 * Works out when a broadcast should stop, from an optional end time of day and a duration in
 * seconds. The result is either a delay from now or a UTC deadline, and a parseable end time wins
 * over the duration. Public entry points read the local clock and pass it to the variants that
 * take the time as a parameter. Deadlines can then be pushed later for pauses and late starts.
 */
using AllaDor.Contracts.BroadcastTasks;

namespace AllaDor.Core.Services;

internal static class BroadcastPlaybackTiming
{
    public static TimeSpan? ResolveStopDelay(string? endTime, int durationSeconds)
        => ResolveStopDelayAt(DateTime.Now, endTime, durationSeconds);

    /// <summary>
    /// Example: at 22:00 with end "06:00", today's 06:00 has already passed, so tomorrow's is used
    /// and the delay is 8 hours. With no usable end time and 90 seconds, the delay is 90 seconds;
    /// with neither, the result is null.
    /// </summary>
    internal static TimeSpan? ResolveStopDelayAt(DateTime nowLocal, string? endTime, int durationSeconds)
    {
        if (!string.IsNullOrWhiteSpace(endTime) && TimeOnly.TryParse(endTime.Trim(), out var end))
        {
            var endAt = nowLocal.Date.Add(end.ToTimeSpan());
            if (endAt <= nowLocal)
                endAt = endAt.AddDays(1);
            if (endAt > nowLocal)
                return endAt - nowLocal;
        }

        return durationSeconds > 0 ? TimeSpan.FromSeconds(durationSeconds) : null;
    }

    /// <summary>是否配置了指定结束时刻或音频时长，需要定时自动停播。</summary>
    public static bool HasScheduledEndStrategy(string? endTime, int durationSeconds)
    {
        if (durationSeconds > 0)
            return true;
        return !string.IsNullOrWhiteSpace(endTime) && TimeOnly.TryParse(endTime.Trim(), out _);
    }

    /// <summary>
    /// 根据计划日状态写入结束 UTC（窗口起点为本地日历日期 + <paramref name="scheduledStartLocal"/>）。
    /// 解析为「已过去」的结束时刻时返回 false，调用方应视为无定时截止。
    /// </summary>
    public static bool TryResolveScheduledStopDeadlineUtc(
        TimeOnly scheduledStartLocal,
        string? endTime,
        int durationSeconds,
        out DateTime deadlineUtc)
        => TryResolveScheduledStopDeadlineUtcForNow(scheduledStartLocal, endTime, durationSeconds, DateTime.Now, out deadlineUtc);

    /// <summary>可注入 <paramref name="nowLocal"/> 便于单测。</summary>
    public static bool TryResolveScheduledStopDeadlineUtcForNow(
        TimeOnly scheduledStartLocal,
        string? endTime,
        int durationSeconds,
        DateTime nowLocal,
        out DateTime deadlineUtc)
    {
        deadlineUtc = default;
        if (!HasScheduledEndStrategy(endTime, durationSeconds))
            return false;

        var windowEnd = BroadcastScheduledTaskWindow.ResolveDailyWindowEnd(
            scheduledStartLocal, endTime, durationSeconds);
        // A window end equal to its start has no length, so no deadline is set.
        if (windowEnd == scheduledStartLocal)
            return false;

        var anchorDate = BroadcastScheduledTaskWindow.ResolveStartOccurrenceLocal(
            scheduledStartLocal, windowEnd, nowLocal);
        var localEnd = BroadcastScheduledTaskWindow.ResolveWindowEndDateTime(anchorDate, windowEnd);
        // An end that is not after now means the window has already closed, and false tells the
        // caller there is no timed stop.
        if (localEnd <= nowLocal)
            return false;

        deadlineUtc = DateTime.SpecifyKind(localEnd, DateTimeKind.Local).ToUniversalTime();
        return true;
    }

    /// <summary>
    /// The deadline moves later by exactly the paused span: parked at 10:00 and resumed at 10:05
    /// adds 5 minutes.
    /// </summary>
    public static DateTime ExtendDeadlineAfterPreemptPause(DateTime deadlineUtc, DateTime parkedAtUtc, DateTime resumeAtUtc)
        => deadlineUtc + (resumeAtUtc - parkedAtUtc);

    /// <summary>
    /// 计划任务晚于预定时间启动时顺延备播截止。
    /// </summary>
    public static DateTime ExtendDeadlineForLateScheduledStart(
        DateTime deadlineUtc,
        TimeOnly scheduledStartLocal,
        DateTime actualStartLocal)
    {
        var scheduledToday = actualStartLocal.Date + scheduledStartLocal.ToTimeSpan();
        // A start just after midnight for a late-evening slot belongs to the previous day:
        // scheduled 23:59 and started 00:01 gives yesterday's 23:59, so the start is 2 minutes
        // late.
        if (actualStartLocal < scheduledToday
            && actualStartLocal.TimeOfDay < scheduledStartLocal.ToTimeSpan())
        {
            scheduledToday = scheduledToday.AddDays(-1);
        }

        var lateBy = actualStartLocal - scheduledToday;
        // Early starts, and delays beyond the due-match window, leave the deadline unchanged;
        // scheduled 08:00 and started 08:03 adds 3 minutes.
        if (lateBy <= TimeSpan.Zero || lateBy > ScheduleDueTiming.MatchWindow)
            return deadlineUtc;

        return deadlineUtc.Add(lateBy);
    }

    /// <summary>同一发送触发内循环音频，直至预定停止或手动停播。</summary>
    public static bool ShouldLoopFileForSchedule(string? endTime, int durationSeconds)
        => HasScheduledEndStrategy(endTime, durationSeconds);
}
