/*
 * Host surface the broadcast engines call: service accessors plus hooks for volume, hotspot
 * notification, run-state marking, play records, auto-stop and playlists.
 * ScheduleBroadcastTaskEngine uses it in this order: resolve terminals and source queue, prepare
 * hotspot volume and priority, start through Coordinator, register a playlist, report the start,
 * apply and push volume, record.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>引擎与运行时访问播出服务的宿主接口（由 <see cref="BroadcastTaskPlayService"/> 显式实现）。</summary>
internal interface IBroadcastTaskPlayHost
{
    BroadcastTaskService Tasks { get; }

    SourceService Sources { get; }

    TerminalService Terminals { get; }

    IBroadcastTaskCoordinator Coordinator { get; }

    ILoopbackRelayService LoopbackRelay { get; }

    void SchedulePushTaskVolume(BroadcastTaskRecord task);

    void PrepareHotspotNotifyVolume(BroadcastTaskRecord task);

    void PrepareHotspotNotifyPriority(string sessionId, int renlelinPriority);

    void ApplyTaskPlaybackVolume(BroadcastTaskRecord task);

    void MarkRunning(string taskId);

    void MarkLocalRunning(string taskId);

    void AttachLocalTask(string taskId);

    void RecordPlay(BroadcastTaskRecord task, BroadcastStartResult result);

    void RecordLocal(BroadcastTaskRecord task, BroadcastStartResult result);

    /// <summary>
    /// The schedule engine passes beginActiveSession true only on its successful start path,
    /// together with result "running"; its failure paths pass false.
    /// </summary>
    void RecordSchedulePlan(SchedulePlan plan, string result, string sourceName, string message, bool beginActiveSession);

    void OnSchedulePlaybackStarted(SchedulePlan plan, string label, string scheduledStartTimeText);

    void ScheduleAutoStopForTask(
        string taskId, BroadcastKind kind, string label, string? endTime, int durationSeconds, AudioSource? sourceForDuration);

    IReadOnlyList<string> ResolvePlayableTerminalIds(IReadOnlyList<string> terminalIds);

    IReadOnlyList<string> ResolveLocalPlayableIds(IReadOnlyList<string> terminalIds);

    int ResolveSourcePlaybackSeconds(AudioSource source);

    BroadcastKind PlayKindFor(BroadcastTaskRecord task);

    /// <summary>
    /// The schedule engine calls this only for multi-track queues, after a successful start, with
    /// sessionId equal to the plan id.
    /// </summary>
    void RegisterMusicPlaylist(string sessionId, IReadOnlyList<AudioSource> tracks, bool loopPlaylist);
}
