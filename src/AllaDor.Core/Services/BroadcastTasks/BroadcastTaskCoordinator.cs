/*
 * Decides which broadcast session owns each terminal. A start request first stops any session it
 * replaces. It then checks every session holding an overlapping terminal: sessions that
 * IncomingCanPreempt allows it to beat are suspended on those terminals, or stopped when no
 * transition applies, and the rest keep their terminals. After any stop, failure or natural end, a
 * resume pass hands terminals nobody holds back to the strongest preempted session. _gate
 * serialises starts, stops and resume passes, while _sync guards the session table for short reads
 * from any thread.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>
/// 播出通道协调：在播会话表、按优先级抢占重叠终端（挂起低层会话）、
/// 高层结束后把空出的终端交还给被抢占会话中优先级最高者。
/// </summary>
public sealed class BroadcastTaskCoordinator : IBroadcastTaskCoordinator
{
    /// <summary>
    /// Fixed Id for the capture session. A new capture start therefore always replaces the previous
    /// one, and StopMediaAsync uses this Id to recognise capture when the backend is unknown.
    /// </summary>
    private const string ShoutSessionId = "__shout__";

    private readonly IPlaybackService _playback;
    private readonly ICaptureService _capture;
    private readonly ILoopbackRelayService _loopback;
    /// <summary>
    /// Guards _sessions and each session's TerminalIds and Preempted in short synchronous sections.
    /// It is never held across an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Lets only one asynchronous start, stop or resume pass run at a time, so preemption and
    /// resume plans see a table that no other pass is changing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Increases on every table or occupancy change, is read with Interlocked, and is exposed as
    /// OccupancyRevision.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Start counter. Each registered session gets the next value, and resume passes and Dominant
    /// use it to break priority ties in favour of the later start.
    /// </summary>
    private long _order;

    public BroadcastTaskCoordinator(IPlaybackService playback, ICaptureService capture, ILoopbackRelayService loopback)
    {
        _playback = playback;
        _capture = capture;
        _loopback = loopback;
        // Only file playback reports natural ends here. Relay and capture sessions leave the table
        // through stops, replacement or PruneStaleSessions.
        _playback.SessionEnded += OnPlaybackSessionEnded;
    }

    /// <inheritdoc />
    public event Action? StateChanged;

    /// <inheritdoc />
    public event Action<string, IReadOnlyList<string>>? PreemptedSessionTerminalsRestored;

    public bool IsBusy
    {
        // Counts every registered session, including fully preempted ones, so the coordinator
        // stays busy while a suspended session waits to resume.
        get { lock (_sync) return _sessions.Count > 0; }
    }

    /// <summary>
    /// Dominant puts sessions with no preempted terminal first, then orders by highest priority,
    /// then by latest start.
    /// </summary>
    public BroadcastKind? CurrentKind => Dominant()?.Kind;

    public string? CurrentLabel => Dominant()?.Label;

    public long OccupancyRevision => Interlocked.Read(ref _revision);

    public bool IsSessionActive(string sessionId)
    {
        // A session whose terminals are all preempted is still registered but is not reported as
        // active.
        lock (_sync) return Find(sessionId)?.Held.Any() == true;
    }

    public bool IsSessionAwaitingPreemptResume(string sessionId) => Find(sessionId) is { Preempted.Count: > 0 };

    public string? GetBoundTaskId(string sessionId) => Find(sessionId)?.BoundTaskId;

    public IReadOnlyList<string> GetActivelyHeldTerminalIds()
    {
        lock (_sync) return _sessions.Values.SelectMany(s => s.Held).Distinct(StringComparer.Ordinal).ToArray();
    }

    public IReadOnlyList<string> GetActivelyHeldTerminalIdsForSession(string sessionId)
    {
        lock (_sync) return Find(sessionId)?.Held.ToArray() ?? [];
    }

    /// <summary>移除媒体层已不存在的会话（含过期的抢占标记），并把空出的终端交还低层。</summary>
    public void PruneStaleSessions()
    {
        // Liveness is checked outside the lock because IsMediaAlive calls into the media services.
        var stale = Snapshot().Where(s => !IsMediaAlive(s)).ToList();
        lock (_sync)
        {
            // Skips entries that were replaced under the same Id after the snapshot, so a session
            // reopened in the meantime is not removed.
            stale.RemoveAll(s => _sessions.GetValueOrDefault(s.Id) != s);
            stale.ForEach(s => _sessions.Remove(s.Id));
        }

        if (stale.Count == 0)
            return;

        // The revision is bumped here because entries were removed directly rather than through
        // Remove.
        Interlocked.Increment(ref _revision);
        foreach (var session in stale.Where(s => s.Preempted.Count > 0))
        {
            BroadcastTaskRuntimeLog.StalePreemptHoldCleared(session.Id, session.Preempted.Count);
        }

        Changed();
        // One background pass reclaims every freed terminal; the Id is passed only for logging.
        // The pass runs detached because this method is synchronous and does not hold _gate.
        _ = ResumeInBackgroundAsync(stale[0].Id);
    }

    /// <summary>
    /// File sessions get their priority from BroadcastPriorityPolicy.Effective, which also takes
    /// the kind. Relay and capture sessions only use Clamp.
    /// </summary>
    public Task<BroadcastStartResult> TryStartPlaybackAsync(
        BroadcastKind kind,
        AudioSource source,
        IReadOnlyList<string> terminalIds,
        string label,
        int priority,
        string sessionId,
        bool loop = false,
        CancellationToken cancellationToken = default) =>
        TryStartAsync(
            new Session(sessionId.Trim(), kind, BroadcastPriorityPolicy.Effective(kind, priority), label, MediaBackend.File),
            terminalIds,
            targets => _playback.StartAsync(source, targets, sessionId.Trim(), loop, cancellationToken),
            cancellationToken);

    /// <summary>
    /// The task Id doubles as the session Id. Because loopback is single-instance, starting any
    /// relay replaces the previous relay session.
    /// </summary>
    public Task<BroadcastStartResult> TryStartLocalRelayAsync(
        string taskId,
        IReadOnlyList<string> terminalIds,
        string label,
        int priority,
        bool followMode,
        CancellationToken cancellationToken = default) =>
        TryStartAsync(
            new Session(taskId.Trim(), BroadcastKind.Local, BroadcastPriorityPolicy.Clamp(priority), label, MediaBackend.Loopback),
            terminalIds,
            targets => _loopback.StartTaskRelayAsync(taskId.Trim(), targets, followMode, cancellationToken),
            cancellationToken);

    /// <summary>调度台喊话 / 监听：内建 <c>__shout__</c> 采集会话，可绑定任务。</summary>
    public Task<BroadcastStartResult> TryStartCaptureAsync(
        IReadOnlyList<string> terminalIds,
        string label,
        int priority,
        string? boundTaskId,
        CancellationToken cancellationToken = default) =>
        TryStartAsync(
            new Session(ShoutSessionId, BroadcastKind.Shout, BroadcastPriorityPolicy.Clamp(priority), label, MediaBackend.Capture)
            {
                BoundTaskId = boundTaskId
            },
            terminalIds,
            targets => _capture.StartAsync(targets, cancellationToken),
            cancellationToken);

    /// <summary>
    /// The entry is removed before the media stops, so a SessionEnded raised during the stop finds
    /// nothing to act on. An unregistered Id still stops matching media, because StopMediaAsync
    /// then infers the backend.
    /// </summary>
    public async Task StopSessionAsync(string sessionId, CancellationToken cancellationToken = default, bool resumeLowerLayers = true)
    {
        var id = sessionId.Trim();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = Remove(id);
            BroadcastTaskRuntimeLog.StopSession(id, resumeLowerLayers);
            await StopMediaAsync(id, session?.Media, cancellationToken).ConfigureAwait(false);
            if (resumeLowerLayers)
            {
                await ResumeFreedTerminalsAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        // StateChanged is raised only after _gate is released, so handlers may call back into the
        // coordinator without waiting on this call.
        Changed();
    }

    public async Task StopAllSessionsAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Session[] all;
            lock (_sync)
            {
                all = _sessions.Values.ToArray();
                // The table is cleared first, so no resume pass runs; preempted sessions are
                // stopped along with the rest.
                _sessions.Clear();
            }

            foreach (var session in all)
            {
                BroadcastTaskRuntimeLog.StopSession(session.Id, false);
                await StopMediaAsync(session.Id, session.Media, cancellationToken).ConfigureAwait(false);
            }

            // A final stop covers playback that is still playing or paused after all tracked
            // sessions have been stopped.
            if (_playback.IsPlaying || _playback.IsPaused)
                await _playback.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        Changed();
    }

    private async Task<BroadcastStartResult> TryStartAsync(
        Session incoming,
        IReadOnlyList<string> terminalIds,
        Func<IReadOnlyList<string>, Task> startMedia,
        CancellationToken cancellationToken)
    {
        // Blank Ids are dropped and the rest are trimmed and de-duplicated; for example, [" t1",
        // "t1", ""] becomes ["t1"].
        var requested = terminalIds.Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (requested.Length == 0)
            return BroadcastStartResult.Failed("请至少选择一个终端。");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // 同一会话重开，或单实例后端（本机转播 / 喊话）换会话：先停旧会话。
            var replaced = Snapshot().Where(s => s.Id == incoming.Id
                    || (incoming.Media != MediaBackend.File && s.Media == incoming.Media))
                .ToArray();
            // Replaced sessions are removed without any preempt handling. Terminals they freed are
            // handed back only by the resume pass after a denial or a start.
            foreach (var old in replaced)
            {
                Remove(old.Id);
                await StopMediaAsync(old.Id, old.Media, cancellationToken).ConfigureAwait(false);
            }

            // Sessions are visited from highest priority down, and the first one that cannot be
            // preempted is named as the blocker in a denial.
            var victims = new List<(Session Victim, string[] Overlap)>();
            var blocked = new HashSet<string>(StringComparer.Ordinal);
            Session? blocker = null;
            foreach (var other in Snapshot().OrderByDescending(s => s.Priority))
            {
                // Only Held terminals count. A terminal a session has already lost to preemption
                // neither blocks the request nor is preempted again.
                var overlap = other.Held.Intersect(requested, StringComparer.Ordinal).ToArray();
                if (overlap.Length == 0)
                    continue;
                if (BroadcastPriorityPolicy.IncomingCanPreempt(incoming.Priority, other.Priority))
                {
                    victims.Add((other, overlap));
                }
                else
                {
                    blocked.UnionWith(overlap);
                    blocker ??= other;
                }
            }

            // Worked case: a request for t1, t2 and t3, where an unbeatable session holds t2 and a
            // beatable one holds t3, gives targets t1 and t3. The weaker session is suspended on
            // t3 and t2 is skipped.
            var targets = requested.Where(id => !blocked.Contains(id)).ToArray();
            if (targets.Length == 0)
            {
                // If this start replaced a session but can take nothing, the replaced session's
                // terminals are still handed back before the denial.
                if (replaced.Length > 0)
                    await ResumeFreedTerminalsAsync(cancellationToken).ConfigureAwait(false);
                // blocker is set here, because an empty targets list means every requested
                // terminal was added to blocked along with its blocker.
                return BroadcastStartResult.Denied(blocker!.Kind, $"终端正被更高或同等优先级的广播占用：{blocker.Label}");
            }

            // Victims are suspended before the new media starts. If the start then fails, the
            // resume pass below returns their terminals, because incoming was never registered.
            await PreemptAsync(incoming, victims, cancellationToken).ConfigureAwait(false);
            try
            {
                await startMedia(targets).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await ResumeFreedTerminalsAsync(CancellationToken.None).ConfigureAwait(false);
                // Only a cancellation from the caller's own token is rethrown. Any other
                // exception, including a cancellation from elsewhere, becomes a failed result.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                    throw;
                return BroadcastStartResult.Failed(ex.Message);
            }

            // A session is registered only after its media has started, and it holds only the
            // targets that were not blocked.
            incoming.TerminalIds = targets;
            lock (_sync)
            {
                incoming.Order = ++_order;
                _sessions[incoming.Id] = incoming;
            }

            Interlocked.Increment(ref _revision);
            BroadcastTaskRuntimeLog.PlaybackStart(incoming.Id, incoming.Kind, incoming.Priority, targets.Length, victims.Count);
            BroadcastTaskRuntimeLog.DominantAudibleSnapshot(
                incoming.Id, blocker is null, blocker is null ? null : $"{blocker.Id} priority={blocker.Priority} terminals={blocked.Count}");
            // Also runs on success, to give back terminals freed by replaced sessions that the new
            // session did not request.
            await ResumeFreedTerminalsAsync(cancellationToken).ConfigureAwait(false);
            return BroadcastStartResult.Ok("已开始：" + incoming.Label, incoming.Id);
        }
        finally
        {
            _gate.Release();
            // Raised on every outcome, including denial and failure, after the gate has been
            // released.
            Changed();
        }
    }

    /// <summary>挂起重叠终端上的低优先级会话；采集类会话无法挂起，直接停止。</summary>
    private async Task PreemptAsync(
        Session incoming,
        List<(Session Victim, string[] Overlap)> victims,
        CancellationToken cancellationToken)
    {
        if (victims.Count == 0)
            return;

        // On the incoming side, only one distinction matters: multicast for file sessions, SIP for
        // relay and capture.
        var incomingBackend = incoming.Media == MediaBackend.File ? BroadcastMediaBackend.Multicast : BroadcastMediaBackend.Sip;
        foreach (var (victim, overlap) in victims)
        {
            var victimBackend = victim.Media switch
            {
                MediaBackend.File => BroadcastMediaBackend.Multicast,
                MediaBackend.Loopback => BroadcastMediaBackend.Loopback,
                _ => BroadcastMediaBackend.ClientCapture
            };
            // The transition depends on the victim's backend, its hold kind as reported by the
            // playback service, and the incoming backend. None means no suspension applies, so the
            // victim is removed and stopped outright.
            var transition = BroadcastMediaTransition.Resolve(
                victimBackend, _playback.GetSessionPreemptHoldKind(victim.Id), incomingBackend);
            if (transition == BroadcastMediaTransitionKind.None)
            {
                BroadcastTaskRuntimeLog.PreemptForceStop(incoming.Id, victim.Id);
                Remove(victim.Id);
                await StopMediaAsync(victim.Id, victim.Media, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Vacating the SIP dialog is requested whenever the newcomer is SIP-based, whatever
            // the victim's backend.
            var sipVacate = incomingBackend == BroadcastMediaBackend.Sip;
            if (victim.Media == MediaBackend.Loopback)
                await _loopback.SuspendSessionForPreemptionAsync(victim.Id, overlap, cancellationToken, sipVacate).ConfigureAwait(false);
            else
                await _playback.SuspendSessionForPreemptionAsync(victim.Id, overlap, cancellationToken, sipVacate).ConfigureAwait(false);

            lock (_sync)
            {
                // Preempted accumulates: a session beaten by two newcomers on different terminals
                // keeps both sets until each is handed back. Those terminals drop out of Held
                // straight away.
                victim.Preempted.UnionWith(overlap);
            }

            BroadcastTaskRuntimeLog.PreemptSuspendDetail(
                incoming.Id, incoming.Kind, incoming.Priority, victim.Id, victim.Kind, victim.Priority, overlap);
        }

        BroadcastTaskRuntimeLog.PreemptSuspend(
            incoming.Id, incoming.Priority, victims.Select(v => v.Victim.Id).ToArray());
    }

    /// <summary>
    /// 恢复栈：无人占用的被抢占终端交给其上优先级最高（同级取后开播）的被抢占会话。
    /// </summary>
    private async Task ResumeFreedTerminalsAsync(CancellationToken cancellationToken)
    {
        List<(Session Session, string[] Terminals)> plan;
        lock (_sync)
        {
            // Terminals actively held by any session. A preempted terminal that someone still
            // holds stays with that holder.
            var held = _sessions.Values.SelectMany(s => s.Held).ToHashSet(StringComparer.Ordinal);
            // For each free preempted terminal, the claiming session with the highest priority
            // wins, with ties going to the larger Order. Winners are grouped per session, and the
            // groups are handled from highest priority down. Example: A (30) and B (50) are both
            // preempted on t1 and A alone on t2, with nothing held; B gets [t1], A gets [t2], and
            // B is reconnected first.
            plan = _sessions.Values
                .SelectMany(s => s.Preempted.Where(t => !held.Contains(t)).Select(t => (Session: s, Terminal: t)))
                .GroupBy(p => p.Terminal, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(p => p.Session.Priority).ThenByDescending(p => p.Session.Order).First())
                .GroupBy(p => p.Session)
                .Select(g => (g.Key, g.Select(p => p.Terminal).ToArray()))
                .OrderByDescending(p => p.Key.Priority)
                .ToList();
        }

        // The plan is fixed under the lock. Reconnects then run without _sync; callers hold _gate,
        // which keeps starts and stops out.
        foreach (var (session, terminals) in plan)
        {
            BroadcastTaskRuntimeLog.PreemptResumePlan(plan.Count, session.Id, session.Priority, terminals);
            var ok = session.Media == MediaBackend.Loopback
                ? await _loopback.TryReconnectPreemptedSessionAsync(session.Id, terminals, cancellationToken).ConfigureAwait(false)
                : await _playback.TryReconnectPreemptedSessionAsync(session.Id, terminals, cancellationToken).ConfigureAwait(false);
            BroadcastTaskRuntimeLog.PreemptResumeResult(session.Id, ok);
            lock (_sync)
            {
                // Terminals leave Preempted whether or not the reconnect worked. On failure they
                // are also dropped from TerminalIds and are never retried.
                session.Preempted.ExceptWith(terminals);
                if (!ok)
                    session.TerminalIds = session.TerminalIds.Except(terminals, StringComparer.Ordinal).ToArray();
            }

            Interlocked.Increment(ref _revision);
            if (ok)
            {
                BroadcastTaskRuntimeLog.PreemptTerminalsRestored(session.Id, terminals);
                PreemptedSessionTerminalsRestored?.Invoke(session.Id, terminals);
            }
            else if (session.TerminalIds.Length == 0)
            {
                Remove(session.Id);
                await StopMediaAsync(session.Id, session.Media, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs on the playback service's event without taking _gate, so it only edits the table and
    /// leaves the resume pass to a background task.
    /// </summary>
    private void OnPlaybackSessionEnded(string sessionId)
    {
        var id = sessionId.Trim();
        var session = Find(id);
        // 媒体层先注销再通知；同 Id 仍在册说明是已重开会话收到旧实例的迟到通知。
        if (session is null || session.Media != MediaBackend.File || _playback.HasSession(id))
            return;

        // 挂起期间媒体层不会自然播完（暂停泵送 / SIP 保持），此时的结束通知不注销会话。
        var keep = session.Preempted.Count > 0
                   && _playback.IsSessionPreemptSuspended(id)
                   && !MulticastPreemptMediaPolicy.AllowEofWhileHeld(_playback.GetSessionPreemptHoldKind(id));
        // With DualStreamHold the pump keeps running, so an end notice during the hold is real and
        // the session is removed. Any other hold kind keeps the entry.
        BroadcastTaskRuntimeLog.PlaybackSessionEnded(id, keep, session.Preempted.Count);
        if (keep)
            return;

        Remove(id);
        Changed();
        _ = ResumeInBackgroundAsync(id);
    }

    private async Task ResumeInBackgroundAsync(string endedSessionId)
    {
        // Waits on the gate without a token, so the pass cannot be cancelled. Failures are logged
        // rather than thrown because nobody awaits this task.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            BroadcastTaskRuntimeLog.ResumeStackAfterEnd(endedSessionId);
            await ResumeFreedTerminalsAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AllaDor.Contracts.Logging.RenlelinFileLog.Warn("Broadcast.Task", $"恢复栈失败 ended={endedSessionId}：{ex.Message}");
        }
        finally
        {
            _gate.Release();
        }

        Changed();
    }

    /// <summary>
    /// With a known backend, stops that backend. With none, infers capture from the shout Id, then
    /// loopback from an active relay session, and otherwise stops playback only if the playback
    /// service still knows the Id or its media is active.
    /// </summary>
    private Task StopMediaAsync(string sessionId, MediaBackend? media, CancellationToken cancellationToken)
    {
        if (media == MediaBackend.Capture || (media is null && sessionId == ShoutSessionId))
            return _capture.IsCapturing ? _capture.StopAsync(cancellationToken) : Task.CompletedTask;
        if (media == MediaBackend.Loopback || (media is null && _loopback.HasActiveSession(sessionId)))
            return _loopback.StopSessionAsync(sessionId, cancellationToken);
        return _playback.HasSession(sessionId) || _playback.IsSessionMediaActive(sessionId)
            ? _playback.StopSessionAsync(sessionId, cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// A file session that is suspended for preemption counts as alive even when HasSession is
    /// false.
    /// </summary>
    private bool IsMediaAlive(Session session) => session.Media switch
    {
        MediaBackend.Capture => _capture.IsCapturing,
        MediaBackend.Loopback => _loopback.HasActiveSession(session.Id),
        _ => _playback.HasSession(session.Id) || _playback.IsSessionPreemptSuspended(session.Id)
    };

    private Session? Dominant()
    {
        lock (_sync)
        {
            // false sorts before true, so sessions that have lost no terminal come ahead of
            // preempted ones.
            return _sessions.Values
                .OrderBy(s => s.Preempted.Count > 0)
                .ThenByDescending(s => s.Priority)
                .ThenByDescending(s => s.Order)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Ids are trimmed before lookup, matching how sessions are stored.
    /// </summary>
    private Session? Find(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return null;
        lock (_sync) return _sessions.GetValueOrDefault(sessionId.Trim());
    }

    private Session[] Snapshot()
    {
        lock (_sync) return _sessions.Values.ToArray();
    }

    /// <summary>
    /// Returns the removed session, or null if none; the revision moves only on an actual removal.
    /// </summary>
    private Session? Remove(string sessionId)
    {
        lock (_sync)
        {
            if (!_sessions.Remove(sessionId, out var session))
                return null;
            Interlocked.Increment(ref _revision);
            return session;
        }
    }

    private void Changed() => StateChanged?.Invoke();

    /// <summary>
    /// Which media service owns a session. Loopback and Capture are single-instance, so a new start
    /// on either replaces any session of the same backend.
    /// </summary>
    private enum MediaBackend
    {
        File,
        Loopback,
        Capture
    }

    /// <summary>
    /// Kind, priority and backend are fixed at creation. TerminalIds is set once the media starts
    /// and shrinks when a reconnect fails, while Preempted marks the subset currently given up.
    /// </summary>
    private sealed class Session(string id, BroadcastKind kind, int priority, string label, MediaBackend media)
    {
        public string Id { get; } = id;
        public BroadcastKind Kind { get; } = kind;
        public int Priority { get; } = priority;
        public string Label { get; } = label;
        public MediaBackend Media { get; } = media;
        public string? BoundTaskId { get; init; }
        public long Order { get; set; }
        public string[] TerminalIds { get; set; } = [];

        /// <summary>被更高优先级会话占去的终端。</summary>
        public HashSet<string> Preempted { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Recomputed on every read, so Preempted changes show up immediately.
        /// </summary>
        public IEnumerable<string> Held => TerminalIds.Where(id => !Preempted.Contains(id));
    }
}
