/*
 * Converts between the stored scheduled-task record and the SchedulePlan edit model, and
 * normalizes the day lists and schedule type that both directions depend on. ToSchedulePlan reads
 * start times through GetStartTimes and ResolveStartTime, each of which falls back step by step to
 * "08:00". FromSchedulePlan builds a new record, carries Status, Priority and Volume over from an
 * existing record when one is given, and ends with NormalizeDaysAndScheduleType. Lists are copied
 * into new List instances in both directions, so plan and record never share them.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>
/// 计划编辑项与计划任务行（<see cref="BroadcastTaskRecord"/>）互转。
/// 终端与素材引用直接存计划任务行，其余字段与播放语义仍为 <see cref="SchedulePlan"/>。
/// </summary>
internal static class BroadcastTaskScheduleMapper
{
    public static SchedulePlan ToSchedulePlan(BroadcastTaskRecord task)
    {
        var plan = new SchedulePlan
        {
            Id = task.Id,
            Name = task.Name,
            Enabled = task.Enabled,
            StartTime = ResolveStartTime(task),
            EndTime = task.EndTime,
            DurationSeconds = task.DurationSeconds,
            ScheduleType = ResolveScheduleType(task),
            DaysOfWeek = task.DaysOfWeek?.Count > 0
                ? new List<int>(task.DaysOfWeek)
                : new List<int>(),
            DaysOfMonth = task.DaysOfMonth?.Count > 0
                ? new List<int>(task.DaysOfMonth)
                : new List<int>(),
            ValidFrom = task.ValidFrom,
            ValidTo = task.ValidTo,
            Remark = task.Remark,
            SourceId = task.SourceId,
            TerminalIds = task.TerminalIds?.Count > 0
                ? new List<string>(task.TerminalIds)
                : new List<string>(),
            Cron = string.Empty
        };
        // StartTime in the initializer holds only the first entry; the full cleaned, time-ordered
        // list is passed here.
        plan.SetStartTimes(GetStartTimes(task));
        return plan;
    }

    public static BroadcastTaskRecord FromSchedulePlan(SchedulePlan plan, BroadcastTaskRecord? existing = null)
    {
        var starts = plan.GetEffectiveStartTimes();
        // If there are no effective start times, the start falls back to "08:00", and a missing
        // EndTime reuses the start. So starts ["07:30","12:00"] with no end give StartTime
        // "07:30", EndTime "07:30" and PlayTime "07:30-07:30".
        var startTime = starts.FirstOrDefault() ?? "08:00";
        var endTime = plan.EndTime ?? startTime;
        var type = plan.IsDailySchedule() ? "daily" : "weekly";
        // Progress resets to 0 and UpdatedAt is stamped on every conversion. Without an existing
        // record, Status is "idle", Volume is 5 and Priority is the scheduled default. Weekdays
        // are kept only for weekly plans and month days only for daily plans.
        var task = new BroadcastTaskRecord
        {
            Id = plan.Id,
            Name = plan.Name,
            Category = "scheduled",
            Mode = "scheduled",
            Status = existing?.Status ?? "idle",
            Enabled = plan.Enabled,
            TerminalIds = plan.TerminalIds?.Count > 0
                ? new List<string>(plan.TerminalIds)
                : new List<string>(),
            Priority = existing?.Priority ?? BroadcastPriorityPolicy.DefaultForCategory("scheduled"),
            Volume = existing?.Volume ?? 5,
            Progress = 0,
            ScheduleType = type,
            StartTime = startTime,
            StartTimes = starts.ToList(),
            EndTime = endTime,
            PlayAt = startTime,
            PlayTime = startTime + "-" + endTime,
            DaysOfWeek = type == "weekly" && plan.DaysOfWeek is { Count: > 0 }
                ? new List<int>(plan.DaysOfWeek)
                : new List<int>(),
            DaysOfMonth = type == "daily" && plan.DaysOfMonth is { Count: > 0 }
                ? new List<int>(plan.DaysOfMonth)
                : new List<int>(),
            DurationSeconds = plan.DurationSeconds,
            ValidFrom = plan.ValidFrom,
            ValidTo = plan.ValidTo,
            Remark = plan.Remark,
            SourceId = plan.SourceId,
            UpdatedAt = DateTime.UtcNow.ToString("O")
        };
        // Runs last so that range filtering, deduplication and the rule that a full selection
        // becomes an empty list also apply to plan input.
        NormalizeDaysAndScheduleType(task);
        return task;
    }

    /// <summary>星期(0–6, Mon=0) ↔ 按月(1–31) ↔ daily：日期全选时合并为每天。</summary>
    public static void NormalizeDaysAndScheduleType(BroadcastTaskRecord task)
    {
        task.DaysOfWeek ??= new List<int>();
        task.DaysOfMonth ??= new List<int>();

        // Any type other than "daily" (case-insensitive), including null, is stored as "weekly".
        // For daily, month days are kept in the range 1–31, deduplicated and sorted, so [3, 1, 3,
        // 40] becomes [1, 3]; if all 31 days are present, the list becomes empty.
        if (IsDaily(task.ScheduleType))
        {
            task.ScheduleType = "daily";
            task.DaysOfWeek = new List<int>();
            var days = task.DaysOfMonth
                .Where(d => d is >= 1 and <= 31)
                .Distinct()
                .OrderBy(d => d)
                .ToList();
            task.DaysOfMonth = days.Count >= 31 ? new List<int>() : days;
            return;
        }

        task.ScheduleType = "weekly";
        task.DaysOfMonth = new List<int>();
        var weekDays = task.DaysOfWeek
            .Where(d => d is >= 0 and <= 6)
            .Distinct()
            .OrderBy(d => d)
            .ToList();
        // A full set of seven weekdays also becomes an empty list.
        task.DaysOfWeek = weekDays.Count >= 7 ? new List<int>() : weekDays;
    }

    public static IReadOnlyList<string> GetStartTimes(BroadcastTaskRecord task)
    {
        // Entries are trimmed and kept only if TimeOnly parses them. Duplicates are removed by
        // parsed time, so "8:00" and "08:00" count once and the first spelling is kept, and the
        // result is ordered by time. StartTimes must be non-null.
        var times = task.StartTimes
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Where(t => TimeOnly.TryParse(t, out _))
            .DistinctBy(t => TimeOnly.Parse(t))
            .OrderBy(t => TimeOnly.Parse(t))
            .ToList();
        if (times.Count > 0)
            return times;

        // When no entry parses, the result is the single value from ResolveStartTime, which does
        // not check parsing; so ["abc"] yields ["abc"].
        var single = ResolveStartTime(task);
        return string.IsNullOrWhiteSpace(single)
            ? new List<string> { "08:00" }
            : new List<string> { single };
    }

    private static string ResolveScheduleType(BroadcastTaskRecord task) =>
        IsDaily(task.ScheduleType)
            ? "daily"
            : "weekly";

    private static bool IsDaily(string? scheduleType) =>
        string.Equals(scheduleType, "daily", StringComparison.OrdinalIgnoreCase);

    private static string ResolveStartTime(BroadcastTaskRecord task)
    {
        // The fallback order is the first non-blank StartTimes entry, then StartTime, then PlayAt,
        // then "08:00", so the result is never blank.
        var first = task.StartTimes.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        if (!string.IsNullOrWhiteSpace(first))
            return first.Trim();
        if (!string.IsNullOrWhiteSpace(task.StartTime))
            return task.StartTime.Trim();
        if (!string.IsNullOrWhiteSpace(task.PlayAt))
            return task.PlayAt.Trim();
        return "08:00";
    }
}
