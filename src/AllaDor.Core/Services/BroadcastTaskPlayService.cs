/*
 * Runs broadcast playback for stored tasks, schedule plans, web shouts, manual API plays and local
 * relay follow. It is handed to the engine dispatcher as its host, so engines call back through
 * the explicit interface members. The constructor builds a live-state tracker, an auto-stop
 * scheduler and a lifecycle finalizer that share state, then subscribes to coordinator and
 * playback events; session ends, track ends, state changes and preempt resumes come back here to
 * finalize tasks, advance playlists and re-push volume. Start paths write a playback record after
 * the engine returns, using Begin when started and Append otherwise, while stop paths complete the
 * active record before stopping sessions and finalizing tasks. Volume changes reach in-process
 * outputs at once and reach devices on a background task, limited to terminals the task actually
 * holds.
 */
using System.Threading;
using System.IO;
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Core.Services.BroadcastTasks;
using AllaDor.Device.Http;

namespace AllaDor.Core.Services;

/// <summary>
/// Executes business broadcast tasks via <see cref="IBroadcastTaskCoordinator"/>.
/// </summary>
internal sealed class BroadcastTaskPlayService : IBroadcastTaskPlayHost
{
    private readonly BroadcastTaskService _tasks;
    private readonly SourceService _sources;
    private readonly TerminalService _terminals;
    /// <summary>
    /// SIP registrations are fetched through a delegate on every resolve, so each terminal lookup
    /// sees the registrations current at that moment rather than those present at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<SipActiveRegistration>> _getRegistrations;
    private readonly ISylaraDeviceControlService _deviceControl;
    private readonly IBroadcastTaskCoordinator _coordinator;
    private readonly ILoopbackRelayService _loopbackRelay;
    private readonly IPlaybackService _playback;
    private readonly ICaptureService _capture;
    private readonly BroadcastRecordService _records;
    private readonly ScheduleNotificationBuffer _scheduleNotifications;
    /// <summary>
    /// Only handed to the live-state service, which uses it to persist task status changes.
    /// </summary>
    private readonly Action _saveConfig;
    private readonly BroadcastTaskEngineDispatcher _engines;
    private readonly BroadcastTaskLiveStateService _live;
    private readonly BroadcastTaskAutoStopService _autoStop;
    private readonly BroadcastTaskLifecycle _lifecycle;
    /// <summary>
    /// Read on every use, so the hotspot multicast mode can change at runtime; the constructor
    /// substitutes a delegate returning false when none is given.
    /// </summary>
    private readonly Func<bool> _useHotspotMcastDeviceVolume;

    /// <summary>
    /// These explicit interface members expose the shared services and helpers only to callers
    /// holding an IBroadcastTaskPlayHost reference, which here means the engine dispatcher.
    /// </summary>
    BroadcastTaskService IBroadcastTaskPlayHost.Tasks => _tasks;

    SourceService IBroadcastTaskPlayHost.Sources => _sources;

    TerminalService IBroadcastTaskPlayHost.Terminals => _terminals;

    IBroadcastTaskCoordinator IBroadcastTaskPlayHost.Coordinator => _coordinator;

    ILoopbackRelayService IBroadcastTaskPlayHost.LoopbackRelay => _loopbackRelay;

    void IBroadcastTaskPlayHost.SchedulePushTaskVolume(BroadcastTaskRecord task) => SchedulePushTaskVolume(task);

    void IBroadcastTaskPlayHost.PrepareHotspotNotifyVolume(BroadcastTaskRecord task) => PrepareHotspotNotifyVolume(task);

    void IBroadcastTaskPlayHost.PrepareHotspotNotifyPriority(string sessionId, int renlelinPriority) =>
        PrepareHotspotNotifyPriority(sessionId, renlelinPriority);

    void IBroadcastTaskPlayHost.ApplyTaskPlaybackVolume(BroadcastTaskRecord task) => ApplyTaskPlaybackVolume(task);

    void IBroadcastTaskPlayHost.MarkRunning(string taskId) => MarkRunning(taskId);

    /// <summary>
    /// Sets the active local task id that FinalizeLocalTask, StopLocalAndFinalizeAsync and
    /// OnLocalFollowCallStarted later read back through GetActiveLocalTaskId.
    /// </summary>
    void IBroadcastTaskPlayHost.MarkLocalRunning(string taskId) => _live.SetActiveLocalTask(taskId);

    void IBroadcastTaskPlayHost.AttachLocalTask(string taskId) => _live.AttachLocalTask(taskId);

    void IBroadcastTaskPlayHost.RecordPlay(BroadcastTaskRecord task, BroadcastStartResult result) =>
        RecordPlay(task, result);

    void IBroadcastTaskPlayHost.RecordLocal(BroadcastTaskRecord task, BroadcastStartResult result) =>
        RecordLocal(task, result);

    /// <summary>
    /// Begin is used for plans whose session started, so a later CompleteActive call in a stop path
    /// can close that record; Append writes a finished entry for plans that did not start.
    /// </summary>
    void IBroadcastTaskPlayHost.RecordSchedulePlan(SchedulePlan plan, string result, string sourceName, string message, bool beginActiveSession)
    {
        var record = BroadcastRecordFactory.FromPlan(plan, result, sourceName, message);
        if (beginActiveSession)
        {
            _records.Begin(record);
        }
        else
        {
            _records.Append(record);
        }
    }

    void IBroadcastTaskPlayHost.OnSchedulePlaybackStarted(SchedulePlan plan, string label, string scheduledStartTimeText) =>
        OnSchedulePlaybackStarted(plan, label, scheduledStartTimeText);

    void IBroadcastTaskPlayHost.ScheduleAutoStopForTask(
        string taskId, BroadcastKind kind, string label, string? endTime, int durationSeconds, AudioSource? sourceForDuration)
    {
        // When a source is supplied its decoded music length replaces durationSeconds; a non-music
        // or unreadable source yields 0 seconds even if durationSeconds was set.
        var seconds = sourceForDuration is null
            ? durationSeconds
            : ResolveSourcePlaybackSeconds(sourceForDuration);

        // The auto-stop scheduled here has no slot start, unlike schedule plans, which pass one
        // from OnSchedulePlaybackStarted.
        ScheduleAutoStop(taskId, kind, label, endTime, seconds, scheduledSlotStartLocal: null);
    }

