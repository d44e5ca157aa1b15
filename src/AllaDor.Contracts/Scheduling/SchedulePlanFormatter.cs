/*
 * Builds the Chinese one-line text for a schedule plan from its weekdays or month days, its start
 * times and its validity range. It also normalizes time input to HH:mm:ss.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Scheduling;

public static class SchedulePlanFormatter
{
    /// <summary>
    /// Indexed by weekday number, with 0 for Sunday as in DayOfWeek.
    /// </summary>
    private static readonly string[] DayNames = ["日", "一", "二", "三", "四", "五", "六"];

    public static string FormatDays(IReadOnlyList<int> daysOfWeek)
    {
        // An empty list and a list with seven or more distinct values both mean every day.
        if (daysOfWeek.Count == 0 || daysOfWeek.Distinct().Count() >= 7)
            return "每天";

        var sorted = daysOfWeek.Distinct().OrderBy(d => d == 0 ? 7 : d).ToHashSet();
        // The sets must match exactly: {1,2,3,4,5} is 工作日, but {1,2,3,4,5,6} is listed day by day.
        if (sorted.SetEquals([1, 2, 3, 4, 5]))
            return "工作日";
        if (sorted.SetEquals([0, 6]))
            return "周末";

        // Out-of-range numbers are shown as Sunday via ClampDay. Example: [1, 3] gives 周一、周三.
        return string.Join("、", sorted.Select(d => "周" + DayNames[ClampDay(d)]));
    }

    public static string FormatTimes(SchedulePlan plan)
    {
        var times = plan.GetEffectiveStartTimes();
        // More than three times show only the first three plus the count, so five times give
        // "08:00、09:00、10:00 等5个".
        if (times.Count > 3)
            return $"{string.Join("、", times.Take(3))} 等{times.Count}个";
        return string.Join("、", times);
    }

    public static string FormatValidity(SchedulePlan plan)
    {
        var hasFrom = !string.IsNullOrWhiteSpace(plan.ValidFrom);
        var hasTo = !string.IsNullOrWhiteSpace(plan.ValidTo);
        if (!hasFrom && !hasTo)
            return "长期";
        if (hasFrom && hasTo)
            return $"{plan.ValidFrom} ~ {plan.ValidTo}";
        if (hasFrom)
            return $"{plan.ValidFrom} 起";
        return $"至 {plan.ValidTo}";
    }

    public static string FormatMonthDays(IReadOnlyList<int> daysOfMonth)
    {
        // Days outside 1..31 are dropped after this count; if none remain, every day is shown.
        if (daysOfMonth.Count == 0 || daysOfMonth.Distinct().Count() >= 31)
            return "每月每天";

        var ranges = daysOfMonth.Distinct()
            .Where(d => d is >= 1 and <= 31)
            .OrderBy(d => d)
            .ToList();
        if (ranges.Count == 0)
            return "每月每天";

        var parts = FormatMonthDayRanges(ranges);
        return "每月" + string.Join("、", parts);
    }

    /// <summary>
    /// Needs sorted, distinct days. Consecutive runs collapse, so [1,2,3,5] gives 1日–3日 and 5日.
    /// </summary>
    private static IEnumerable<string> FormatMonthDayRanges(IReadOnlyList<int> days)
    {
        for (var i = 0; i < days.Count; i++)
        {
            var start = days[i];
            var end = start;
            while (i + 1 < days.Count && days[i + 1] == end + 1)
                end = days[++i];
            yield return start == end ? $"{start}日" : $"{start}日–{end}日";
        }
    }

    public static string FormatSummary(SchedulePlan plan)
    {
        if (!plan.IsDailySchedule())
            return $"{FormatDays(plan.DaysOfWeek)} {FormatTimes(plan)}";
        return $"{FormatMonthDays(plan.DaysOfMonth)} {FormatTimes(plan)}";
    }

    public static string NormalizeTime(string input)
    {
        // The invariant culture is tried first and the current culture second. If both fail a
        // FormatException is thrown; "8:05" becomes "08:05:00".
        if (!TimeOnly.TryParse(input.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var time))
        {
            if (!TimeOnly.TryParse(input.Trim(), out time))
                throw new FormatException("时间格式无效，请使用 HH:mm:ss。");
        }

        return time.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static int ClampDay(int day) => day is >= 0 and <= 6 ? day : 0;
}
