/*
 * Checks that a fourth schedule on terminal t1 whose time overlaps three existing scheduled tasks
 * is refused with an error naming the three-task limit.
 */
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Tests.Core;

public sealed class ScheduleServiceTests
{
    [Fact]
    public void Add_RefusesFourthScheduledTaskOverlappingOnATerminal()
    {
        var state = new AppState();
        state.Config.BroadcastTasks.AddRange(new[] { "08:00", "08:30", "08:45" }.Select(start => new BroadcastTaskRecord
            { Id = start, Name = start, Category = "scheduled", StartTime = start, EndTime = "10:00", TerminalIds = ["t1"] }));
        var schedules = new ScheduleService(new BroadcastTaskService(state));

        var refused = Assert.Throws<ArgumentException>(() =>
            schedules.Add(new SchedulePlan { Name = "4", StartTime = "08:50", EndTime = "08:55", TerminalIds = ["t1"] }));
        Assert.Contains("最多 3 条", refused.Message);
        // The refused schedule is not added, so the list stays at three.
        Assert.Equal(3, schedules.GetAll().Count);
    }
}
