/*
 * Checks that legacy schedule plans and scheduled-mode music tasks both become tasks of the
 * scheduled category, keeping their times and weekdays.
 */
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Core.Services.BroadcastTasks;

namespace AllaDor.Tests.Core;

public sealed class BroadcastTaskMigrationTests
{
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
        // The music task's single StartTime is carried into its StartTimes list.
        Assert.Equal(["12:00"], tasks.GetById("m")!.StartTimes);
        Assert.Equal(["legacy", "m"], tasks.GetAll("scheduled").Select(t => t.Id).Order());
        // Schedules is now empty, so a second legacy pass has nothing to move and returns false.
        Assert.False(BroadcastTaskMigration.MigrateLegacySchedules(state));
    }
}
