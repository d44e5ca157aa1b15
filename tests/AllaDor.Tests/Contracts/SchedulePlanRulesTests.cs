/*
 * Pins schedule plan rules and text. Weekly plans use weekdays and daily plans use days of the
 * month, with the type compared without case. A default plan runs on any day, and the validity
 * range includes both ends. Start times are cleaned and sorted. The formatter renders days, times
 * and validity, and normalizes a time string.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Scheduling;

namespace AllaDor.Tests.Contracts;

public sealed class SchedulePlanRulesTests
{
    // 2025-06-02 为周一
    private static readonly DateOnly Monday = new(2025, 6, 2);

    [Fact]
    public void WeeklyPlan_RunsOnListedWeekdaysOnly()
    {
        // DaysOfMonth is ignored for a weekly plan. Monday is 1, and FormatDays shows Sunday as 0.
        var plan = new SchedulePlan { ScheduleType = "weekly", DaysOfWeek = [1, 3], DaysOfMonth = [5] };

        Assert.True(SchedulePlanRunRules.ShouldRunOn(plan, Monday));
        Assert.False(SchedulePlanRunRules.ShouldRunOn(plan, Monday.AddDays(1)));
        // Monday plus six days is Sunday, and a plan with no settings still runs then.
        Assert.True(SchedulePlanRunRules.ShouldRunOn(new SchedulePlan(), Monday.AddDays(6)));
    }

    [Fact]
    public void DailyPlan_UsesDaysOfMonthAndIgnoresWeekdays()
    {
        var plan = new SchedulePlan { ScheduleType = "Daily", DaysOfWeek = [3], DaysOfMonth = [2, 30] };

        // 2 June is day 2 of the month, so it runs even though it is not weekday 3. 4 June is in
        // neither list.
        Assert.True(SchedulePlanRunRules.ShouldRunOn(plan, Monday));
        Assert.False(SchedulePlanRunRules.ShouldRunOn(plan, Monday.AddDays(2)));
    }

    [Theory]
    [InlineData("2025-06-01", false)]
    [InlineData("2025-06-02", true)]
    [InlineData("2025-06-04", true)]
    [InlineData("2025-06-05", false)]
    public void ValidRange_IncludesBothEnds(string date, bool expected)
    {
        var plan = new SchedulePlan { ValidFrom = "2025-06-02", ValidTo = "2025-06-04" };

        Assert.Equal(expected, SchedulePlanRunRules.ShouldRunOn(plan, DateOnly.Parse(date)));
    }

    [Fact]
    public void StartTimes_AreCleanedAndFallBackToStartTime()
    {
        var plan = new SchedulePlan { StartTime = "06:15" };
        Assert.Equal(["06:15"], plan.GetEffectiveStartTimes());

        // Times are trimmed, the invalid entry is dropped, the duplicate removed and the rest
        // sorted. StartTime then becomes the earliest, 07:30.
        plan.SetStartTimes(["09:00", " 07:30 ", "bad", "09:00"]);
        Assert.Equal(["07:30", "09:00"], plan.GetEffectiveStartTimes());
        Assert.Equal("07:30", plan.StartTime);
    }

    [Fact]
    public void Formatter_DescribesDaysTimesAndValidity()
    {
        var weekly = new SchedulePlan { DaysOfWeek = [5, 1, 2, 3, 4] };
        weekly.SetStartTimes(["09:00", "07:30"]);
        var daily = new SchedulePlan { ScheduleType = "daily", DaysOfMonth = [15, 1, 2, 3], StartTime = "08:00" };
        var many = new SchedulePlan { ValidFrom = "2025-06-02" };
        many.SetStartTimes(["06:00", "07:00", "08:00", "09:00"]);

        // Weekdays 1–5 in any order render as the working-day label.
        Assert.Equal("工作日 07:30、09:00", SchedulePlanFormatter.FormatSummary(weekly));
        // Consecutive days 1, 2 and 3 collapse into a range, and 15 follows after sorting.
        Assert.Equal("每月1日–3日、15日 08:00", SchedulePlanFormatter.FormatSummary(daily));
        Assert.Equal("周一、周六、周日", SchedulePlanFormatter.FormatDays([6, 0, 1]));
        // With more than three times only the first three are listed, followed by the total count.
        Assert.Equal("06:00、07:00、08:00 等4个", SchedulePlanFormatter.FormatTimes(many));
        Assert.Equal("2025-06-02 起", SchedulePlanFormatter.FormatValidity(many));
        // No ValidFrom or ValidTo renders the long-term label.
        Assert.Equal("长期", SchedulePlanFormatter.FormatValidity(weekly));
    }

    [Fact]
    public void NormalizeTime_PadsAndRejectsGarbage()
    {
        // Whitespace is trimmed, the hour padded to two digits and seconds appended. Out-of-range
        // values throw FormatException.
        Assert.Equal("07:05:00", SchedulePlanFormatter.NormalizeTime(" 7:05 "));
        Assert.Throws<FormatException>(() => SchedulePlanFormatter.NormalizeTime("25:99"));
    }
}
