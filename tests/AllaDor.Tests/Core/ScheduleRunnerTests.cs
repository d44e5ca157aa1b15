/*
 * Tests ScheduleRunner against a BroadcastPipeline. Each test adds a scheduled task for the
 * pipeline's tone on its first terminal, valid only on the weekday of its slot and ending 30
 * minutes later. The runner is then driven with explicit times through RunDueAsync or RunTurn, or
 * through CatchUpAfterSave, and the checks read the fake SIP log, ScheduleTriggered events and
 * queued notifications.
 */
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Tests.Core;

public sealed class ScheduleRunnerTests
{
    [Fact]
    public async Task FiresEnabledTaskAtItsTimeOnItsDay_NotOnAnotherDay()
    {
        using var p = new BroadcastPipeline();
        // 自动停播按真实时钟算当日窗口：时段取此刻的钟点、放在明天（调度器自己的循环今天不触发它）。
        var slot = DateTime.Now.AddDays(1);
        // Seconds are fixed at 10, so an HH:mm start time names a slot 10 s before at.
        var at = slot.Date + new TimeSpan(slot.Hour, slot.Minute, 10);
        var task = AddScheduled(p, "早操", at, at.ToString("HH:mm"));
        using var runner = new ScheduleRunner(p.Tasks, p.Orchestrator, p.Notifications);
        var triggered = new List<string>();
        runner.ScheduleTriggered += triggered.Add;

        // A day later falls on a different weekday than DaysOfWeek allows, so nothing is called.
        await runner.RunDueAsync(at.AddDays(1));
        Assert.Empty(p.Sip.Log);

        // At the slot itself the task is called once, ScheduleTriggered receives name @ HH:mm, and
        // exactly one Triggered notification is queued.
        await runner.RunDueAsync(at);
        Assert.Equal("call " + task.Id, p.Sip.Log[0]);
        Assert.Equal([$"早操 @ {at:HH:mm}"], triggered);
        Assert.Equal(ScheduleNotificationKind.Triggered, p.Notifications.Drain().Single().Kind);

        p.Sip.CompleteFile(task.Id);
        // Restating the same slot as HH:mm:00 must not make it fire again 20 s later; the log
        // still holds only the first call.
        task.StartTimes = [$"{at:HH:mm}:00"];
        await runner.RunDueAsync(at.AddSeconds(20));
        Assert.Equal(["call " + task.Id], p.Sip.Log);
    }

    [Fact]
    public async Task WakeJustBeforeASlot_SleepsOnlyUntilIt_AndFiresItThen()
    {
        using var p = new BroadcastPipeline();
        var now = DateTime.Now.AddDays(1);
        // Truncating to whole seconds makes the HH:mm:ss start time equal at exactly.
        var at = now.Date + new TimeSpan(now.Hour, now.Minute, now.Second);
        var task = AddScheduled(p, "课间", at, at.ToString("HH:mm:ss"));
        using var runner = new ScheduleRunner(p.Tasks, p.Orchestrator, p.Notifications);

        // One millisecond before the slot the turn fires nothing and asks to wake after
        // ScheduleDueTiming.MinWakeDelay.
        var wake = runner.RunTurn(at.AddMilliseconds(-1));
        Assert.Empty(p.Sip.Log);
        Assert.Equal(ScheduleDueTiming.MinWakeDelay, wake);

        // The turn at that wake time reaches the slot and starts the task; the start completes
        // asynchronously, hence the wait on the extensions.
        runner.RunTurn(at.AddMilliseconds(-1) + wake);
        await BroadcastPipeline.WaitUntil(() => p.Sip.ExtensionsOf(task.Id).Length > 0);
    }

    [Fact]
    public async Task SavingATaskSecondsAhead_WakesTheSleepingRunner_SoItStartsOnTime()
    {
        using var p = new BroadcastPipeline();
        using var runner = new ScheduleRunner(p.Tasks, p.Orchestrator, p.Notifications);
        // The runner gets 200 ms to settle into its sleep before a task two seconds ahead is
        // saved, and CatchUpAfterSave must wake it in time.
        await Task.Delay(200);
        var at = DateTime.Now.AddSeconds(2);
        var task = AddScheduled(p, "下课", at, at.ToString("HH:mm:ss"));

        runner.CatchUpAfterSave(task.Id);

        await BroadcastPipeline.WaitUntil(() => p.Sip.ExtensionsOf(task.Id).Length > 0);
        // The start is recorded as today's trigger for the task.
        Assert.True(runner.HasTriggeredToday(task.Id));
    }

    [Fact]
    public async Task TasksDeletedAndAddedWhileTheLoopTurns_NeverEndTheLoop()
    {
        using var p = new BroadcastPipeline();
        var at = DateTime.Now.AddDays(1);
        var task = AddScheduled(p, "午休", at, at.ToString("HH:mm"));
        using var runner = new ScheduleRunner(p.Tasks, p.Orchestrator, p.Notifications);
        var until = DateTime.UtcNow.AddMilliseconds(500);
        // One thread removes and re-adds the same task in a tight loop while this thread runs
        // turns an hour after its slot.
        var saves = Task.Factory.StartNew(() =>
        {
            while (DateTime.UtcNow < until)
            {
                p.Tasks.Remove(task.Id);
                p.Tasks.Add(task);
            }
        }, TaskCreationOptions.LongRunning);

        while (DateTime.UtcNow < until)
            Assert.True(runner.RunTurn(at.AddHours(1)) > TimeSpan.Zero);
        await saves;
    }

    /// <summary>
    /// The task runs only on the weekday of at, with an HH:mm end 30 minutes later.
    /// </summary>
    private static BroadcastTaskRecord AddScheduled(BroadcastPipeline p, string name, DateTime at, string startTime) =>
        p.Tasks.Add(new BroadcastTaskRecord
        {
            Name = name,
            Category = "scheduled",
            SourceId = p.Tone.Id,
            TerminalIds = [p.Terminals[0].Id],
            StartTimes = [startTime],
            EndTime = at.AddMinutes(30).ToString("HH:mm"),
            DaysOfWeek = [(int)at.DayOfWeek]
        });
}
