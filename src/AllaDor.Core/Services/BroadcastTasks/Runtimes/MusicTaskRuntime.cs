/*
 * Starts a music task from the task list. It checks the source, the terminals, terminal
 * availability and the play queue, in that order, and records each failure as a play. It then
 * starts the first track through the coordinator at the task's own priority, with the task id as
 * the session. For a queue of several tracks it registers a playlist and logs the track count and
 * loop flag. Finally it marks the task running, applies and schedules the volume, and records the
 * result.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Runtimes;

/// <summary>手动或任务列表发起的音乐播放运行时。</summary>
internal sealed class MusicTaskRuntime
{
    private readonly IBroadcastTaskPlayHost _host;

    public MusicTaskRuntime(IBroadcastTaskPlayHost host) => _host = host;

    public async Task<BroadcastStartResult> StartConfiguredAsync(
        BroadcastTaskRecord task,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(task.SourceId))
        {
            var failMsg = BroadcastStartResult.Failed("未配置音源。");
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        if (task.TerminalIds.Count == 0)
        {
            var failMsg = BroadcastStartResult.Failed("未选择终端。");
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        var terminalIds = _host.ResolvePlayableTerminalIds(task.TerminalIds);
        if (terminalIds.Count == 0)
        {
            var failMsg = BroadcastStartResult.Failed("所选终端均不可用（离线或已删除）。");
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        if (!_host.Sources.TryResolvePlayQueue(task.SourceId, out var queue, out var playbackError))
        {
            var failMsg = BroadcastStartResult.Failed(playbackError);
            _host.RecordPlay(task, failMsg);
            return failMsg;
        }

        var source = queue[0];
        var multi = queue.Count > 1;
        // Looping a single file applies only when the queue has one track. For example, a queue of
        // 3 with looping on starts without file loop, and the playlist is registered with
        // loopPlaylist true.
        var loop = task.LoopFilePlayback && !multi;
        var label = task.Name;

        _host.PrepareHotspotNotifyVolume(task);
        var outcome = await _host.Coordinator
            .TryStartPlaybackAsync(BroadcastKind.Music, source, terminalIds, label, task.Priority, task.Id, loop, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // A refused start stops here, so no playlist, running mark or volume change is applied.
        if (!outcome.Started)
        {
            _host.RecordPlay(task, outcome);
            return outcome;
        }

        if (multi)
        {
            _host.RegisterMusicPlaylist(task.Id, queue, task.LoopFilePlayback);
            // The log writes the loop flag as 1 or 0, with the session equal to the task id that
            // is used as the playlist key.
            RenlelinFileLog.Info(
                "Broadcast.Task",
                $"音乐列表已注册 session={task.Id} tracks={queue.Count} loopPlaylist={(task.LoopFilePlayback ? 1 : 0)}");
        }

        _host.MarkRunning(task.Id);
        _host.ApplyTaskPlaybackVolume(task);
        _host.SchedulePushTaskVolume(task);
        _host.RecordPlay(task, outcome);
        return outcome;
    }
}
