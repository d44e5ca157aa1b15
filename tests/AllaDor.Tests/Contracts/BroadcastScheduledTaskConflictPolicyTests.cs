/*
 * Pins the rule that at most three scheduled tasks may overlap on one terminal at any moment. A
 * fourth overlapping task is refused with depth 4 and the terminal named, including windows that
 * run past midnight. Windows that only touch, weekdays that don't intersect and other terminals
 * don't count. Task builds a scheduled record for one terminal; the first test shows that tasks
 * with no weekdays overlap on any day.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;

namespace AllaDor.Tests.Contracts;

public sealed class BroadcastScheduledTaskConflictPolicyTests
{
    private static BroadcastTaskRecord Task(string id, string start, string end, int[]? days = null, string terminal = "t1") => new()
    {
        Id = id,
        Name = "任务" + id,
        Category = "scheduled",
        TerminalIds = [terminal],
        StartTime = start,
        EndTime = end,
        DaysOfWeek = [.. days ?? []],
    };

    [Fact]
    public void FourthTaskOverlappingOnOneTerminal_IsRefused()
    {
        // At 08:25–08:35 all three existing windows are active, so the new task would be the
        // fourth.
        var existing = new[] { Task("a", "08:00", "09:00"), Task("b", "08:10", "08:50"), Task("c", "08:20", "08:40") };

        Assert.True(BroadcastScheduledTaskConflictPolicy.TryFindConflict(Task("new", "08:25", "08:35"), existing, out var conflict));
        Assert.Equal(4, conflict.Depth);
        Assert.Equal("t1", conflict.DepthTerminalId);
        Assert.Contains("最多 3 条", BroadcastScheduledTaskConflictPolicy.FormatUserMessage(conflict));
    }

    [Fact]
    public void OvernightWindows_OverlapAfterMidnight()
    {
        // Every existing window crosses midnight, and 00:10–00:20 falls inside all three after the
        // wrap.
        var existing = new[] { Task("a", "23:30", "00:30"), Task("b", "23:40", "00:40"), Task("c", "23:50", "00:50") };

        Assert.True(BroadcastScheduledTaskConflictPolicy.TryFindConflict(Task("new", "00:10", "00:20"), existing, out var conflict));
        Assert.Equal(4, conflict.Depth);
    }

    /// <summary>
    /// In the weekday case each day has one existing task, and with the day-less new task that
    /// makes 2 overlapping, under the limit of 3.
    /// </summary>
    public static TheoryData<BroadcastTaskRecord[], BroadcastTaskRecord> Accepted => new()
    {
        // 首尾相接不算重叠
        { [Task("a", "08:00", "09:00"), Task("b", "08:00", "09:00"), Task("c", "08:00", "09:00")], Task("new", "09:00", "09:30") },
        // 三条分属周一 / 周二 / 周三，同一天最多与新任务叠 2 条
        { [Task("a", "08:00", "09:00", [1]), Task("b", "08:00", "09:00", [2]), Task("c", "08:00", "09:00", [3])], Task("new", "08:00", "09:00") },
        // 星期不相交
        { [Task("a", "08:00", "09:00", [1]), Task("b", "08:00", "09:00", [1]), Task("c", "08:00", "09:00", [1])], Task("new", "08:00", "09:00", [4]) },
        // 其它终端
        { [Task("a", "08:00", "09:00"), Task("b", "08:00", "09:00"), Task("c", "08:00", "09:00")], Task("new", "08:00", "09:00", terminal: "t2") },
    };

    [Theory]
    [MemberData(nameof(Accepted))]
    public void NonConcurrentTasks_AreAccepted(BroadcastTaskRecord[] existing, BroadcastTaskRecord candidate) =>
        Assert.False(BroadcastScheduledTaskConflictPolicy.TryFindConflict(candidate, existing, out _));
}
