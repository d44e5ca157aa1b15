using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Core.Services.BroadcastTasks;

namespace AllaDor.Tests.Core;

public sealed class ScheduleRunnerTests
{
    [Fact]
    public async Task FiresEnabledTaskAtItsTimeOnItsDay_NotOnAnotherDay()
    {
        using var p = new BroadcastPipeline();
        var slot = DateTime.Now.AddHours(3);
        var at = slot.Date + new TimeSpan(slot.Hour, slot.Minute, 10);
        var task = p.Tasks.Add(new BroadcastTaskRecord
        {
            Name = "早操",
            Category = "scheduled",
            SourceId = p.Tone.Id,
            TerminalIds = [p.Terminals[0].Id],
            StartTimes = [at.ToString("HH:mm")],
            EndTime = at.AddMinutes(30).ToString("HH:mm"),
            DaysOfWeek = [(int)at.DayOfWeek]
        });
        using var runner = new ScheduleRunner(p.Tasks, p.Orchestrator, p.Notifications);
        var triggered = new List<string>();
        runner.ScheduleTriggered += triggered.Add;

        await runner.RunDueAsync(at.AddDays(1));
        Assert.Empty(p.Sip.Log);

        await runner.RunDueAsync(at);
        Assert.Equal("call " + task.Id, p.Sip.Log[0]);
        Assert.Equal([$"早操 @ {at:HH:mm}"], triggered);
        Assert.Equal(ScheduleNotificationKind.Triggered, p.Notifications.Drain().Single().Kind);
    }

    [Fact]
    public void FourthOverlappingScheduledTaskIsRefused()
    {
        var state = new AppState();
        var terminal = new Terminal { Name = "t1" };
        state.Config.Terminals.Add(terminal);
        var schedules = new ScheduleService(new BroadcastTaskService(state));
        SchedulePlan Plan(string start, string end) =>
            new() { Name = start, StartTime = start, EndTime = end, TerminalIds = [terminal.Id] };

        schedules.Add(Plan("08:00", "09:00"));
        schedules.Add(Plan("08:30", "09:30"));
        var third = schedules.Add(Plan("08:45", "10:00"));

        Assert.Throws<ArgumentException>(() => schedules.Add(Plan("08:50", "08:55")));
        var later = schedules.Add(Plan("09:35", "10:30"));
        later.SetStartTimes(["08:40"]);
        Assert.Throws<ArgumentException>(() => schedules.Update(later));
        Assert.Equal(4, schedules.GetAll().Count);
        Assert.True(schedules.Remove(third.Id));
    }

    [Fact]
    public void LegacySchedulesAndScheduledMusicTasks_MigrateToScheduledTasks()
    {
        var state = new AppState();
        state.Config.Schedules = [new SchedulePlan { Id = "legacy", Name = "早操", StartTime = "07:30", EndTime = "07:45", DaysOfWeek = [1, 2] }];
        state.Config.BroadcastTasks.Add(new BroadcastTaskRecord { Id = "m", Name = "午间", Category = "music", Mode = "scheduled", StartTime = "12:00" });
        var tasks = new BroadcastTaskService(state);

        Assert.True(BroadcastTaskMigration.MigrateLegacySchedules(state));
        Assert.True(BroadcastTaskMigration.MigrateMusicTasksToScheduled(state, tasks));

        Assert.Empty(state.Config.Schedules);
        var legacy = tasks.GetById("legacy")!;
        Assert.Equal(("scheduled", "07:30", "07:45"), (legacy.Category, legacy.StartTime, legacy.EndTime));
        Assert.Equal([1, 2], legacy.DaysOfWeek);
        Assert.Equal(["12:00"], tasks.GetById("m")!.StartTimes);
        Assert.Equal(["legacy", "m"], tasks.GetAll("scheduled").Select(t => t.Id).Order());
        Assert.False(BroadcastTaskMigration.MigrateLegacySchedules(state));
    }
}
