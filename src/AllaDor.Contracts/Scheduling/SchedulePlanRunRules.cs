/*
 * A plan runs on a date only if it is active then. "daily" plans (any case) match the day of
 * month, where an empty list means every day; other plans use the weekday rule.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Scheduling;

public static class SchedulePlanRunRules
{
    public static bool IsDailySchedule(string? scheduleType) =>
        string.Equals(scheduleType, "daily", StringComparison.OrdinalIgnoreCase);

    public static bool ShouldRunOn(SchedulePlan plan, DateOnly date)
    {
        if (!plan.IsActiveOn(date))
            return false;
        if (IsDailySchedule(plan.ScheduleType))
            return plan.DaysOfMonth.Count == 0 || plan.DaysOfMonth.Contains(date.Day);
        return plan.ShouldRunOnWeekday(date.DayOfWeek);
    }
}
