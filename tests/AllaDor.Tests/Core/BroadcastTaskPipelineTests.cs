/*
 * Runs the broadcast chain end to end through a BroadcastPipeline fixture: tasks are started,
 * paused, preempted and stopped through the orchestrator. The tests then check the coordinator's
 * session and terminal state, each task's Status and the order of entries in the fake SIP caller's
 * Log. Preemption is driven by starting a second task on a shared terminal and ended by
 * CompleteFile, which imitates the preempting file finishing. Waits on asynchronous effects go
 * through BroadcastPipeline.WaitUntil, which polls a condition.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services.BroadcastTasks;

namespace AllaDor.Tests.Core;

public sealed class BroadcastTaskPipelineTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so each test gets its own pipeline, and Dispose
    /// tears it down afterwards.
    /// </summary>
    private readonly BroadcastPipeline _p = new();

    public void Dispose() => _p.Dispose();

    [Fact]
    public async Task TaskPlaysThroughCoordinatorToPlayback_PausesResumesAndStops()
    {
        var task = _p.AddTask("music", 55, _p.Terminals[0]);

        var result = await _p.Orchestrator.StartConfiguredTaskAsync(task.Id);

        Assert.True(result.Started, result.Message);
        // Terminals[0] is reached at extension 8001, which the fake stores under the session Id.
        Assert.Equal(["8001"], _p.Sip.ExtensionsOf(task.Id));
        Assert.True(_p.Coordinator.IsSessionActive(task.Id));
        Assert.Equal([_p.Terminals[0].Id], _p.Coordinator.GetActivelyHeldTerminalIds());
        Assert.Equal((BroadcastKind.Music, "running"), (_p.Coordinator.CurrentKind, task.Status));

        Assert.Equal(ConsolePlaybackControlKind.Success, (await _p.Orchestrator.TryPauseGlobalFilePlaybackAsync()).Kind);
        // Pausing again while already paused is reported as NoOp, not as a second Success.
        Assert.Equal(ConsolePlaybackControlKind.NoOp, (await _p.Orchestrator.TryPauseGlobalFilePlaybackAsync()).Kind);
        Assert.Equal(ConsolePlaybackControlKind.Success, (await _p.Orchestrator.TryResumeGlobalFilePlaybackAsync()).Kind);

        await _p.Orchestrator.StopConfiguredTasksAsync([task.Id]);

        // The fake never logs pauses and logs a resume only for a preempt-suspended session, so
        // only the call and the hangup appear here.
        Assert.Equal(["call " + task.Id, "hangup " + task.Id], _p.Sip.Log);
        Assert.False(_p.Coordinator.IsBusy);
        Assert.Equal("idle", task.Status);
    }

    [Fact]
    public async Task ConsoleStopAfterPause_LeavesNeitherPlayingNorPaused_AndTheNextTrackPauses()
    {
        string[] terminalIds = [_p.Terminals[0].Id];
        Assert.True((await _p.Orchestrator.StartManualPlaybackAsync(_p.Tone.Id, terminalIds)).Started);
        Assert.Equal(ConsolePlaybackControlKind.Success, (await _p.Orchestrator.TryPauseGlobalFilePlaybackAsync()).Kind);

        await _p.Orchestrator.StopActivePlaybackAsync();

        // After stopping from the paused state the snapshot must show neither playing nor paused,
        // and the next track must pause with Success rather than NoOp.
        var idle = _p.Orchestrator.GetConsolePlaybackSnapshot(false);
        Assert.False(idle.IsPlaying || idle.IsPaused);
        Assert.True((await _p.Orchestrator.StartManualPlaybackAsync(_p.Tone.Id, terminalIds)).Started);
        Assert.Equal(ConsolePlaybackControlKind.Success, (await _p.Orchestrator.TryPauseGlobalFilePlaybackAsync()).Kind);
    }

    [Fact]
    public async Task HigherPriorityPreemptsOverlap_LowerResumesWhenItEnds_EqualPriorityIsDenied()
    {
        var (t1, t2) = (_p.Terminals[0], _p.Terminals[1]);
        // low covers t1 and t2, while the emergency task takes only t1, so the two overlap on one
        // terminal.
        var low = _p.AddTask("music", 40, t1, t2);
        var emergency = _p.AddTask("emergency", 0, t1);
        var restored = new List<string>();
        _p.Coordinator.PreemptedSessionTerminalsRestored += (id, _) => restored.Add(id);

        Assert.True((await _p.Orchestrator.StartConfiguredTaskAsync(low.Id)).Started);
        Assert.True((await _p.Orchestrator.StartConfiguredTaskAsync(emergency.Id)).Started);

        Assert.Equal(BroadcastKind.EmergencyMusic, _p.Coordinator.CurrentKind);
        Assert.True(_p.Coordinator.IsSessionAwaitingPreemptResume(low.Id));
        Assert.Equal("preempted", _p.Orchestrator.ResolvePersistedStatus(low.Id, low.Status));
        // The emergency call takes only t1, so the preempted session keeps actively holding t2.
        Assert.Equal([t2.Id], _p.Coordinator.GetActivelyHeldTerminalIdsForSession(low.Id));
        // This task has the same number as low and targets t2, which low still holds, so it is
        // rejected.
        var denied = await _p.Orchestrator.StartConfiguredTaskAsync(_p.AddTask("music", 40, t2).Id);
        Assert.True(denied.Rejected, denied.Message);
        // Pausing the preempted task reaches the fake as a per-session pause, visible in
        // PausedFileSessionIds.
        await _p.Orchestrator.PauseConfiguredTasksAsync([low.Id]);
        Assert.Equal([low.Id], _p.Sip.PausedFileSessionIds);

        // CompleteFile drops the emergency session and raises FileSessionPlaybackCompleted; the
        // resume of low then happens asynchronously, hence the polling wait.
        _p.Sip.CompleteFile(emergency.Id);
        await BroadcastPipeline.WaitUntil(() => !_p.Coordinator.IsSessionAwaitingPreemptResume(low.Id) && low.Status == "running");

        // low is suspended, not hung up, and the resume entry is logged because the fake still has
        // it in its suspended set.
        Assert.Equal(["call " + low.Id, "suspend " + low.Id, "call " + emergency.Id, "resume " + low.Id], _p.Sip.Log);
        Assert.Equal([low.Id], restored);
        Assert.Equal(("running", "idle"), (low.Status, emergency.Status));
    }

    [Fact]
    public async Task PreemptPauseOutlastingTheAutoStopDeadline_ExtendsItOnResume_InsteadOfStoppingAtOnce()
    {
        var low = _p.AddTask("music", 40, _p.Terminals[0]);
        var emergency = _p.AddTask("emergency", 0, _p.Terminals[0]);
        Assert.True((await _p.Orchestrator.StartConfiguredTaskAsync(low.Id)).Started);
        ((IBroadcastTaskPlayHost)_p.Play).ScheduleAutoStopForTask(low.Id, BroadcastKind.Music, low.Name, null, 1, null);
        Assert.True((await _p.Orchestrator.StartConfiguredTaskAsync(emergency.Id)).Started);

        // low stays preempted for 1.5 s, longer than the auto-stop deadline it was given just
        // before.
        await Task.Delay(1500);
        _p.Sip.CompleteFile(emergency.Id);
        await BroadcastPipeline.WaitUntil(() => _p.Sip.Log.Contains("resume " + low.Id));
        await Task.Delay(300);

        // 300 ms after the resume low must still be live, so the deadline was pushed out instead
        // of firing at once; the later hangup shows it still stops.
        Assert.True(_p.Orchestrator.IsTaskLive(low.Id));
        await BroadcastPipeline.WaitUntil(() => _p.Sip.Log.Contains("hangup " + low.Id));
    }

    [Fact]
    public async Task WebShoutBoundToTask_SuspendsFilePlayback_AndHandsTerminalBackOnStop()
    {
        var music = _p.AddTask("music", 40, _p.Terminals[0]);
        var shout = _p.AddTask("shout", 70, _p.Terminals[0]);
        await _p.Orchestrator.StartConfiguredTaskAsync(music.Id);

        var start = await _p.Orchestrator.StartWebShoutSessionAsync(
            new WebShoutSessionRequest([_p.Terminals[0].Id], "喊话", false, shout.Id, shout.Name, null));

        Assert.True(start.Started, start.Message);
        Assert.Equal(["8001"], _p.Sip.LiveExtensions);
        // The web shout runs under the session key __shout__, and the coordinator maps that key
        // back to the shout task.
        Assert.Equal(shout.Id, _p.Coordinator.GetBoundTaskId("__shout__"));
        Assert.True(_p.Orchestrator.IsTaskLive(shout.Id));
        Assert.True(_p.Coordinator.IsSessionAwaitingPreemptResume(music.Id));

        await _p.Orchestrator.StopWebShoutAsync();

        // The music session is suspended for the talk call, and after hangup-live it is resumed
        // rather than restarted with a new call.
        Assert.Equal(["call " + music.Id, "suspend " + music.Id, "talk", "hangup-live", "resume " + music.Id], _p.Sip.Log);
        Assert.True(_p.Coordinator.IsSessionActive(music.Id));
        Assert.Equal("idle", shout.Status);
    }

    [Fact]
    public async Task ScheduledTask_StopsByItselfAtItsEndTime()
    {
        var now = DateTime.Now;
        // The start slot lies 50 s in the past and EndTime 2 s ahead, so the task is inside its
        // window when started and its end arrives shortly after.
        var task = _p.Tasks.Add(new BroadcastTaskRecord
        {
            Name = "timed",
            Category = "scheduled",
            SourceId = _p.Tone.Id,
            TerminalIds = [_p.Terminals[0].Id],
            StartTimes = [now.AddSeconds(-50).ToString("HH:mm:ss")],
            EndTime = now.AddSeconds(2).ToString("HH:mm:ss")
        });

        Assert.True((await _p.Orchestrator.StartConfiguredTaskAsync(task.Id)).Started);
        Assert.True(_p.Orchestrator.IsTaskLive(task.Id));

        await BroadcastPipeline.WaitUntil(() => task.Status == "idle");
        Assert.Equal(["call " + task.Id, "hangup " + task.Id], _p.Sip.Log);
        Assert.False(_p.Coordinator.IsBusy);
    }
}