    IReadOnlyList<string> IBroadcastTaskPlayHost.ResolvePlayableTerminalIds(IReadOnlyList<string> terminalIds) =>
        ResolvePlayableTerminalIds(terminalIds);

    IReadOnlyList<string> IBroadcastTaskPlayHost.ResolveLocalPlayableIds(IReadOnlyList<string> terminalIds) =>
        ResolveLocalPlayableIds(terminalIds);

    int IBroadcastTaskPlayHost.ResolveSourcePlaybackSeconds(AudioSource source) => ResolveSourcePlaybackSeconds(source);

    BroadcastKind IBroadcastTaskPlayHost.PlayKindFor(BroadcastTaskRecord task) => PlayKindFor(task);

    void IBroadcastTaskPlayHost.RegisterMusicPlaylist(string sessionId, IReadOnlyList<AudioSource> tracks, bool loopPlaylist)
        => _playlists.Register(sessionId, tracks, loopPlaylist);

    /// <summary>
    /// Playlist state keyed by session id: engines register entries through RegisterMusicPlaylist,
    /// OnPlaybackTrackEnded advances them, and session end or a failed source swap removes them.
    /// </summary>
    private readonly MusicPlaylistSessionRegistry _playlists = new();

    /// <summary>
    /// Returns the playable length in whole seconds, or 0 for any non-music source, a blank or
    /// missing file path, or any failure while decoding or measuring the file.
    /// </summary>
    private int ResolveSourcePlaybackSeconds(AllaDor.Contracts.Models.AudioSource source)
    {
        if (source.SourceType != AllaDor.Contracts.Models.SourceType.Music)
        {
            return 0;
        }

        var path = source.ConnectionInfo;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return 0;
        }

