using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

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

        p.Sip.CompleteFile(task.Id);
        task.StartTimes = [$"{at:HH:mm}:00"];
        await runner.RunDueAsync(at.AddSeconds(20));
        Assert.Equal(["call " + task.Id], p.Sip.Log);
    }
}
