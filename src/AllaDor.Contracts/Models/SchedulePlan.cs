/*
 * Schedule plan model with the rules for reading its time and date fields. Start times are
 * normalized by dropping blanks and text that does not parse as a time of day, removing duplicates
 * by parsed value and sorting; StartTime mirrors the first entry. Date checks treat ValidFrom and
 * ValidTo as optional inclusive bounds, and the daily or weekly choice is handed to
 * SchedulePlanRunRules.
 */
using AllaDor.Contracts.Scheduling;

namespace AllaDor.Contracts.Models;

/// <summary>定时计划（由定时任务行 <see cref="BroadcastTaskRecord"/> 映射，供调度与展示）。</summary>
public sealed class SchedulePlan
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string StartTime { get; set; } = "08:00";

    public List<string> StartTimes { get; set; } = new();

    public string? EndTime { get; set; }

    public int DurationSeconds { get; set; }

    /// <summary>daily = 按每月日期（<see cref="DaysOfMonth"/>），其余按星期（<see cref="DaysOfWeek"/>）。</summary>
    public string ScheduleType { get; set; } = "weekly";

    /// <summary>星期 0～6（0 = 周日）；空表示每天。</summary>
    public List<int> DaysOfWeek { get; set; } = new();

    /// <summary>每月日期 1～31；空表示每天。</summary>
    public List<int> DaysOfMonth { get; set; } = new();

    /// <summary>生效起始日期（yyyy-MM-dd，含当天）；空表示不限。</summary>
    public string? ValidFrom { get; set; }

    /// <summary>生效截止日期（yyyy-MM-dd，含当天）；空表示不限。</summary>
    public string? ValidTo { get; set; }

    public string? Remark { get; set; }

    public string? SourceId { get; set; }

    public List<string> TerminalIds { get; set; } = new();

    public string Cron { get; set; } = string.Empty;

    /// <summary>设置多个开始时刻（去空、去重、排序）；首个同步到 <see cref="StartTime"/>。</summary>
    public void SetStartTimes(IEnumerable<string> times)
    {
        // An input with no valid times empties StartTimes but leaves StartTime unchanged.
        StartTimes = Normalize(times);
        if (StartTimes.Count > 0)
            StartTime = StartTimes[0];
    }

    /// <summary>有效开始时刻：优先 <see cref="StartTimes"/>，否则回退 <see cref="StartTime"/>；均无效时为空。</summary>
    public IReadOnlyList<string> GetEffectiveStartTimes()
    {
        // Example: StartTimes ["9:00", " 08:00 ", "09:00", "x"] gives ["08:00", "9:00"]; an empty
        // or all-invalid list falls back to StartTime alone, and to an empty list if that is
        // invalid too.
        var times = Normalize(StartTimes);
        return times.Count > 0 ? times : Normalize([StartTime]);
    }

    public bool IsDailySchedule() => SchedulePlanRunRules.IsDailySchedule(ScheduleType);

    /// <summary>日期是否在 <see cref="ValidFrom"/>～<see cref="ValidTo"/> 生效区间内（两端含）。</summary>
    public bool IsActiveOn(DateOnly date)
    {
        // An unparsable bound is ignored like an empty one, so a malformed ValidFrom or ValidTo
        // excludes no date.
        if (TryParseDate(ValidFrom, out var from) && date < from)
            return false;
        return !TryParseDate(ValidTo, out var to) || date <= to;
    }

    /// <summary>
    /// An empty list means every day; the stored numbers match the DayOfWeek enum values, with 0 as
    /// Sunday.
    /// </summary>
    public bool ShouldRunOnWeekday(DayOfWeek dayOfWeek) =>
        DaysOfWeek.Count == 0 || DaysOfWeek.Contains((int)dayOfWeek);

    /// <summary>
    /// Keeps the trimmed text of the first occurrence rather than a reformatted time, so "9:00"
    /// stays "9:00".
    /// </summary>
    private static List<string> Normalize(IEnumerable<string?> times) =>
        times
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t!.Trim())
            .Where(t => TimeOnly.TryParse(t, out _))
            .DistinctBy(t => TimeOnly.Parse(t))
            .OrderBy(t => TimeOnly.Parse(t))
            .ToList();

    private static bool TryParseDate(string? text, out DateOnly date)
    {
        date = default;
        return !string.IsNullOrWhiteSpace(text) && DateOnly.TryParse(text.Trim(), out date);
    }
}