        try
        {
            // The decoded PCM is fetched from a path-keyed cache and cannot be cancelled because
            // CancellationToken.None is passed.
            var pcm = AllaDor.Playback.PcmAudioCache.GetOrCreate(path, CancellationToken.None);
            return AllaDor.Playback.PcmPlaybackDuration.SecondsFromPcmRawFile(pcm);
        }
        catch
        {
            return 0;
        }
    }

    public async Task RefreshConsolePlaybackAsync(CancellationToken cancellationToken = default)
    {
        // Sessions are reconciled before the status sync so that the persisted task status is
        // derived from the reconciled session set.
        await _playback.ReconcileActiveSessionsAsync(cancellationToken).ConfigureAwait(false);
        SyncRuntimeStatus();
    }

    public ConsolePlaybackSnapshot GetConsolePlaybackSnapshot(bool drainScheduleNotifications = true)
    {
        // Syncing first makes the task status and auto-stop state match the runtime before any
        // value below is read.
        SyncRuntimeStatus();

        var kind = _coordinator.CurrentKind;
        // Local relay counts as active while it is relaying or following a call; this gates the
        // busy-terminal list and whether a relay pause counts as paused.
        var localActive = _loopbackRelay.IsRelaying || _loopbackRelay.IsFollowing;
        var busyTerminalIds = ConsolePlaybackBusyTerminalIds.Resolve(
            kind, _playback.CurrentTerminalIds, _capture.CurrentTerminalIds, _loopbackRelay.CurrentTerminalIds, localActive);
        // Draining removes the buffered notifications, so each one reaches exactly one snapshot;
        // passing false returns an empty list and leaves the buffer for a later caller.
        var notifications = drainScheduleNotifications
            ? DrainScheduleNotifications()
            : Array.Empty<ScheduleNotificationItem>();

        // Following alone does not count as playing; it only does while the followed call is
        // active.
        var isPlaying = _playback.IsPlaying
            || _capture.IsCapturing
            || _loopbackRelay.IsRelaying
            || (_loopbackRelay.IsFollowing && _loopbackRelay.IsCallActive);
        // A paused relay counts only while the relay is relaying or following, so a stale pause
        // flag on an idle relay is ignored.
        var isPaused = _playback.IsPaused || (_loopbackRelay.IsPaused && localActive);

        return new ConsolePlaybackSnapshot(
            isPlaying,
            _coordinator.IsBusy,
            isPaused,
            _playback.CurrentSourceId,
            busyTerminalIds,
            kind?.ToString(),
            _coordinator.CurrentLabel,
            _playback.PausedSessionIds,
            notifications,
            $"{_coordinator.OccupancyRevision}:{_live.BuildOccupyingRuntimeFingerprint()}");
    }

    /// <summary>
    /// Checks run in a fixed order: an active shout capture blocks pausing even when file playback
    /// is also running, then a missing playback is invalid, then an already paused playback is a
    /// no-op.
    /// </summary>
    public async Task<ConsolePlaybackControlOutcome> TryPauseGlobalFilePlaybackAsync(CancellationToken cancellationToken = default)
    {
        if (_capture.IsCapturing)
        {
            return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.InvalidState, "喊话中无法暂停。");
        }

        if (!_playback.IsPlaying)
        {
            return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.InvalidState, "当前没有正在播放的任务。");
        }

        if (_playback.IsPaused)
        {
            return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.NoOp, "已暂停");
        }

        // The actual pause goes through PauseGlobalFilePlaybackAsync so live task sessions and
        // their auto-stop timers are paused too.
        await PauseGlobalFilePlaybackAsync(cancellationToken).ConfigureAwait(false);
        return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.Success, "已暂停");
    }

    /// <summary>
    /// Mirrors the pause checks, but the no-op and success outcomes carry a null message instead of
    /// a status text.
    /// </summary>
    public async Task<ConsolePlaybackControlOutcome> TryResumeGlobalFilePlaybackAsync(CancellationToken cancellationToken = default)
    {
        if (_capture.IsCapturing)
        {
            return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.InvalidState, "喊话中无法继续播放。");
        }

        if (!_playback.IsPlaying)
        {
            return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.InvalidState, "当前没有可继续的播放。");
        }

        if (!_playback.IsPaused)
        {
            return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.NoOp, null);
        }

        await ResumeGlobalFilePlaybackAsync(cancellationToken).ConfigureAwait(false);
        return new ConsolePlaybackControlOutcome(ConsolePlaybackControlKind.Success, null);
    }

    /// <summary>
    /// Buffer items are projected into contract items with the kind rendered as its enum name and
    /// materialized so the drained list is stable.
    /// </summary>
    private IReadOnlyList<ScheduleNotificationItem> DrainScheduleNotifications() =>
        _scheduleNotifications.Drain()
            .Select(item => new ScheduleNotificationItem(item.Id, item.Kind.ToString(), item.Message, item.CreatedAtUtc))
            .ToArray();

    public BroadcastTaskPlayService(
        BroadcastTaskService tasks,
        SourceService sources,
        TerminalService terminals,
        Func<IReadOnlyList<SipActiveRegistration>> getRegistrations,
        ISylaraDeviceControlService deviceControl,
        IBroadcastTaskCoordinator coordinator,
        ILoopbackRelayService loopbackRelay,
        IPlaybackService playback,
        ICaptureService capture,
        BroadcastRecordService records,
        ScheduleNotificationBuffer scheduleNotifications,
        Action saveConfig,
        Func<bool>? useHotspotMcastDeviceVolume = null)
    {
        _tasks = tasks;
        _sources = sources;
        _terminals = terminals;
        _getRegistrations = getRegistrations;
        // Only the device control service is null-checked; every other dependency is stored as
        // given.
        _deviceControl = deviceControl ?? throw new ArgumentNullException(nameof(deviceControl));
        _coordinator = coordinator;
        _loopbackRelay = loopbackRelay;
        _playback = playback;
        _capture = capture;
        _records = records;
        _scheduleNotifications = scheduleNotifications;
        _saveConfig = saveConfig;
        _useHotspotMcastDeviceVolume = useHotspotMcastDeviceVolume ?? (() => false);
        // The live-state service is built before auto-stop and lifecycle because both receive it.
        _live = new BroadcastTaskLiveStateService(tasks, coordinator, playback, loopbackRelay, saveConfig);
        // The lifecycle needs the auto-stop service and the auto-stop callback needs the
        // lifecycle, so this local is declared first and captured by the lambda; the callback only
        // dereferences it when fired, after the next statement has assigned it.
        BroadcastTaskLifecycle? lifecycle = null;
        _autoStop = new BroadcastTaskAutoStopService(
            coordinator, playback, _live, taskId => lifecycle!.FinalizeConfiguredTask(taskId, "success", null));
        lifecycle = new BroadcastTaskLifecycle(_autoStop, _live, records);
        _lifecycle = lifecycle;
        // The dispatcher receives this instance as its host, so every engine start and stop calls
        // back into the members above.
        _engines = new BroadcastTaskEngineDispatcher(this, tasks);
        // Event subscriptions come last so no handler can run before all fields are assigned.
        _coordinator.StateChanged += OnCoordinatorStateChanged;
        _coordinator.PreemptedSessionTerminalsRestored += RestoreVolumeAfterPreemptResume;
        _playback.SessionEnded += OnPlaybackSessionEnded;
        _playback.TrackEnded += OnPlaybackTrackEnded;
    }

    /// <summary>Task ids that are currently running (configured, shout, or local).</summary>
    public IReadOnlyList<string> GetLiveTaskIds() => _live.GetLiveTaskIds();

    public IReadOnlyList<string> ResolvePlayableTerminalIds(IReadOnlyList<string> terminalIds) =>
        BroadcastTaskTargetTerminals.ResolvePlayableIds(_terminals, terminalIds);

    /// <summary>
    /// Marks the plan running, then schedules its auto-stop from the plan's end time and duration,
    /// anchored to the slot start when the text parses.
    /// </summary>
    public void OnSchedulePlaybackStarted(SchedulePlan plan, string label, string scheduledStartTimeText)
    {
        _live.MarkRunning(plan.Id);

        // The text is trimmed before parsing, so " 08:30 " gives 08:30; unparsable text gives null
        // and auto-stop falls back to end time and duration alone.
        TimeOnly? slotStart = TimeOnly.TryParse(scheduledStartTimeText.Trim(), out var slot)
            ? slot
            : null;

        ScheduleAutoStop(
            plan.Id,
            BroadcastKind.ScheduledPlan,
            label,
            plan.EndTime,
            plan.DurationSeconds,
            slotStart);
    }

    /// <summary>
    /// Stops every session and finalizes every task that is live or persisted as running.
    /// </summary>
    public async Task StopAndFinalizeAsync(CancellationToken cancellationToken = default)
    {
        // Ids are collected before anything stops, since stopping sessions changes which tasks
        // count as live; a task persisted as "running" is included even if no live session backs
        // it.
        var runningIds = _tasks.GetAll()
            .Where(t => _live.IsTaskLive(t.Id) || string.Equals(t.Status, "running", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Id)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Auto-stop timers are cancelled first so none can fire and finalize a task while the
        // sessions are being stopped below.
        _lifecycle.CancelAllAutoStop();
        _records.CompleteActive("stopped", "已停止");

        await _coordinator.StopAllSessionsAsync(cancellationToken).ConfigureAwait(false);

        foreach (var id in runningIds)
        {
            // Every collected task is finalized with result "success", the same result an
            // auto-stop produces.
            FinalizeTask(id);
        }
    }

    /// <summary>
    /// Playback can report a session end while the session is still held, for example suspended by
    /// preemption; in that case the task is only resynced and not finalized.
    /// </summary>
    private void OnPlaybackSessionEnded(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        var id = sessionId.Trim();
        // The session's playlist is dropped in both branches below.
        _playlists.Remove(id);
        var playbackHeld = _playback.HasSession(id)
            || _playback.IsSessionMediaActive(id)
            || _playback.IsSessionPreemptSuspended(id);
        // Both conditions must hold to skip finalizing: playback still holds the session and the
        // coordinator still treats it as active or waiting to resume after preemption.
        if (playbackHeld
            && (_coordinator.IsSessionActive(id) || _coordinator.IsSessionAwaitingPreemptResume(id)))
        {
            SyncRuntimeStatus();
            return;
        }

        FinalizeTask(id);
    }

    /// <summary>
    /// Called at the end of each track; swaps in the next playlist entry without ending the
    /// session.
    /// </summary>
    private void OnPlaybackTrackEnded(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        var id = sessionId.Trim();
        // No next track means the session has no playlist or a non-looping list reached its end;
        // the session is then left to end on its own.
        if (!_playlists.TryAdvance(id, out var nextTrack))
        {
            return;
        }

        // If the swap is refused the playlist is removed so later track-end events for this
        // session do nothing.
        if (!_playback.TryReplaceSessionSource(id, nextTrack, loopFilePlayback: false))
        {
            _playlists.Remove(id);
        }
    }

    private void OnCoordinatorStateChanged()
    {
        // Preempt-related auto-stop timers are reconciled before the status sync so the sync sees
        // the adjusted timers.
        _autoStop.ReconcilePreemptAutoStop();
        SyncRuntimeStatus();
    }

    private void FinalizeTask(string taskId)
    {
        // A null id is passed as an empty string, and the result is always recorded as "success".
        _lifecycle.FinalizeConfiguredTask(taskId ?? string.Empty, "success", null);
    }

    private void ScheduleAutoStop(
        string taskId,
        BroadcastKind kind,
        string label,
        string? endTime,
        int durationSeconds,
        TimeOnly? scheduledSlotStartLocal = null)
    {
        // Only the task id, end time, duration and optional slot start reach the auto-stop
        // service.
        _autoStop.Schedule(taskId, endTime, durationSeconds, scheduledSlotStartLocal);
    }

    internal Task<ScheduledPlanStartOutcome> TryStartScheduledPlanAsync(
        SchedulePlan plan,
        string label,
        string scheduledStartTimeText,
        CancellationToken cancellationToken = default) =>
        _engines.ScheduleEngine.TryStartPlanAsync(plan, label, scheduledStartTimeText, cancellationToken);

    public async Task<BroadcastStartResult> PlayTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        var task = _tasks.GetById(taskId);
        if (task is null)
        {
            return BroadcastStartResult.Failed("任务不存在。");
        }

        // Shout and emergency-shout tasks are refused here because they must start from the
        // console through the web shout path, which creates the shout session.
        var engineId = BroadcastTaskEngineRegistry.ResolveEngine(task);
        if (engineId is BroadcastTaskEngineId.Shout or BroadcastTaskEngineId.EmergencyShout)
        {
            return BroadcastStartResult.Failed(engineId == BroadcastTaskEngineId.Shout
                ? "喊话任务请从调度台发起。"
                : "紧急喊话请从调度台发起。");
        }

        return await _engines.StartConfiguredAsync(task, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>从 Web 调度台发起喊话（内建 __shout__ 会话，可绑定任务）。</summary>
    public async Task<BroadcastStartResult> StartWebShoutAsync(
        IReadOnlyList<string> terminalIds,
        string? label,
        int priority,
        string? boundTaskId,
        bool listenOnly,
        CancellationToken cancellationToken = default)
    {
        // The bound task is marked running only when the shout actually started, is not
        // listen-only and names a task; listening never marks a task running.
        var result = await _engines.StartWebShoutAsync(
            terminalIds, label, priority, boundTaskId, listenOnly, cancellationToken).ConfigureAwait(false);

        if (result.Started && !listenOnly && !string.IsNullOrWhiteSpace(boundTaskId))
        {
            _live.MarkRunning(boundTaskId.Trim());
        }

        return result;
    }

    /// <summary>API 即时播放本机音乐或文件（不经过任务表，写入播出记录）。</summary>
    public async Task<BroadcastStartResult> StartManualPlaybackAsync(
        string sourceId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default)
    {
        var result = await _engines.StartManualAsync(sourceId, terminalIds, cancellationToken).ConfigureAwait(false);
        // A record is written whether or not the start succeeded, and the count is the number of
        // requested terminals, not of those that became playable.
        RecordManualApiPlayback(sourceId, terminalIds.Count, result);

        return result;
    }

    private async Task StopWebShoutCoreAsync(CancellationToken cancellationToken)
    {
        // The bound task id is read before the stop call so it is still known afterwards.
        var bound = _coordinator.GetBoundTaskId("__shout__");
        await _engines.StopWebShoutAsync(cancellationToken).ConfigureAwait(false);

        // The bound task is finalized only if it is no longer live through some other session once
        // the shout is gone.
        if (!string.IsNullOrWhiteSpace(bound) && !_live.IsTaskLive(bound))
        {
            FinalizeTask(bound);
        }

        SyncRuntimeStatus();
    }

    /// <summary>
    /// Category matching is case-insensitive, so "Local" and "LOCAL" both count.
    /// </summary>
    private static bool IsLocalTask(BroadcastTaskRecord task) =>
        string.Equals(task.Category, "local", StringComparison.OrdinalIgnoreCase);

    /// <summary>启动本机播放任务（下行 relay + 调度互斥，多选任务并行）。</summary>
    public async Task<BroadcastStartResult> StartLocalFollowAsync(
        string taskId,
        IReadOnlyList<string> terminalIds,
        int volume,
        CancellationToken cancellationToken = default)
    {
        // Rejects unknown ids and non-local tasks before handing the task to the local engine with
        // the caller's terminals and volume.
        var task = _tasks.GetById(taskId);
        if (task is null)
        {
            return BroadcastStartResult.Failed("任务不存在。");
        }

        if (!IsLocalTask(task))
        {
            return BroadcastStartResult.Failed("该任务不是本机播放任务。");
        }

        return await _engines.LocalEngine.StartFollowAsync(task, terminalIds, volume, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>停止本机播放任务并落库播出记录。</summary>
    public async Task StopLocalAndFinalizeAsync(CancellationToken cancellationToken = default)
    {
        // The active local id is read first because FinalizeLocalTask at the end reads it again
        // and the stop steps must target the same task.
        var taskId = _live.GetActiveLocalTaskId();
        _records.CompleteActive("stopped", "已停止");

        // The relay is stopped only when relaying or following; the coordinator session for the
        // task is stopped afterwards.
        if (_loopbackRelay.IsRelaying || _loopbackRelay.IsFollowing)
        {
            await _loopbackRelay.StopAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(taskId))
        {
            await _coordinator.StopSessionAsync(taskId, cancellationToken, true).ConfigureAwait(false);
        }

        FinalizeLocalTask();
    }

    private IReadOnlyList<string> ResolveLocalPlayableIds(IReadOnlyList<string> terminalIds)
    {
        // Terminals held by any coordinator session are collected so local playback can be limited
        // to terminals nobody is using, also checked against current SIP registrations.
        var activelyHeld = _coordinator.GetActivelyHeldTerminalIds().ToHashSet(StringComparer.Ordinal);
        return BroadcastTaskTargetTerminals.ResolveLocalPlayableIds(
            _terminals, terminalIds, _getRegistrations(), activelyHeld);
    }

    public void OnLocalFollowCallStarted()
    {
        // Without an active local task the call start is ignored; otherwise the local task becomes
        // running once the followed call starts.
        var taskId = _live.GetActiveLocalTaskId();
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        _live.MarkRunning(taskId);
    }

    public void OnLocalFollowCallEnded()
    {
        _live.ReconcileLocalFollowEnded();
    }

    public void OnLocalFollowStopped()
    {
        // The active record is closed as stopped before the local task is finalized.
        _records.CompleteActive("stopped", "已停止");
        FinalizeLocalTask();
    }

    private void FinalizeLocalTask()
    {
        // Auto-stop for the active local task is cancelled before the live-state finalize, which
        // receives an empty callback.
        var taskId = _live.GetActiveLocalTaskId();
        if (!string.IsNullOrWhiteSpace(taskId))
        {
            _autoStop.CancelForTask(taskId);
        }

        _live.FinalizeLocalTask(() => { });
    }

    /// <summary>本机接收状态（运行时为准）。</summary>
    public LocalPlaybackSnapshot GetLocalPlaybackSnapshot()
    {
        // Built straight from the relay's runtime flags, with no status sync.
        return new LocalPlaybackSnapshot(
            _loopbackRelay.IsRelaying,
            _loopbackRelay.IsPaused,
            _loopbackRelay.IsSilent,
            _loopbackRelay.IsFollowing,
            _loopbackRelay.IsCallActive);
    }

    public Task PauseLocalRelayAsync(CancellationToken cancellationToken = default) =>
        _loopbackRelay.PauseAsync(cancellationToken);

    public Task ResumeLocalRelayAsync(CancellationToken cancellationToken = default) =>
        _loopbackRelay.ResumeAsync(cancellationToken);

    public void SetLocalRelayVolume(int volume) => _loopbackRelay.SetVolume(volume);

    private static bool IsEmergencyShout(BroadcastTaskRecord task) =>
        string.Equals(task.Category, "emergency", StringComparison.OrdinalIgnoreCase)
        && string.Equals(task.EmergencyType, "shout", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Category match is case-insensitive: "emergency" gives Emergency, "scheduled" gives
    /// ScheduledPlan, and any other value, such as "local" or empty, gives Manual.
    /// </summary>
    private static BroadcastKind PlayKindFor(BroadcastTaskRecord task)
    {
        if (string.Equals(task.Category, "emergency", StringComparison.OrdinalIgnoreCase))
        {
            return BroadcastKind.Emergency;
        }

        if (string.Equals(task.Category, "scheduled", StringComparison.OrdinalIgnoreCase))
        {
            return BroadcastKind.ScheduledPlan;
        }

        return BroadcastKind.Manual;
    }

    private void RecordPlay(BroadcastTaskRecord task, BroadcastStartResult result)
    {
        // The source name is looked up only when the task names a source, and an unknown id leaves
        // it null.
        var sourceName = string.IsNullOrWhiteSpace(task.SourceId) ? null : _sources.GetById(task.SourceId)?.Name;
        var trigger = BroadcastRecordFactory.TriggerForTask(task, false);
        // The failure message is kept only when the start failed; a started play records no
        // message.
        var message = result.Started ? null : result.Message;
        var record = BroadcastRecordFactory.FromTask(
            task, trigger, BroadcastRecordFactory.ResultOf(result), sourceName, message);
        if (result.Started) _records.Begin(record);
        else _records.Append(record);
    }

    private void RecordLocal(BroadcastTaskRecord task, BroadcastStartResult result)
    {
        var message = result.Started ? null : result.Message;
        // Local records use the fixed trigger "local" and never carry a source name.
        var record = BroadcastRecordFactory.FromTask(
            task, "local", BroadcastRecordFactory.ResultOf(result), sourceName: null, message: message);
        if (result.Started) _records.Begin(record);
        else _records.Append(record);
    }

    private void RecordManualApiPlayback(string sourceId, int terminalCount, BroadcastStartResult result)
    {
        var source = _sources.GetById(sourceId);
        // An unknown source id writes no record at all, even for a failed start.
        if (source is null) return;

        // Any non-music source is recorded under the "scheduled" category.
        var category = source.SourceType == SourceType.Music
            ? "music"
            : "scheduled";

        var record = new BroadcastPlaybackRecord
        {
            TaskName = source.Name,
            Category = category,
            Trigger = "manual",
            SourceId = source.Id,
            SourceName = source.Name,
            TerminalCount = terminalCount,
            Priority = BroadcastPriorityPolicy.Default,
            Result = BroadcastRecordFactory.ResultOf(result),
            Message = result.Started ? null : result.Message,
        };

        if (result.Started) _records.Begin(record);
        else _records.Append(record);
    }

    /// <summary>
    /// For each distinct id, a coordinator session takes precedence; a session that only playback
    /// knows about is stopped on playback directly, and auto-stop is cancelled before either stop.
    /// </summary>
    public async Task StopTasksAsync(IReadOnlyList<string> taskIds, CancellationToken cancellationToken = default)
    {
        foreach (var taskId in DistinctTaskIds(taskIds))
        {
            var playbackActive = _playback.HasSession(taskId) || _playback.IsSessionMediaActive(taskId);

            if (_coordinator.IsSessionActive(taskId))
            {
                CancelAutoStopForTask(taskId);
                await _coordinator.StopSessionAsync(taskId, cancellationToken, true).ConfigureAwait(false);
            }
            else if (playbackActive)
            {
                CancelAutoStopForTask(taskId);
                await _playback.StopSessionAsync(taskId, cancellationToken).ConfigureAwait(false);
            }

            // Finalizing depends on the persisted status or liveness rather than on whether a
            // session was stopped, so a task left "running" or "preempted" with no session is
            // still finalized.
            var task = _tasks.GetById(taskId);
            if (task is not null
                && (string.Equals(task.Status, "running", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(task.Status, "preempted", StringComparison.OrdinalIgnoreCase)
                    || IsTaskLive(taskId)))
            {
                FinalizeTask(taskId);
            }
        }

        // One status sync after the loop instead of one per task.
        SyncRuntimeStatus();
    }

    public async Task PauseTasksAsync(IReadOnlyList<string> taskIds, CancellationToken cancellationToken = default)
    {
        foreach (var taskId in DistinctTaskIds(taskIds))
        {
            // Only coordinator-active sessions that are not already paused are touched; other ids
            // are skipped without error.
            if (_coordinator.IsSessionActive(taskId) && !_playback.IsSessionPaused(taskId))
            {
                // The auto-stop timer is parked before pausing so the task's remaining time does
                // not run down while paused.
                ParkAutoStopForPause(taskId);
                await _playback.PauseSessionAsync(taskId, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task ResumeTasksAsync(IReadOnlyList<string> taskIds, CancellationToken cancellationToken = default)
    {
        foreach (var taskId in DistinctTaskIds(taskIds))
        {
            if (_coordinator.IsSessionActive(taskId) && _playback.IsSessionPaused(taskId))
            {
                // Resume comes before restoring auto-stop, the reverse of the pause order, so the
                // timer restarts only once audio plays again.
                await _playback.ResumeSessionAsync(taskId, cancellationToken).ConfigureAwait(false);
                RestoreAutoStopAfterResume(taskId);
            }
        }
    }

    /// <summary>
    /// Blank ids are dropped and the rest trimmed and deduplicated with ordinal comparison, so ["
    /// a", "a", "", "b"] becomes ["a", "b"].
    /// </summary>
    private static IEnumerable<string> DistinctTaskIds(IReadOnlyList<string> taskIds) =>
        taskIds.Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal);

    public async Task<BroadcastStartResult> StartWebShoutSessionAsync(
        WebShoutSessionRequest request,
        CancellationToken cancellationToken = default)
    {
        // The bound task is null for listen-only requests or when no task id is given, so such
        // shouts never mark or finalize a task.
        var task = string.IsNullOrWhiteSpace(request.TaskId) ? null : _tasks.GetById(request.TaskId);
        var priority = ResolveWebShoutPriority(task, request.PriorityOverride);
        var boundTaskId = request.ListenOnly || string.IsNullOrWhiteSpace(request.TaskId)
            ? null
            : request.TaskId.Trim();

        // For a local task the label is "本机播放：" plus the request's task name, else the task name,
        // else "本机"; otherwise the request label, or a listen or shout default.
        var label = string.Equals(task?.Category, "local", StringComparison.OrdinalIgnoreCase)
            ? $"本机播放：{(string.IsNullOrWhiteSpace(request.TaskName) ? task?.Name : request.TaskName) ?? "本机"}"
            : request.Label ?? (request.ListenOnly ? "监听" : "实时喊话");

        var start = await StartWebShoutAsync(
            request.TerminalIds, label, priority, boundTaskId, request.ListenOnly, cancellationToken).ConfigureAwait(false);

        // Task volume is pushed and applied only for a started, non-listen shout tied to an
        // existing task.
        if (start.Started && task is not null && !request.ListenOnly)
        {
            SchedulePushTaskVolume(task);
            ApplyTaskPlaybackVolume(task);
        }

        // The shout is recorded regardless of outcome, using the priority resolved above.
        RecordWebShout(request, task, priority, start);
        return start;
    }

    public async Task StopWebShoutAsync(string? recordStopMessage = null, CancellationToken cancellationToken = default)
    {
        // The active record is closed before stopping, with the caller's message or the default
        // stop text.
        _records.CompleteActive("stopped", recordStopMessage ?? "已停止");
        await StopWebShoutCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task PauseGlobalFilePlaybackAsync(CancellationToken cancellationToken = default)
    {
        // After pausing all playback, live tasks are paused one by one so their auto-stop timers
        // are parked; with no live task the auto-stop service is notified directly instead.
        await _playback.PauseAsync(cancellationToken).ConfigureAwait(false);

        var taskIds = GetLiveTaskIds();
        if (taskIds.Count > 0)
        {
            await PauseTasksAsync(taskIds, cancellationToken).ConfigureAwait(false);
            return;
        }

        NotifyPlaybackPaused();
    }

    public async Task ResumeGlobalFilePlaybackAsync(CancellationToken cancellationToken = default)
    {
        await _playback.ResumeAsync(cancellationToken).ConfigureAwait(false);

        var taskIds = GetLiveTaskIds();
        if (taskIds.Count == 0)
        {
            NotifyPlaybackResumed();
            return;
        }

        // Only live tasks whose sessions report paused are resumed, so tasks never paused
        // individually keep their auto-stop state untouched.
        var pausedIds = taskIds.Where(id => _playback.IsSessionPaused(id)).ToArray();
        if (pausedIds.Length > 0)
        {
            await ResumeTasksAsync(pausedIds, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An emergency task always gets emergency priority and ignores the override; otherwise the
    /// override wins, then the task priority, then the category default, with "shout" assumed when
    /// there is no task.
    /// </summary>
    private static int ResolveWebShoutPriority(BroadcastTaskRecord? task, int? priorityOverride)
    {
        if (string.Equals(task?.Category, "emergency", StringComparison.OrdinalIgnoreCase))
        {
            return BroadcastPriorityPolicy.EmergencyTask;
        }

        return priorityOverride ?? task?.Priority
            ?? BroadcastPriorityPolicy.DefaultForCategory(task?.Category ?? "shout");
    }

    private void RecordWebShout(WebShoutSessionRequest request, BroadcastTaskRecord? task, int priority, BroadcastStartResult start)
    {
        var category = task?.Category ?? "shout";
        // The category is trimmed and lowered before matching, so " Local " gives trigger "local";
        // any category other than emergency or local, such as "scheduled", records as "shout".
        var trigger = category.Trim().ToLowerInvariant() switch
        {
            "emergency" => "emergency",
            "local" => "local",
            _ => "shout"
        };

        // Request values take precedence over the task's id and name.
        var record = BroadcastRecordFactory.FromShout(
            taskId: request.TaskId ?? task?.Id,
            taskName: request.TaskName ?? task?.Name,
            category: category,
            trigger: trigger,
            terminalCount: request.TerminalIds.Count,
            priority: priority,
            result: BroadcastRecordFactory.ResultOf(start),
            message: start.Started ? null : start.Message);

        if (start.Started)
        {
            _records.Begin(record);
        }
        else
        {
            _records.Append(record);
        }
    }

    public void SyncRuntimeStatus() =>
        _live.SyncRuntimeStatus(_autoStop.ReconcilePreemptAutoStop, ReconcileLocalFollowSession);
    public bool IsTaskLive(string taskId) => _live.IsTaskLive(taskId);

    public string ResolvePersistedStatus(string taskId, string requested) =>
        _live.ResolvePersistedStatus(taskId, requested);

    public void NotifyWebShoutStopped()
    {
        // The live service gets an empty callback, then a full sync runs.
        _live.NotifyWebShoutStopped(() => { });
        SyncRuntimeStatus();
    }

    public void NotifyPlaybackPaused() => _autoStop.NotifyPlaybackPaused();

    public void NotifyPlaybackResumed() => _autoStop.NotifyPlaybackResumed();

    private void MarkRunning(string taskId) => _live.MarkRunning(taskId);

    private void CancelAllAutoStopTimers() => _lifecycle.CancelAllAutoStop();

    private void CancelAutoStopForTask(string taskId) => _lifecycle.CancelAutoStopForTask(taskId);

    private void ParkAutoStopForPause(string taskId)
    {
        _autoStop.ParkForPause(taskId, false);
    }

    private void RestoreAutoStopAfterResume(string taskId)
    {
        _autoStop.RestoreAfterResume(taskId);
    }

    /// <summary>
    /// After reconciling the follow end, the local task is finalized unless live state says it
    /// should be kept.
    /// </summary>
    private void ReconcileLocalFollowSession()
    {
        _live.ReconcileLocalFollowEnded();
        if (!_live.ShouldKeepLocalSession())
        {
            FinalizeLocalTask();
        }
    }

    /// <summary>
    /// Collects terminals held by the task's own session plus, when the task is bound to the
    /// "__shout__" session, those held by that shout.
    /// </summary>
    private HashSet<string> GetActivelyHeldTerminalIdsForTask(string taskId)
    {
        var held = new HashSet<string>(_coordinator.GetActivelyHeldTerminalIdsForSession(taskId), StringComparer.Ordinal);
        if (string.Equals(_coordinator.GetBoundTaskId("__shout__"), taskId, StringComparison.Ordinal))
        {
            foreach (var id in _coordinator.GetActivelyHeldTerminalIdsForSession("__shout__"))
            {
                held.Add(id);
            }
        }

        return held;
    }

    /// <summary>
    /// Limits a push to terminals in the task's own target list, trimmed and deduplicated; a live
    /// task keeps only terminals it or its bound shout holds, while an idle task keeps only those
    /// no session holds.
    /// </summary>
    private string[] ScopeDeviceVolumePushTerminalIds(BroadcastTaskRecord task, string[] terminalIds)
    {
        if (terminalIds.Length == 0)
        {
            return [];
        }

        var taskTerminalSet = task.TerminalIds.ToHashSet(StringComparer.Ordinal);
        var scoped = terminalIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && taskTerminalSet.Contains(id.Trim()))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (scoped.Length == 0)
        {
            return [];
        }

        // Example: targets {A, B, C} and request [A, " B", D] scope to [A, B]; if live and holding
        // only B the result is [B], and if idle with A held elsewhere it is also [B].
        if (_live.IsTaskLive(task.Id))
        {
            var held = GetActivelyHeldTerminalIdsForTask(task.Id);
            return scoped.Where(held.Contains).ToArray();
        }

        var occupied = _coordinator.GetActivelyHeldTerminalIds().ToHashSet(StringComparer.Ordinal);
        return scoped.Where(id => !occupied.Contains(id)).ToArray();
    }

    /// <summary>
    /// Hotspot+MCAST：在音频开播前为会话写好通知音量与优先级。
    /// </summary>
    public void PrepareHotspotNotifyVolume(BroadcastTaskRecord task)
    {
        // Outside hotspot multicast mode nothing is prepared, and volume reaches devices through
        // the later push instead.
        if (!_useHotspotMcastDeviceVolume())
        {
            return;
        }

        _playback.SetHotspotNotifyPhoneVolume(task.Id, task.Volume);
        _playback.SetHotspotNotifyPriority(task.Id, task.Priority);
    }

    public void PrepareHotspotNotifyPriority(string sessionId, int renlelinPriority)
    {
        // Blank session ids are ignored; otherwise the id is trimmed before the priority is set.
        if (!_useHotspotMcastDeviceVolume() || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        _playback.SetHotspotNotifyPriority(sessionId.Trim(), renlelinPriority);
    }

    /// <summary>
    /// Sets the task volume on up to three local outputs independently: its playback session, the
    /// loopback relay when it is the live active local task, and capture when it is bound to the
    /// "__shout__" session while capturing.
    /// </summary>
    public void ApplyTaskPlaybackVolume(BroadcastTaskRecord task)
    {
        var sessionId = task.Id;

        if (_playback.HasSession(sessionId) || _playback.IsSessionMediaActive(sessionId))
        {
            _playback.SetSessionOutputLevel(sessionId, task.Volume);
        }

        if (_live.IsTaskLive(task.Id)
            && string.Equals(_live.GetActiveLocalTaskId(), task.Id, StringComparison.Ordinal))
        {
            _loopbackRelay.SetVolume(task.Volume);
        }

        if (string.Equals(_coordinator.GetBoundTaskId("__shout__"), task.Id, StringComparison.Ordinal)
            && _capture.IsCapturing)
        {
            _capture.SetOutputLevel(task.Volume);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the device push it schedules runs in the
    /// background.
    /// </summary>
    public Task PushVolumeForTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        var task = _tasks.GetById(taskId);
        if (task is null)
        {
            return Task.CompletedTask;
        }

        ApplyTaskPlaybackVolume(task);
        ScheduleDeviceVolumePush(task.Id, task.TerminalIds.ToArray(), task.Volume);

        return Task.CompletedTask;
    }

    public void SchedulePushTaskVolume(BroadcastTaskRecord task)
    {
        // Passes every task terminal; ScheduleDeviceVolumePush does the scoping.
        ScheduleDeviceVolumePush(task.Id, task.TerminalIds.ToArray(), task.Volume);
    }

    /// <summary>会话开播后下发任务音量（建立 SIP 后的补做），按该任务目标终端筛选。</summary>
    public void SchedulePushTaskVolumeForTerminals(BroadcastTaskRecord task, IReadOnlyList<string> terminalIds)
    {
        // An empty list or one with no terminal from the task's targets returns without applying
        // anything.
        if (terminalIds.Count == 0)
        {
            return;
        }

        var taskTerminalSet = task.TerminalIds.ToHashSet(StringComparer.Ordinal);
        var scoped = terminalIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && taskTerminalSet.Contains(id.Trim()))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (scoped.Length == 0)
        {
            return;
        }

        // The device push is scheduled before local outputs are adjusted; the scoped list is
        // filtered again downstream by holding.
        ScheduleDeviceVolumePush(task.Id, scoped, task.Volume);
        ApplyTaskPlaybackVolume(task);
    }

    /// <summary>抢占恢复后补推任务的目标终端音量（不含其它会话占线终端）。</summary>
    private void RestoreVolumeAfterPreemptResume(string sessionId, IReadOnlyList<string> terminalIds)
    {
        var task = _tasks.GetById(sessionId);
        if (task is null)
        {
            return;
        }

        // In hotspot mode the media layer restores volume when it restarts, so no device push is
        // scheduled here.
        if (_useHotspotMcastDeviceVolume())
        {
            SylaraDeviceWebLogger.Info(
                $"PushTaskVolume skip after preempt resume task={sessionId}: Hotspot 已由媒体层 START 恢复。");
            return;
        }

        SchedulePushTaskVolumeForTerminals(task, terminalIds);
    }

    private void ScheduleDeviceVolumePush(string taskId, string[] terminalIds, int volume)
    {
        // The task is re-read by id so a deleted task schedules nothing.
        var task = _tasks.GetById(taskId);
        if (task is null)
        {
            return;
        }

        // In hotspot mode an idle task gets no push; its volume is sent when the stream starts.
        if (_useHotspotMcastDeviceVolume() && !_live.IsTaskLive(taskId))
        {
            SylaraDeviceWebLogger.Info(
                $"PushTaskVolume deferred task={taskId} level={volume}: Hotspot 未播，音量已记入任务，开播时经 IBC_MC_START 下发。");
            return;
        }

        var scoped = ScopeDeviceVolumePushTerminalIds(task, terminalIds);
        if (scoped.Length == 0)
        {
            SylaraDeviceWebLogger.Info(
                $"PushTaskVolume skip task={taskId} level={volume}: 目标终端未由本任务占线或正被其它会话占用。");
            return;
        }

        // The snapshot fixes the scoped terminals now; the push runs on the thread pool and is not
        // awaited, so callers return without waiting for devices.
        var snapshot = new DeviceVolumePushSnapshot(taskId, scoped, volume);
        _ = Task.Run(() => PushDeviceVolumeAsync(snapshot, CancellationToken.None));
    }

    private async Task PushDeviceVolumeAsync(DeviceVolumePushSnapshot snapshot, CancellationToken cancellationToken)
    {
        // 每次推送读取当前任务音量，避免补推陈旧值。
        var volume = _tasks.GetById(snapshot.TaskId)?.Volume ?? snapshot.Volume;

        // Targets are resolved against current SIP registrations so terminals without a usable
        // address drop out.
        var targets = BroadcastTaskTargetTerminals.ResolveForVolumePush(
            _terminals, snapshot.TerminalIds, _getRegistrations());

        if (targets.Count == 0)
        {
            SylaraDeviceWebLogger.Warn(
                $"PushTaskVolume skip task={snapshot.TaskId} level={volume}: 无可用终端 IP（请配置终端 IP 或确保 SIP 已注册）。");
            return;
        }

        var useHotspot = _useHotspotMcastDeviceVolume();
        SylaraDeviceWebLogger.Info(
            $"PushTaskVolume start task={snapshot.TaskId} level={volume} hotspot={useHotspot} targets={targets.Count}");

        // Hotspot mode refreshes the multicast stream volume for the task as a whole; the resolved
        // targets only gate the call and feed the log line.
        if (useHotspot)
        {
            await _playback.TryRefreshHotspotMulticastVolumeAsync(snapshot.TaskId, volume, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Otherwise the hands-free level is pushed to each resolved target through device control.
        await BroadcastTaskVolumePush.PushHandFreeLevelAsync(
                _deviceControl, targets, volume, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Carries the task id, scoped terminals and the volume at scheduling time, which is used only
    /// if the task is gone by the time the push runs.
    /// </summary>
    private readonly record struct DeviceVolumePushSnapshot(string TaskId, string[] TerminalIds, int Volume);
}
