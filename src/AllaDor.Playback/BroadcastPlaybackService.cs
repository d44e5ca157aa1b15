/*
 * Plays local audio files to a set of terminals, preferring multicast RTP (plain or Hotspot
 * delivery) and falling back to SIP calls through the injected caller when routing fails and the
 * options allow it. Every playback is tracked under its trimmed session Id, in one dictionary for
 * SIP sessions and another for multicast sessions. A multicast session owns one fanout that pumps
 * the cached PCM to one or more legs, and an endpoint-owner map keeps two sessions off the same
 * host:port. Preemption suspend and resume, pause, source replacement and stop all branch on which
 * dictionary holds the Id. End-of-track and end-of-session signals from the fanout or the SIP
 * caller are raised as TrackEnded and SessionEnded.
 */
using System.Collections.Concurrent;
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;
using AllaDor.Playback.Hotspot;
using AllaDor.Sip;

namespace AllaDor.Playback;

/// <summary>
/// 播放列表音频播放编排：SIP/RTP 自 <c>Deps/ALLADOR</c> 引入，音频源为应用级播放列表。
/// </summary>
/// <remarks>
/// 应用内任务、`SourceId`、本地媒体目录为应用侧实现。
/// </remarks>
public sealed class BroadcastPlaybackService : IBroadcastFileMedia, IPlaybackService, IDisposable
{
    /// <summary>
    /// Log category shared by every info and warning line this class writes, so task-related
    /// entries can be filtered together.
    /// </summary>
    private const string BroadcastTaskLogCategory = "Broadcast.Task";

    /// <summary>Hotspot 终端移交 SIP 后，等待旧端口收敛的时间。</summary>
    private static readonly TimeSpan HotspotVacateForSipSettle = TimeSpan.FromMilliseconds(1000);

    /// <summary>
    /// Carries the SIP fallback calls and also the Hotspot NOTIFY start/stop messages, so Hotspot
    /// multicast depends on it even when no SIP call is placed.
    /// </summary>
    private readonly ISipBroadcastCaller _sipCaller;
    /// <summary>
    /// Called again at each lookup rather than cached, so online state and SIP extensions are read
    /// as they stand at that moment.
    /// </summary>
    private readonly Func<IReadOnlyList<Terminal>> _getTerminals;
    /// <summary>
    /// Registrations are passed to SipBroadcastTargetResolver together with the playable terminals
    /// to decide which terminals can be called.
    /// </summary>
    private readonly Func<IReadOnlyList<SipActiveRegistration>> _getRegistrations;
    /// <summary>默认 false：用户手动暂停；插播抢占挂起为内部维护，勿置本标志。</summary>
    private bool _pausedByUser;
    /// <summary>
    /// Zones and channels are read on each route resolution; TryHealMissingChannelAddresses changes
    /// Host on the channel objects this delegate returns.
    /// </summary>
    private readonly Func<IReadOnlyList<Zone>> _getZones;
    private readonly Func<IReadOnlyList<MulticastChannel>> _getMulticastChannels;
    /// <summary>
    /// Chosen once in the constructor; the delivery mode, SIP fallback permission and Hotspot
    /// settings stay fixed for the service's lifetime.
    /// </summary>
    private readonly BroadcastMulticastPlaybackOptions _multicastOptions;
    /// <summary>
    /// Holds SIP sessions only; StartAsync adds an entry only after the call succeeds, while
    /// reconnect paths may add a placeholder entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PlaybackSessionEntry> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// One-shot values: set before a start and removed by ResolveHotspotNotifyPhoneVolume when a
    /// Hotspot multicast session starts under the same trimmed Id.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _hotspotNotifyPhoneVolume = new(StringComparer.Ordinal);
    /// <summary>
    /// Same one-shot pattern as the volume map, consumed by ResolveHotspotMcEntryPriority.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _hotspotNotifyRenlelinPriority = new(StringComparer.Ordinal);
    /// <summary>
    /// Multicast sessions, including Hotspot ones; their presence decides the multicast branch in
    /// stop, pause, replace and preemption calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, MulticastPlaybackEntry> _multicastSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps "host:port" to the session currently sending there; used to stop a conflicting sender
    /// and to keep Hotspot port allocation from reusing a port.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _multicastEndpointOwners = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards only _pausedByUser; the concurrent dictionaries and the per-entry flags are not
    /// covered by this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Stays null until ConfigureMulticastPersistence is called; until then, healed channel
    /// addresses are applied in memory but not persisted.
    /// </summary>
    private Action? _persistConfig;

    public BroadcastPlaybackService(
        ISipBroadcastCaller sipCaller,
        Func<IReadOnlyList<Terminal>> getTerminals,
        Func<IReadOnlyList<SipActiveRegistration>> getRegistrations,
        Func<IReadOnlyList<Zone>> getZones,
        Func<IReadOnlyList<MulticastChannel>> getMulticastChannels,
        BroadcastMulticastPlaybackOptions? multicastOptions = null)
    {
        // The caller and the delegates are stored as given; a null multicastOptions becomes a
        // default options object.
        _sipCaller = sipCaller;
        _getTerminals = getTerminals;
        _getRegistrations = getRegistrations;
        _getZones = getZones;
        _getMulticastChannels = getMulticastChannels;
        _multicastOptions = multicastOptions ?? new BroadcastMulticastPlaybackOptions();
        // Subscribing here routes SIP end-of-playback into ForceCompleteSession, so the record is
        // dropped and SessionEnded is raised.
        _sipCaller.FileSessionPlaybackCompleted += OnFileSessionPlaybackCompleted;
        // The caller invokes this at each SIP file EOF; returning true tells it a new track was
        // swapped in and the same link keeps playing.
        _sipCaller.TryContinueAfterFileEof = OnSipFileTrackEnded;
    }

    /// <inheritdoc />
    public event Action<string>? SessionEnded;
    /// <inheritdoc />
    public event Action<string>? TrackEnded;

    /// <summary>
    /// 最近一次播放的状态说明（连接摘要或失败原因）；SIP 会话全部结束后清空。
    /// </summary>
    public string LastStatusDetail { get; private set; } = string.Empty;

    /// <summary>
    /// True while any record exists in either dictionary, even if the media has stopped;
    /// IsSessionMediaActive checks the actual pumping state.
    /// </summary>
    public bool IsPlaying => !_sessions.IsEmpty || !_multicastSessions.IsEmpty;
    /// <summary>
    /// Reflects only the global pause set by PauseAsync; per-session pauses from PauseSessionAsync
    /// do not change it.
    /// </summary>
    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _pausedByUser;
            }
        }
    }

    /// <summary>主播放源：活跃任务之一的 SourceId（SIP 会话优先）。</summary>
    public string? CurrentSourceId =>
        _sessions.Values.FirstOrDefault()?.SourceId ?? _multicastSessions.Values.FirstOrDefault()?.SourceId;

    /// <summary>各活跃任务的连接终端 Id 合集（去重）。</summary>
    public IReadOnlyList<string> CurrentTerminalIds => _sessions.Values
        .SelectMany(s => s.TerminalIds)
        .Concat(_multicastSessions.Values.SelectMany(s => s.TerminalIds))
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// 尽力：最近一次文件 SIP 呼叫链是否得到应答/上线。</summary>
    public bool LastSipBroadcastSucceeded { get; private set; }

    /// <summary>
    /// Checks record existence only, after trimming; a blank Id is never a session.
    /// </summary>
    public bool HasSession(string playbackSessionId)
    {
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return false;
        }

        var id = playbackSessionId.Trim();
        return _sessions.ContainsKey(id) || _multicastSessions.ContainsKey(id);
    }

    /// <summary>RTP/组播媒体仍在泵送；换源/抢占前判定须用此值而非仅 <see cref="HasSession"/>（后者在 SIP 挂死时仍为 true）。</summary>
    public bool IsSessionMediaActive(string playbackSessionId)
    {
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return false;
        }

        var id = playbackSessionId.Trim();
        // Multicast is checked first, then the SIP caller is asked directly, so a SIP session can
        // report active even without an entry in _sessions.
        if (IsMulticastMediaActive(id))
        {
            return true;
        }

        return _sipCaller.IsFileSessionActive(id);
    }

    public async Task StartAsync(
        AudioSource source,
        IReadOnlyList<string> terminalIds,
        string? playbackSessionId,
        bool loopFilePlayback = false,
        CancellationToken cancellationToken = default)
    {
        // Checks are ordered so that argument, type, file and terminal errors are raised before
        // any PCM conversion or network work starts.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            throw new ArgumentException("播放会话 Id 不能为空。", nameof(playbackSessionId));
        }

        // Only file-backed source types are accepted; any other type throws NotSupportedException.
        if (source.SourceType is not (SourceType.PlaylistAudio or SourceType.AudioFile or SourceType.Music or SourceType.File))
        {
            throw new NotSupportedException($"暂不支持播放类型：{source.SourceType}。当前仅支持播放列表（本地文件）。");
        }

        var path = source.ConnectionInfo;
        // ConnectionInfo is treated as a local file path and must exist on disk.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException("找不到音频文件。", path);
        }

        if (terminalIds.Count == 0)
        {
            throw new InvalidOperationException("请至少选择一个终端。");
        }

        var sessionId = playbackSessionId.Trim();

        var terminals = _getTerminals();
        // Keeps terminals that were requested and are online; requested Ids that match no known
        // terminal are dropped without error.
        var playableTerminals = terminals.Where(t => terminalIds.Contains(t.Id) && t.Online).ToList();
        if (playableTerminals.Count == 0)
        {
            throw new InvalidOperationException("所选终端均不可用（离线或已删除）。");
        }

        // SIP targets are resolved and required before the multicast route is tried, so a start
        // fails here when no terminal can be called over SIP, even if multicast could have served
        // it.
        var resolved = SipBroadcastTargetResolver.Resolve(playableTerminals, _getRegistrations());
        resolved.EnsureHasTargets(
            "没有可呼叫的终端。SIP 配置只需下发一次；若从未配置过，请到「区域管理」点一次「自动配置 SIP 注册」。");

        // Conversion to the PCM cache runs on the thread pool with CancellationToken.None, so once
        // the task is running, cancellation does not stop the conversion.
        var pcmPath = await Task.Run(() => PcmAudioCache.GetOrCreate(path, CancellationToken.None), cancellationToken)
            .ConfigureAwait(false);

        // Multicast takes precedence; when a route is found, the SIP path below is not used at
        // all.
        if (TryChooseMulticastRoute(playableTerminals, out var multicastRoutes, out var skipReason))
        {
            await StartMulticastAsync(source, playableTerminals, sessionId, pcmPath, multicastRoutes, loopFilePlayback, cancellationToken).ConfigureAwait(false);
            return;
        }

        // When fallback is disabled, the skip reason from route selection is turned into the
        // exception message.
        if (!_multicastOptions.AllowSipFallback)
        {
            throw new InvalidOperationException(
                "文件播放须走组播：" + BroadcastFileMediaRouting.DescribeSkipReason(skipReason)
                + "。请为组播通道配置地址（未划区终端使用默认通道）。");
        }

        // Transport warm-up runs on the thread pool before dialing.
        await Task.Run(() => _sipCaller.WarmUpTransport(), cancellationToken).ConfigureAwait(false);

        // An RTP lease is claimed only when this Id has no SIP record yet; restarting an existing
        // SIP session does not claim a second lease.
        var claimRtpLease = !_sessions.ContainsKey(sessionId);
        var result = await _sipCaller
            .CallAndPlayAsync(resolved.Targets, pcmPath, cancellationToken, sessionId, claimRtpLease, loopFilePlayback)
            .ConfigureAwait(false);
        // Both status properties reflect the latest SIP attempt, whether it succeeded or failed.
        LastSipBroadcastSucceeded = result.Success;
        LastStatusDetail = result.Success ? result.FormatConnectedSummary("SIP 已接通") : "SIP 呼叫失败：" + string.Join("；", result.Failures);
        if (!result.Success)
        {
            // The text is copied first because StopSessionAsync ends in ForceCompleteSession,
            // which clears LastStatusDetail when no SIP sessions remain.
            var failureDetail = LastStatusDetail;
            await StopSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(failureDetail);
        }

        // The record stores the requested terminal Ids, not only the playable subset, so
        // StopTerminalsAsync can later match offline terminals too.
        _sessions[sessionId] = new PlaybackSessionEntry(source.Id, terminalIds.ToArray(), pcmPath, loopFilePlayback);
        // Terminals the resolver could not reach are reported as a skipped count appended to the
        // status text, not as a failure.
        if (resolved.MissingErrors.Count > 0)
        {
            LastStatusDetail += $"；跳过未注册 {resolved.MissingErrors.Count} 台";
        }
    }

    /// <summary>设置下一参播会话的 Hotspot 进线音量 1–9（由 <see cref="FileSessionQueue"/> 在 StartSession 前设置）。</summary>
    public void SetHotspotNotifyPhoneVolume(string playbackSessionId, int level1to9)
    {
        // Blank Ids are ignored without error.
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return;
        }

        // The level is clamped to BroadcastPlaybackGain's range before it is stored under the
        // trimmed Id.
        _hotspotNotifyPhoneVolume[playbackSessionId.Trim()] = Math.Clamp(level1to9, BroadcastPlaybackGain.MinLevel, BroadcastPlaybackGain.MaxLevel);
    }

    /// <summary>下一参播会话的 RENLELIN 优先级（见 <see cref="BroadcastPriorityPolicy"/>）。</summary>
    public void SetHotspotNotifyPriority(string playbackSessionId, int renlelinPriority0to100)
    {
        // Blank Ids are ignored, matching SetHotspotNotifyPhoneVolume.
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return;
        }

        // Stored after BroadcastPriorityPolicy.Clamp; mapped to an MC entry priority only when the
        // session starts.
        _hotspotNotifyRenlelinPriority[playbackSessionId.Trim()] =
            BroadcastPriorityPolicy.Clamp(renlelinPriority0to100);
    }

    /// <summary>
    /// TryRemove makes the value one-shot: the first Hotspot start for this Id uses it, and later
    /// starts fall back to 5.
    /// </summary>
    private int ResolveHotspotNotifyPhoneVolume(string sessionId)
    {
        if (_hotspotNotifyPhoneVolume.TryRemove(sessionId, out var vol))
        {
            return vol;
        }

        return 5;
    }

    /// <summary>
    /// Without a stored priority, the medium tier is mapped, the same value used for non-Hotspot
    /// sessions.
    /// </summary>
    private int ResolveHotspotMcEntryPriority(string sessionId)
    {
        if (_hotspotNotifyRenlelinPriority.TryRemove(sessionId, out var renlelinPri))
        {
            return HotspotMulticastSessionPolicy.MapMcEntryPriority(renlelinPri);
        }

        return HotspotMulticastSessionPolicy.MapMcEntryPriority(BroadcastPriorityPolicy.TierMedium);
    }

    /// <summary>同一主机上各会话端口不同：分配未占用端口避免 UDP 串台。</summary>
    private int AllocateHotspotSessionPort(string host, int preferredPort)
    {
        // Collects ports already owned on the same host, comparing hosts case-insensitively,
        // across every session, including earlier legs of the session being prepared.
        var inUse = new HashSet<int>();
        foreach (var endpointKey in _multicastEndpointOwners.Keys)
        {
            if (TryParseMulticastEndpointKey(endpointKey, out var otherHost, out var otherPort)
                && string.Equals(otherHost, host, StringComparison.OrdinalIgnoreCase))
            {
                inUse.Add(otherPort);
            }
        }

        // HotspotMulticastSessionPolicy chooses the port, starting from the preferred one and
        // avoiding the collected set.
        return HotspotMulticastSessionPolicy.AllocateSessionPort(preferredPort, inUse);
    }

    private async Task SendHotspotMulticastNotifyAsync(
        bool start,
        IReadOnlyList<Terminal> terminals,
        string host,
        int port,
        int phoneVolume,
        int hotspotPriority,
        string? mcEntryName,
        CancellationToken cancellationToken)
    {
        // Builds per-terminal NOTIFY targets for the given endpoint, volume, priority and entry
        // name.
        var notifyTargets = HotspotMulticastNotifyTargets.Build(
            terminals,
            host,
            port,
            phoneVolume,
            hotspotPriority,
            mcEntryName);
        // With no buildable targets, nothing is sent and the method returns quietly.
        if (notifyTargets.Count == 0)
        {
            return;
        }

        // The same target list drives either the start or the stop NOTIFY, both under the
        // configured HotspotDomain.
        if (start)
        {
            await _sipCaller.NotifyHotspotMusicMulticastStartAsync(notifyTargets, _multicastOptions.HotspotDomain, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _sipCaller.NotifyHotspotMusicMulticastStopAsync(notifyTargets, _multicastOptions.HotspotDomain, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Trims before lookup, so callers may pass untrimmed Ids.
    /// </summary>
    private bool IsMulticastSession(string sessionId) => _multicastSessions.ContainsKey(sessionId.Trim());

    /// <summary>
    /// Expects an already trimmed Id.
    /// </summary>
    private bool IsMulticastMediaActive(string sessionId)
    {
        if (!_multicastSessions.TryGetValue(sessionId, out var multicast))
        {
            return false;
        }

        // Active means the fanout is pumping and the session is either not preempted or has a
        // policy that keeps pumping while held; for example, a suspended session whose policy does
        // not keep pumping reports inactive even if the fanout is still running.
        return multicast.AnyPumpActive
            && (!multicast.PreemptSuspended
                || MulticastPreemptMediaPolicy.KeepPumping(multicast.PreemptPolicy));
    }

    /// <summary>
    /// 插播抢占：组播/Hotspot 依泵送策略选择保持、暂停泵送，或让终端退出 Hotspot 移交 SIP。
    /// </summary>
    private async Task SuspendMulticastForPreemptionAsync(
        string sessionId,
        IReadOnlyList<string> terminalIds,
        bool sipDialogVacate,
        CancellationToken cancellationToken)
    {
        // Ids that are not multicast sessions are ignored.
        if (!_multicastSessions.TryGetValue(sessionId, out var entry))
        {
            return;
        }

        // A SIP dialog vacate marks the incoming backend as SIP, which lets
        // BroadcastMediaTransition choose the Hotspot vacate path.
        var incoming = sipDialogVacate
            ? Contracts.BroadcastTasks.BroadcastMediaBackend.Sip
            : Contracts.BroadcastTasks.BroadcastMediaBackend.Multicast;
        var transition = BroadcastMediaTransition.Resolve(
            Contracts.BroadcastTasks.BroadcastMediaBackend.Multicast,
            entry.PreemptPolicy,
            incoming);

        // Set before the switch so that EOF handling and later pause evaluation already see the
        // session as held, whichever branch runs.
        entry.PreemptSuspended = true;

        switch (transition)
        {
            // Hold branch: nothing is paused or notified, and the fanout keeps sending.
            case BroadcastMediaTransitionKind.HotspotPriorityHold:
                Contracts.Logging.RenlelinFileLog.Info(
                    BroadcastTaskLogCategory,
                    $"媒体切换 HotspotPriorityHold session={sessionId} legs={entry.Legs.Length}");
                break;
            // Vacate branch: only the listed terminals leave the Hotspot stream; legs with
            // remaining listeners keep playing on a new port.
            case BroadcastMediaTransitionKind.HotspotVacateForSip:
                await VacateHotspotTerminalsForSipAsync(sessionId, entry, terminalIds, cancellationToken).ConfigureAwait(false);
                break;
            // Every other transition pauses the pump directly through the fanout's preempt-pause
            // switch.
            default:
                entry.Fanout.SetPreemptPaused(true);
                Contracts.Logging.RenlelinFileLog.Info(
                    BroadcastTaskLogCategory,
                    $"媒体切换 PauseMulticastPump session={sessionId} legs={entry.Legs.Length}");
                break;
        }
    }

    /// <summary>
    /// Returns false when the Id is not a held multicast session, so
    /// TryReconnectPreemptedSessionAsync falls through to the SIP path.
    /// </summary>
    private async Task<bool> ResumeMulticastAfterPreemptionAsync(
        string sessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken)
    {
        if (!_multicastSessions.TryGetValue(sessionId, out var entry) || !entry.PreemptSuspended)
        {
            return false;
        }

        // For policies that stop pumping while held: clear the hold, re-apply the combined pause
        // so a user or global pause still applies, and take back endpoint ownership.
        if (!MulticastPreemptMediaPolicy.KeepPumping(entry.PreemptPolicy))
        {
            entry.PreemptSuspended = false;
            ApplyMulticastPause(entry);
            // A session started meanwhile on the same endpoint does not stop a held owner but
            // overwrites the owner entry, so resume writes this session back.
            foreach (var leg in entry.Legs)
                _multicastEndpointOwners[leg.EndpointKey] = sessionId;
        }
        else if (entry.VacatedTerminalIds.Count > 0)
        {
            // Restores only requested Ids that are still vacated; for example, with vacated {a,b}
            // and request [b,c], only b is restored.
            var restoreIds = terminalIds
                .Where(id => !string.IsNullOrWhiteSpace(id) && entry.VacatedTerminalIds.Contains(id.Trim()))
                .Select(id => id.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // If none of the requested Ids were vacated, every non-blank requested Id is used
            // instead.
            if (restoreIds.Length == 0)
            {
                restoreIds = terminalIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToArray();
            }

            // Legs are unsuppressed before the start NOTIFY so that returning terminals do not
            // join an endpoint the fanout is not sending to.
            UnsuppressHotspotLegsForRestore(entry, restoreIds);
            await NotifyHotspotListenForTerminalsAsync(entry, restoreIds, start: true, cancellationToken).ConfigureAwait(false);
            foreach (var id in restoreIds)
            {
                entry.VacatedTerminalIds.Remove(id);
            }

            // Stays held while other terminals are still vacated; for example, with vacated {a,b},
            // restoring a leaves the session held.
            entry.PreemptSuspended = entry.VacatedTerminalIds.Count > 0;
        }
        else
        {
            // Held under a keep-pumping policy with nothing vacated: only the flag needs clearing.
            entry.PreemptSuspended = false;
        }

        Contracts.Logging.RenlelinFileLog.Info(
            BroadcastTaskLogCategory,
            $"媒体切换恢复 session={sessionId} vacatedLeft={entry.VacatedTerminalIds.Count} legs={entry.Legs.Length}");
        // Returns true in every branch once the session was found held.
        return true;
    }

    private static bool TryParseMulticastEndpointKey(string endpointKey, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var parts = endpointKey.Split(':', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !int.TryParse(parts[1], out port))
        {
            return false;
        }

        host = parts[0];
        return !string.IsNullOrWhiteSpace(host);
    }

    /// <summary>
    /// The 1–9 level is converted to a gain scale by BroadcastPlaybackGain and applied to the whole
    /// fanout, covering all legs.
    /// </summary>
    private void SetMulticastOutputLevel(MulticastPlaybackEntry entry, int level1to9)
    {
        entry.Fanout.SetGainScale(BroadcastPlaybackGain.LevelToScale(level1to9));
    }

    /// <summary>用户暂停（全局/单会话）与抢占暂停泵送分开记，任一成立即停泵。</summary>
    private static void ApplyMulticastPause(MulticastPlaybackEntry entry) =>
        entry.Fanout.SetPreemptPaused(entry.UserPaused || entry.GlobalPaused
            || (entry.PreemptSuspended && !MulticastPreemptMediaPolicy.KeepPumping(entry.PreemptPolicy)));

    /// <summary>
    /// Returns true only when the Id names a multicast session; the caller then skips the SIP path.
    /// </summary>
    private bool TrySetMulticastSessionPaused(string? playbackSessionId, bool paused)
    {
        if (string.IsNullOrWhiteSpace(playbackSessionId) || !_multicastSessions.TryGetValue(playbackSessionId.Trim(), out var entry))
        {
            return false;
        }

        // Only the per-session flag changes; ApplyMulticastPause combines it with the global and
        // preempt flags.
        entry.UserPaused = paused;
        ApplyMulticastPause(entry);
        return true;
    }

    /// <summary>
    /// 队列内换歌：RTP 仍泵送时替换 PCM 样本；SIP 链路不变。
    /// </summary>
    public bool TryReplaceSessionSource(string playbackSessionId, AudioSource source, bool loopFilePlayback = false)
    {
        // Every failure returns false instead of throwing, so a track queue can fall back to a
        // full restart.
        if (string.IsNullOrWhiteSpace(playbackSessionId)
            || source.SourceType is not (SourceType.PlaylistAudio or SourceType.AudioFile or SourceType.Music or SourceType.File))
        {
            return false;
        }

        var path = source.ConnectionInfo;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        string pcmPath;
        try
        {
            // Unlike StartAsync, conversion runs synchronously on the calling thread; any
            // conversion error yields false.
            pcmPath = PcmAudioCache.GetOrCreate(path, CancellationToken.None);
        }
        catch
        {
            return false;
        }

        var sessionId = playbackSessionId.Trim();
        // Multicast is tried first; the fanout swaps its PCM in place and keeps its legs and
        // endpoints.
        if (_multicastSessions.TryGetValue(sessionId, out var multicast))
        {
            try
            {
                multicast.Fanout.ReplacePcm(pcmPath, loopFilePlayback);
            }
            catch (Exception ex)
            {
                Contracts.Logging.RenlelinFileLog.Warn(BroadcastTaskLogCategory, $"组播换源失败 session={sessionId}: {ex.Message}");
                return false;
            }

            // SourceId is updated only after the swap succeeds.
            multicast.SourceId = source.Id;
            Contracts.Logging.RenlelinFileLog.Info(BroadcastTaskLogCategory, $"组播换源 session={sessionId} source={source.Id} legs={multicast.Legs.Length}");
            return true;
        }

        if (!_sessions.TryGetValue(sessionId, out var entry))
        {
            return false;
        }

        // The SIP caller must accept the swap; otherwise the record keeps the old source.
        if (!_sipCaller.TryReplaceFileSessionPcm(sessionId, pcmPath, loopFilePlayback))
        {
            return false;
        }

        // The record is replaced with a copy whose SourceId has changed; OnSipFileTrackEnded
        // compares this value to decide whether playback continues.
        _sessions[sessionId] = entry with { SourceId = source.Id, PcmPath = pcmPath, LoopFilePlayback = loopFilePlayback };
        Contracts.Logging.RenlelinFileLog.Info(BroadcastTaskLogCategory, $"SIP 换源 session={sessionId} source={source.Id}");
        return true;
    }

    /// <summary>
    /// 单曲 PCM 泵送完毕：通知 <see cref="TrackEnded"/>；若处理方已换入下一曲则返回 true，同一链路继续播放。
    /// </summary>
    private bool OnSipFileTrackEnded(string sessionId)
    {
        // Unknown sessions return false, so the caller ends the link instead of continuing.
        var id = sessionId.Trim();
        if (!_sessions.TryGetValue(id, out var before))
        {
            return false;
        }

        // TrackEnded handlers can call TryReplaceSessionSource synchronously; for example, with
        // source A before and B after, this returns true, while a swap to the same source Id
        // returns false.
        var completedSourceId = before.SourceId;
        TrackEnded?.Invoke(sessionId);
        return _sessions.TryGetValue(id, out var after)
            && !string.Equals(completedSourceId, after.SourceId, StringComparison.Ordinal);
    }

    private async Task StartMulticastAsync(
        AudioSource source,
        IReadOnlyList<Terminal> playableTerminals,
        string sessionId,
        string pcmPath,
        IReadOnlyList<MulticastRoute> routes,
        bool loopFilePlayback,
        CancellationToken cancellationToken)
    {
        // A cancelled token aborts before any leg is prepared or notified.
        cancellationToken.ThrowIfCancellationRequested();
        if (routes.Count == 0)
        {
            throw new InvalidOperationException("组播路由为空。");
        }

        // Mode and preempt policy come from the fixed options, so all multicast sessions share one
        // policy.
        var hotspot = UsesHotspotDelivery();
        var preemptPolicy = MulticastPreemptMediaPolicy.ForDelivery(_multicastOptions.DeliveryMode);

        // Starting again under an Id that is already running first tears down the old session,
        // which sends its end notifications and raises SessionEnded.
        if (_multicastSessions.ContainsKey(sessionId))
        {
            await StopMulticastSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }

        var terminalsById = playableTerminals.ToDictionary(t => t.Id, StringComparer.Ordinal);
        // The one-shot volume and priority are consumed only in Hotspot mode; plain multicast uses
        // 5 and the medium tier and leaves any stored values in place.
        var phoneVolume = hotspot ? ResolveHotspotNotifyPhoneVolume(sessionId) : 5;
        var hotspotPriority = hotspot ? ResolveHotspotMcEntryPriority(sessionId) : HotspotMulticastSessionPolicy.MapMcEntryPriority(BroadcastPriorityPolicy.TierMedium);
        // Hotspot uses the configured RTP payload type; plain multicast sends payload type 0.
        var payloadType = hotspot ? _multicastOptions.HotspotRtpPayloadType : (byte)0;

        var fanout = new PcmuRtpMulticastFanout();
        // The handler captures the session Id, so completion is looked up by Id and ignored once
        // the session has left the dictionary.
        fanout.PlaybackCompleted += () => OnMulticastFanoutCompleted(sessionId);
        var legs = new List<MulticastLegState>(routes.Count);
        try
        {
            // Legs are prepared one at a time; each may stop another session that owns its
            // endpoint.
            foreach (var route in routes)
            {
                var leg = await PrepareMulticastLegAsync(
                        sessionId,
                        fanout,
                        route,
                        terminalsById,
                        hotspot,
                        phoneVolume,
                        hotspotPriority,
                        payloadType,
                        cancellationToken)
                    .ConfigureAwait(false);
                legs.Add(leg);
            }

            // Pumping starts only after every endpoint has been added, so all legs begin with the
            // same audio.
            fanout.Start(pcmPath, loopFilePlayback);
        }
        catch
        {
            // On failure, prepared legs give up their endpoint ownership and get their end
            // notifications before the exception is rethrown; the session is never registered.
            fanout.Dispose();
            foreach (var leg in legs)
            {
                _multicastEndpointOwners.TryRemove(leg.EndpointKey, out _);
                await SendLegEndNotifyIfNeededAsync(leg, preemptPolicy, cancellationToken).ConfigureAwait(false);
            }

            throw;
        }

        // Registration happens after the fanout starts, so a completion that fires before this
        // point finds no entry and is ignored.
        _multicastSessions[sessionId] = new MulticastPlaybackEntry
        {
            SourceId = source.Id,
            Legs = legs.ToArray(),
            Fanout = fanout,
            PreemptPolicy = preemptPolicy
        };
        // Multicast success sets the shared SIP-named success flag too, so status readers see one
        // outcome for either path.
        LastSipBroadcastSucceeded = true;
        LastStatusDetail = FormatMulticastStartDetail(hotspot, legs);

        Contracts.Logging.RenlelinFileLog.Info(
            BroadcastTaskLogCategory,
            $"{(hotspot ? "Hotspot 组播播放开始" : "组播播放开始")} session={sessionId} {LastStatusDetail}");
    }

    /// <summary>
    /// 为单条组播路由准备一条多播出口：Hotspot 投送时先向本路终端发拉流通知，
    /// 再在扇出器上挂出口并登记端点归属。各路把同一段播放内容发到各自的 <c>IP:Port</c>。
    /// </summary>
    private async Task<MulticastLegState> PrepareMulticastLegAsync(
        string sessionId,
        PcmuRtpMulticastFanout fanout,
        MulticastRoute route,
        IReadOnlyDictionary<string, Terminal> terminalsById,
        bool hotspot,
        int phoneVolume,
        int hotspotPriority,
        byte payloadType,
        CancellationToken cancellationToken)
    {
        // Non-Hotspot legs keep the configured channel port.
        var target = route.Target;
        var host = target.Host;
        // Hotspot：同一主机上为每个会话分配未占用的端口。
        var port = hotspot ? AllocateHotspotSessionPort(host, target.Port) : target.Port;
        // This key format is what TryParseMulticastEndpointKey later splits.
        var endpointKey = $"{host}:{port}";
        // Another session holding the endpoint is stopped, unless it is preempt-held; a held owner
        // is left alone and its owner entry is overwritten below.
        if (_multicastEndpointOwners.TryGetValue(endpointKey, out var owner)
            && !string.Equals(owner, sessionId, StringComparison.Ordinal)
            && !IsSessionPreemptSuspended(owner))
        {
            await StopMulticastSessionAsync(owner, cancellationToken).ConfigureAwait(false);
        }

        // Route terminal Ids not among the playable terminals are skipped, so offline terminals
        // receive no start NOTIFY.
        var terminalsInLeg = route.TerminalIds
            .Where(terminalsById.ContainsKey)
            .Select(id => terminalsById[id])
            .ToList();

        // A fresh ten-digit entry name per leg; NextInt64's upper bound is exclusive, so values
        // fall between 1000000000 and 9999999998.
        var mcEntryName = System.Random.Shared.NextInt64(1000000000L, 9999999999L)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Terminals are told to listen before the endpoint is added to the fanout.
        if (hotspot)
        {
            await SendHotspotMulticastNotifyAsync(
                    start: true,
                    terminalsInLeg,
                    host,
                    port,
                    phoneVolume,
                    hotspotPriority,
                    mcEntryName,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Adding the endpoint and taking ownership happen last, so a failed NOTIFY leaves neither
        // in place.
        fanout.AddEndpoint(host, port, payloadType);
        _multicastEndpointOwners[endpointKey] = sessionId;
        return new MulticastLegState
        {
            ChannelId = target.ChannelId,
            EndpointKey = endpointKey,
            TerminalIds = route.TerminalIds.ToArray(),
            McEntryName = mcEntryName,
            PhoneVolume = phoneVolume,
            HotspotPriority = hotspotPriority
        };
    }

    /// <summary>起播详情：单路为 <c>组播 IP:Port(通道 a)</c>；多路列出各路。</summary>
    private static string FormatMulticastStartDetail(bool hotspot, IReadOnlyList<MulticastLegState> legs)
    {
        // One leg gives the label followed by "host:port(channel)"; several legs give the label,
        // the leg count and each endpoint joined by semicolons.
        var mediaLabel = hotspot ? "Hotspot 组播" : "组播";
        var portText = legs.Select(l => $"{l.EndpointKey}(通道 {l.ChannelId})");
        if (legs.Count == 1)
        {
            return $"{mediaLabel} {portText.First()}";
        }

        return $"{mediaLabel} {legs.Count} 路：{string.Join("；", portText)}";
    }

    /// <summary>重发 IBC_MC_START 以更新终端的播放音量。</summary>
    public async Task<bool> TryRefreshHotspotMulticastVolumeAsync(
        string playbackSessionId,
        int level1to9,
        CancellationToken cancellationToken = default)
    {
        // Only Hotspot delivery carries a per-terminal volume, so other modes and unknown Ids
        // return false.
        if (!UsesHotspotDelivery() || string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return false;
        }

        var key = playbackSessionId.Trim();
        if (!_multicastSessions.TryGetValue(key, out var entry))
        {
            return false;
        }

        // Clamped the same way as SetHotspotNotifyPhoneVolume.
        var vol = Math.Clamp(level1to9, BroadcastPlaybackGain.MinLevel, BroadcastPlaybackGain.MaxLevel);
        var sent = false;
        foreach (var leg in entry.Legs)
        {
            if (!TryParseMulticastEndpointKey(leg.EndpointKey, out var host, out var port))
            {
                continue;
            }

            // The leg's existing entry name is reused; a new random one is made only if none was
            // stored.
            var mcEntryName = string.IsNullOrWhiteSpace(leg.McEntryName)
                ? System.Random.Shared.NextInt64(1000000000L, 9999999999L).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : leg.McEntryName;
            // Terminals vacated for SIP are excluded so the resent start does not pull them back
            // onto the stream.
            var terminals = _getTerminals()
                .Where(t => leg.TerminalIds.Contains(t.Id, StringComparer.Ordinal)
                    && !entry.VacatedTerminalIds.Contains(t.Id))
                .ToList();
            // Even with nobody to notify, the new volume is recorded so later start or end
            // messages for this leg carry it.
            if (terminals.Count == 0)
            {
                leg.PhoneVolume = vol;
                continue;
            }

            await SendHotspotMulticastNotifyAsync(
                    start: true,
                    terminals,
                    host,
                    port,
                    vol,
                    leg.HotspotPriority,
                    mcEntryName,
                    cancellationToken)
                .ConfigureAwait(false);
            leg.PhoneVolume = vol;
            leg.McEntryName = mcEntryName;
            sent = true;
        }

        // Logged once per call, and only if at least one leg was actually notified.
        if (sent)
        {
            Contracts.Logging.RenlelinFileLog.Info(
                BroadcastTaskLogCategory,
                $"Hotspot 调音 NOTIFY IBC_MC_START session={key} vol={vol} legs={entry.Legs.Length}");
        }

        return sent;
    }

    /// <summary>
    /// 扇出器 PCM 泵送到达文件末：先通知 <see cref="TrackEnded"/>，若未换入新曲则停止组播会话。
    /// </summary>
    private void OnMulticastFanoutCompleted(string sessionId)
    {
        // Runs on the fanout's completion callback; sessions already stopped are ignored.
        if (!_multicastSessions.TryGetValue(sessionId, out var entry))
        {
            return;
        }

        // A held session whose policy does not allow EOF while held stays registered;
        // ReconcileActiveSessionsAsync later removes it if the pump has stopped.
        if (entry.PreemptSuspended
            && !MulticastPreemptMediaPolicy.AllowEofWhileHeld(entry.PreemptPolicy))
        {
            return;
        }

        // The generation is read before locking; if it has changed once the lock is held, the
        // completion is treated as belonging to a track replaced in the meantime.
        var gen = entry.Fanout.TrackGeneration;
        // The per-entry gate serialises concurrent completions, so one end of track raises
        // TrackEnded at most once per generation.
        lock (entry.TrackEndGate)
        {
            if (!_multicastSessions.ContainsKey(sessionId) || entry.Fanout.TrackGeneration != gen)
            {
                return;
            }

            // Handlers may swap in the next track through TryReplaceSessionSource while still
            // inside the gate.
            TrackEnded?.Invoke(sessionId);
            // If the handler restarted pumping, the session stays; otherwise it is stopped.
            if (_multicastSessions.TryGetValue(sessionId, out var post) && post.AnyPumpActive)
            {
                return;
            }

            // The stop runs without being awaited, because this is a synchronous callback holding
            // a lock; the reason tags the diagnostic log.
            _ = StopMulticastSessionAsync(sessionId, CancellationToken.None, "multicast_eof");
        }
    }

    private async Task StopMulticastSessionAsync(string sessionId, CancellationToken cancellationToken, string? eofReason = null)
    {
        // Cancellation is checked before removal, so a cancelled call leaves the session
        // untouched.
        cancellationToken.ThrowIfCancellationRequested();
        // TryRemove makes teardown run once even if EOF handling and an explicit stop race.
        if (!_multicastSessions.TryRemove(sessionId, out var entry))
        {
            return;
        }

        try
        {
            // Stop and dispose errors are swallowed so endpoint release, notifications and
            // SessionEnded still happen.
            entry.Fanout.Stop();
            entry.Fanout.Dispose();
        }
        catch
        {
            // ignore
        }

        // Each leg frees its current endpoint key; keys left behind by retargeting are freed just
        // after.
        foreach (var leg in entry.Legs)
        {
            _multicastEndpointOwners.TryRemove(leg.EndpointKey, out _);
            await SendLegEndNotifyIfNeededAsync(leg, entry.PreemptPolicy, cancellationToken).ConfigureAwait(false);
        }

        // Endpoints abandoned by Hotspot retargeting are released and told to stop only at this
        // point.
        await ReleaseAbandonedHotspotEndpointsAsync(entry, cancellationToken).ConfigureAwait(false);

        // Only stops caused by end of file or reconciliation write the priority-loss diagnostic;
        // explicit stops do not.
        if (!string.IsNullOrWhiteSpace(eofReason))
        {
            Contracts.Logging.BroadcastTaskDiagLog.PriorityPlaybackLost(
                sessionId,
                default,
                eofReason,
                string.Join(",", entry.Legs.Select(l => l.EndpointKey)));
        }

        // Raised after all notifications have been sent or attempted.
        SessionEnded?.Invoke(sessionId);
    }

    /// <summary>按抢占策略需要时，向本路终端发 <c>IBC_MC_END</c> 结束收听。</summary>
    private async Task SendLegEndNotifyIfNeededAsync(
        MulticastLegState leg,
        Contracts.Playback.MulticastPreemptHoldKind? preemptPolicy,
        CancellationToken cancellationToken)
    {
        // End notifications go out only under the RtpOnly hold policy; every other policy, or an
        // unparsable key, sends nothing.
        if (preemptPolicy != Contracts.Playback.MulticastPreemptHoldKind.RtpOnly
            || !TryParseMulticastEndpointKey(leg.EndpointKey, out var host, out var port))
        {
            return;
        }

        // All of the leg's terminals are targeted, including ones vacated for SIP.
        var terminals = _getTerminals()
            .Where(t => leg.TerminalIds.Contains(t.Id, StringComparer.Ordinal))
            .ToList();
        // The stop carries the leg's last volume, priority and entry name so it matches the start
        // the terminals received.
        await SendHotspotMulticastNotifyAsync(
                start: false,
                terminals,
                host,
                port,
                leg.PhoneVolume,
                leg.HotspotPriority,
                leg.McEntryName,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number of terminals notified, summed over legs; a terminal listed in two legs
    /// counts twice.
    /// </summary>
    private async Task<int> NotifyHotspotListenForTerminalsAsync(
        MulticastPlaybackEntry entry,
        IReadOnlyList<string> terminalIds,
        bool start,
        CancellationToken cancellationToken)
    {
        // Outside Hotspot mode there are no listen notifications, so the count is 0.
        if (!UsesHotspotDelivery() || terminalIds.Count == 0)
        {
            return 0;
        }

        // Blank Ids are dropped and the rest trimmed before matching against leg terminals.
        var wanted = terminalIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
        {
            return 0;
        }

        var notified = 0;
        foreach (var leg in entry.Legs)
        {
            if (!TryParseMulticastEndpointKey(leg.EndpointKey, out var host, out var port))
            {
                continue;
            }

            var terminals = _getTerminals()
                .Where(t => leg.TerminalIds.Contains(t.Id, StringComparer.Ordinal) && wanted.Contains(t.Id))
                .ToList();
            if (terminals.Count == 0)
            {
                continue;
            }

            // A leg without an entry name gets a new one, which is stored so later messages reuse
            // it.
            var mcEntryName = string.IsNullOrWhiteSpace(leg.McEntryName)
                ? System.Random.Shared.NextInt64(1000000000L, 9999999999L).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : leg.McEntryName;
            await SendHotspotMulticastNotifyAsync(
                    start,
                    terminals,
                    host,
                    port,
                    leg.PhoneVolume,
                    leg.HotspotPriority,
                    mcEntryName,
                    cancellationToken)
                .ConfigureAwait(false);
            leg.McEntryName = mcEntryName;
            notified += terminals.Count;
        }

        if (notified > 0)
        {
            Contracts.Logging.RenlelinFileLog.Info(
                BroadcastTaskLogCategory,
                $"组播抢占 Hotspot {(start ? "IBC_MC_START" : "IBC_MC_END")} terminals={notified} sessionLegs={entry.Legs.Length}");
        }

        return notified;
    }

    /// <summary>
    /// Hotspot 会话被 SIP 抢占：受影响终端发 <c>MC_END</c>；混合出口的留守终端改到新端口 <c>MC_START</c>，再结束旧端口。
    /// </summary>
    private async Task VacateHotspotTerminalsForSipAsync(
        string sessionId,
        MulticastPlaybackEntry entry,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken)
    {
        // Vacated Ids accumulate across calls until a resume removes them.
        foreach (var id in terminalIds.Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            entry.VacatedTerminalIds.Add(id.Trim());
        }

        // Records where this call's abandoned endpoints will start in the list, so only new ones
        // are ended and suppressed.
        var abandonedBefore = entry.AbandonedEndpoints.Count;
        var stopped = 0;
        var retargeted = 0;
        try
        {
            // Order: stop sending to legs now fully vacated, tell the vacating terminals to stop,
            // move legs that still have listeners to a new port, wait, then end the stale listens.
            SuppressFullyVacatedHotspotLegs(entry);
            stopped = await NotifyHotspotListenForTerminalsAsync(entry, terminalIds, start: false, cancellationToken).ConfigureAwait(false);
            retargeted = await RetargetMixedHotspotLegsAsync(sessionId, entry, cancellationToken).ConfigureAwait(false);
            Contracts.Logging.RenlelinFileLog.Info(
                BroadcastTaskLogCategory,
                $"媒体切换 HotspotVacateForSip session={sessionId} vacated={entry.VacatedTerminalIds.Count} retargeted={retargeted} legs={entry.Legs.Length}");

            // The wait (HotspotVacateForSipSettle, 1000 ms) is skipped when no message was sent.
            if (stopped > 0 || retargeted > 0)
            {
                await Task.Delay(HotspotVacateForSipSettle, cancellationToken).ConfigureAwait(false);
            }

            // Stayers are told to leave the old port only after they have had time to join the new
            // one.
            await EndRetargetedStaleListensAsync(entry, abandonedBefore, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // In finally, so old endpoints stop receiving audio even if a notify or the delay
            // throws or is cancelled.
            SuppressAbandonedHotspotEndpoints(entry, abandonedBefore);
        }
    }

    /// <summary>
    /// Suppression is decided per leg by HotspotVacateLegPolicy from the leg's terminals and the
    /// vacated set.
    /// </summary>
    private static void SuppressFullyVacatedHotspotLegs(MulticastPlaybackEntry entry)
    {
        foreach (var leg in entry.Legs)
        {
            if (HotspotVacateLegPolicy.ShouldSuppress(leg.TerminalIds, entry.VacatedTerminalIds))
            {
                entry.Fanout.SetEndpointSuppressed(leg.EndpointKey, true);
            }
        }
    }

    /// <summary>
    /// Only entries from fromIndex onward, which were added by the current vacate, are suppressed.
    /// </summary>
    private static void SuppressAbandonedHotspotEndpoints(MulticastPlaybackEntry entry, int fromIndex)
    {
        for (var i = fromIndex; i < entry.AbandonedEndpoints.Count; i++)
        {
            entry.Fanout.SetEndpointSuppressed(entry.AbandonedEndpoints[i].EndpointKey, true);
        }
    }

    /// <summary>混合 Leg：留守终端名单 → 新端口 MC_START → 扇出只发新端口 → 旧端口延后 MC_END。</summary>
    private async Task<int> RetargetMixedHotspotLegsAsync(
        string sessionId,
        MulticastPlaybackEntry entry,
        CancellationToken cancellationToken)
    {
        // Retargeting exists only for Hotspot delivery.
        if (!UsesHotspotDelivery())
        {
            return 0;
        }

        var retargeted = 0;
        foreach (var leg in entry.Legs)
        {
            // Legs the policy does not mark as mixed, or whose key cannot be parsed, are left as
            // they are.
            if (!HotspotVacateLegPolicy.ShouldRetarget(leg.TerminalIds, entry.VacatedTerminalIds)
                || !TryParseMulticastEndpointKey(leg.EndpointKey, out var host, out var port))
            {
                continue;
            }

            // The leg's current port is already owned, so allocation never returns it unless no
            // other port is free.
            var newPort = AllocateHotspotSessionPort(host, port);
            var newKey = $"{host}:{newPort}";
            // Getting the same key back means no free port; the leg stays on its old endpoint.
            if (string.Equals(newKey, leg.EndpointKey, StringComparison.OrdinalIgnoreCase))
            {
                Contracts.Logging.RenlelinFileLog.Warn(
                    BroadcastTaskLogCategory,
                    $"Hotspot 喊话改端口失败 session={sessionId} endpoint={leg.EndpointKey} 无空闲偶端口");
                continue;
            }

            // Ownership is taken before the live endpoint is added so a parallel allocation skips
            // this port, and it is rolled back if the fanout refuses.
            _multicastEndpointOwners[newKey] = sessionId;
            if (!entry.Fanout.AddLiveEndpoint(host, newPort))
            {
                _multicastEndpointOwners.TryRemove(newKey, out _);
                continue;
            }

            // Stayers are the leg's non-blank Ids that have not been vacated, looked up among
            // current terminals.
            var stayingIds = leg.TerminalIds
                .Where(id => !string.IsNullOrWhiteSpace(id) && !entry.VacatedTerminalIds.Contains(id))
                .ToArray();
            var stayers = _getTerminals()
                .Where(t => stayingIds.Contains(t.Id, StringComparer.Ordinal))
                .ToList();
            // A new entry name marks the stream on the new port as a fresh session to the
            // terminals.
            var nextEntryName = System.Random.Shared.NextInt64(1000000000L, 9999999999L)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            await SendHotspotMulticastNotifyAsync(
                    start: true,
                    stayers,
                    host,
                    newPort,
                    leg.PhoneVolume,
                    leg.HotspotPriority,
                    nextEntryName,
                    cancellationToken)
                .ConfigureAwait(false);

            // The old endpoint keeps the original terminal list and old entry name so later stop
            // messages match what terminals joined.
            entry.AbandonedEndpoints.Add(new AbandonedHotspotEndpoint
            {
                EndpointKey = leg.EndpointKey,
                TerminalIds = leg.TerminalIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToArray(),
                StayerTerminalIds = stayingIds,
                McEntryName = leg.McEntryName,
                PhoneVolume = leg.PhoneVolume,
                HotspotPriority = leg.HotspotPriority
            });

            // The leg now points at the new port; the old key stays in the owner map until
            // ReleaseAbandonedHotspotEndpointsAsync runs at stop.
            leg.McEntryName = nextEntryName;
            leg.EndpointKey = newKey;
            retargeted++;
        }

        return retargeted;
    }

    /// <summary>
    /// Ends the old-port listen for stayers of endpoints abandoned in this vacate; vacating
    /// terminals already got their stop.
    /// </summary>
    private async Task EndRetargetedStaleListensAsync(
        MulticastPlaybackEntry entry,
        int fromIndex,
        CancellationToken cancellationToken)
    {
        for (var i = fromIndex; i < entry.AbandonedEndpoints.Count; i++)
        {
            var abandoned = entry.AbandonedEndpoints[i];
            // Endpoints without stayers, or with an unparsable key, are skipped.
            if (abandoned.StayerTerminalIds.Length == 0
                || !TryParseMulticastEndpointKey(abandoned.EndpointKey, out var host, out var port))
            {
                continue;
            }

            var terminals = _getTerminals()
                .Where(t => abandoned.StayerTerminalIds.Contains(t.Id, StringComparer.Ordinal))
                .ToList();
            if (terminals.Count == 0)
            {
                continue;
            }

            await SendHotspotMulticastNotifyAsync(
                    start: false,
                    terminals,
                    host,
                    port,
                    abandoned.PhoneVolume,
                    abandoned.HotspotPriority,
                    abandoned.McEntryName,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A leg is unsuppressed if any of its terminals is being restored or was never vacated.
    /// </summary>
    private static void UnsuppressHotspotLegsForRestore(
        MulticastPlaybackEntry entry,
        IReadOnlyList<string> restoreIds)
    {
        var restoring = restoreIds.ToHashSet(StringComparer.Ordinal);
        foreach (var leg in entry.Legs)
        {
            // For example, a leg with terminals {a,b}, both vacated, restoring b: b is being
            // restored, so the leg sends again.
            if (leg.TerminalIds.Any(id =>
                    !string.IsNullOrWhiteSpace(id)
                    && (restoring.Contains(id) || !entry.VacatedTerminalIds.Contains(id))))
            {
                entry.Fanout.SetEndpointSuppressed(leg.EndpointKey, false);
            }
        }
    }

    /// <summary>
    /// Ownership of each abandoned key is removed in every mode; stop messages are sent only in
    /// Hotspot mode.
    /// </summary>
    private async Task ReleaseAbandonedHotspotEndpointsAsync(
        MulticastPlaybackEntry entry,
        CancellationToken cancellationToken)
    {
        foreach (var abandoned in entry.AbandonedEndpoints)
        {
            _multicastEndpointOwners.TryRemove(abandoned.EndpointKey, out _);
            if (!UsesHotspotDelivery()
                || !TryParseMulticastEndpointKey(abandoned.EndpointKey, out var host, out var port))
            {
                continue;
            }

            // All terminals originally on the old endpoint are told to stop, not only the stayers.
            var terminals = _getTerminals()
                .Where(t => abandoned.TerminalIds.Contains(t.Id, StringComparer.Ordinal))
                .ToList();
            if (terminals.Count == 0)
            {
                continue;
            }

            await SendHotspotMulticastNotifyAsync(
                    start: false,
                    terminals,
                    host,
                    port,
                    abandoned.PhoneVolume,
                    abandoned.HotspotPriority,
                    abandoned.McEntryName,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks the multicast hold flag first, then asks the SIP caller.
    /// </summary>
    public bool IsSessionPreemptSuspended(string playbackSessionId)
    {
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return false;
        }

        var id = playbackSessionId.Trim();
        if (_multicastSessions.TryGetValue(id, out var multicast) && multicast.PreemptSuspended)
        {
            return true;
        }

        return _sipCaller.IsFileSessionPreemptSuspended(id);
    }

    /// <summary>
    /// A held multicast session reports its own policy; a held SIP session always reports HoldRtp.
    /// </summary>
    public MulticastPreemptHoldKind GetSessionPreemptHoldKind(string playbackSessionId)
    {
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return MulticastPreemptHoldKind.None;
        }

        var id = playbackSessionId.Trim();
        if (_multicastSessions.TryGetValue(id, out var multicast) && multicast.PreemptSuspended)
        {
            return multicast.PreemptPolicy;
        }

        return _sipCaller.IsFileSessionPreemptSuspended(id)
            ? MulticastPreemptHoldKind.HoldRtp
            : MulticastPreemptHoldKind.None;
    }

    public async Task SuspendSessionForPreemptionAsync(
        string playbackSessionId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default,
        bool sipDialogVacate = false)
    {
        // An empty terminal list means nothing to preempt, so the call returns without effect.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(playbackSessionId) || terminalIds.Count == 0)
        {
            return;
        }

        var sessionId = playbackSessionId.Trim();
        // Multicast sessions are handled entirely by SuspendMulticastForPreemptionAsync.
        if (IsMulticastSession(sessionId))
        {
            await SuspendMulticastForPreemptionAsync(sessionId, terminalIds, sipDialogVacate, cancellationToken).ConfigureAwait(false);
            return;
        }

        // SIP is suspended if a record exists or the caller still reports the session active.
        if (!_sessions.ContainsKey(sessionId) && !_sipCaller.IsFileSessionActive(sessionId))
        {
            return;
        }

        // Only terminals with a SIP extension can be suspended; if none have one, nothing is sent.
        var extensions = ResolveExtensions(terminalIds);
        if (extensions.Length == 0)
        {
            return;
        }

        await _sipCaller.SuspendFileSessionForPreemptionAsync(sessionId, extensions, cancellationToken).ConfigureAwait(false);
        Contracts.Logging.RenlelinFileLog.Info(
            BroadcastTaskLogCategory,
            $"SIP抢占挂起 session={sessionId} extensions=[{string.Join(", ", extensions)}]");
    }

    /// <summary>
    /// Tries in order: multicast resume, an in-progress restore, resume of still-connected calls,
    /// then a full redial.
    /// </summary>
    public async Task<bool> TryReconnectPreemptedSessionAsync(string playbackSessionId, IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(playbackSessionId) || terminalIds.Count == 0)
        {
            return false;
        }

        var sessionId = playbackSessionId.Trim();
        // A held multicast session is resumed and counted as reconnected without any SIP work.
        if (await ResumeMulticastAfterPreemptionAsync(sessionId, terminalIds, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        var preemptSuspended = _sipCaller.IsFileSessionPreemptSuspended(sessionId);
        // Neither recorded nor held means there is nothing to reconnect.
        if (!_sessions.ContainsKey(sessionId) && !preemptSuspended)
        {
            return false;
        }

        // While the caller is restoring the session, its current active state is returned instead
        // of starting a second restore.
        if (_sipCaller.IsFileSessionBorrowRestoreInProgress(sessionId))
        {
            return _sipCaller.IsFileSessionActive(sessionId);
        }

        var extensions = ResolveExtensions(terminalIds);
        // If every extension is still connected, the existing calls are resumed; an empty
        // extension list skips this and goes to redial.
        if (extensions.Length > 0 && extensions.All(ext => _sipCaller.IsFileExtensionConnected(sessionId, ext)))
        {
            await _sipCaller.ResumeFileSessionAsync(sessionId).ConfigureAwait(false);
            Contracts.Logging.RenlelinFileLog.Info(BroadcastTaskLogCategory, $"SIP抢占恢复 session={sessionId} mode=resume_existing_calls");
            if (!_sessions.ContainsKey(sessionId))
            {
                // Placeholder record with empty source and PCM path; a later source swap sets a
                // non-empty SourceId, which OnSipFileTrackEnded detects as a change.
                _sessions[sessionId] = new PlaybackSessionEntry(string.Empty, terminalIds.ToArray(), string.Empty, LoopFilePlayback: false);
            }

            return true;
        }

        var terminals = _getTerminals();
        // Same online filtering as StartAsync, without the exceptions.
        var playableTerminals = terminals.Where(t => terminalIds.Contains(t.Id) && t.Online).ToList();
        if (playableTerminals.Count == 0)
        {
            return false;
        }

        // Unlike StartAsync, having no targets returns false instead of throwing.
        var resolved = SipBroadcastTargetResolver.Resolve(playableTerminals, _getRegistrations());
        if (resolved.Targets.Count == 0)
        {
            return false;
        }

        await Task.Run(() => _sipCaller.WarmUpTransport(), cancellationToken).ConfigureAwait(false);
        // Redials into the same session Id so the caller can reuse that session's file state.
        var result = await _sipCaller.ReconnectFileSessionAsync(sessionId, resolved.Targets, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // A failed redial is logged, and the status properties keep their previous values.
            Contracts.Logging.RenlelinFileLog.Warn(BroadcastTaskLogCategory, $"SIP抢占重连失败 session={sessionId} detail={result.FormatConnectedSummary("fail")}");
            return false;
        }

        Contracts.Logging.RenlelinFileLog.Info(BroadcastTaskLogCategory, $"SIP抢占重连成功 session={sessionId} {result.FormatConnectedSummary("ok")}");
        if (!_sessions.ContainsKey(sessionId))
        {
            // Same placeholder as the resume branch when no record survived.
            _sessions[sessionId] = new PlaybackSessionEntry(string.Empty, terminalIds.ToArray(), string.Empty, LoopFilePlayback: false);
        }

        LastSipBroadcastSucceeded = true;
        LastStatusDetail = result.FormatConnectedSummary("SIP 已恢复");
        return true;
    }

    /// <summary>
    /// Not filtered by Online; terminals with a blank extension are dropped and the rest trimmed.
    /// </summary>
    private string[] ResolveExtensions(IReadOnlyList<string> terminalIds)
    {
        return _getTerminals()
            .Where(t => terminalIds.Contains(t.Id))
            .Select(t => t.SipExtension)
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext!.Trim())
            .ToArray();
    }

    /// <summary>
    /// Blocks the calling thread until reconciliation finishes.
    /// </summary>
    public void ReconcileActiveSessions() => ReconcileActiveSessionsAsync().GetAwaiter().GetResult();

    /// <summary>
    /// 对齐活跃记录与媒体层（插播后调用）：组播泵停→移除；SIP 播放结束→完成。
    /// </summary>
    public async Task ReconcileActiveSessionsAsync(CancellationToken cancellationToken = default)
    {
        // Keys are copied first because stopping sessions removes them from the dictionary.
        foreach (var sessionId in _multicastSessions.Keys.ToArray())
        {
            // A multicast session is removed only when its fanout has stopped, even if it is
            // preempt-held.
            if (_multicastSessions.TryGetValue(sessionId, out var mc) && !mc.AnyPumpActive)
            {
                await StopMulticastSessionAsync(sessionId, cancellationToken, "multicast_eof").ConfigureAwait(false);
            }
        }

        foreach (var sessionId in _sessions.Keys.ToArray())
        {
            // The caller updates its own view first; the record is dropped only if the session is
            // neither active nor awaiting leg recovery.
            await _sipCaller.ReconcileFilePlaybackSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
            if (!_sipCaller.IsFileSessionLegRecoveryPending(sessionId)
                && !_sipCaller.IsFileSessionActive(sessionId))
            {
                ForceCompleteSession(sessionId);
            }
        }
    }

    /// <summary>
    /// Removes the record without checking hold or recovery state, and raises SessionEnded even
    /// when no record existed.
    /// </summary>
    private void ForceCompleteSession(string sessionId)
    {
        var id = sessionId.Trim();
        _sessions.TryRemove(id, out _);
        // Status is reset only once no SIP session remains.
        if (_sessions.IsEmpty)
        {
            LastStatusDetail = string.Empty;
            LastSipBroadcastSucceeded = false;
        }

        SessionEnded?.Invoke(id);
    }

    /// <summary>
    /// Unlike ForceCompleteSession, returns early and keeps the record while the session is
    /// preempt-held or awaiting leg recovery.
    /// </summary>
    private void CompleteSession(string sessionId)
    {
        var id = sessionId.Trim();
        if (_sipCaller.IsFileSessionPreemptSuspended(id))
        {
            return;
        }

        if (_sipCaller.IsFileSessionLegRecoveryPending(id))
        {
            return;
        }

        _sessions.TryRemove(id, out _);
        if (_sessions.IsEmpty)
        {
            LastStatusDetail = string.Empty;
            LastSipBroadcastSucceeded = false;
        }

        // Logs the caller's active and held state at the moment the record is dropped.
        Contracts.Logging.BroadcastTaskDiagLog.PriorityPlaybackLost(
            id,
            default,
            "playback_registry_complete",
            $"sipActive={_sipCaller.IsFileSessionActive(id)} preemptSuspended={_sipCaller.IsFileSessionPreemptSuspended(id)}");
        SessionEnded?.Invoke(id);
    }

    /// <summary>
    /// Replaces any earlier persistence callback.
    /// </summary>
    public void ConfigureMulticastPersistence(Action persistConfig) => _persistConfig = persistConfig;

    /// <summary>
    /// Fixed by the options given at construction.
    /// </summary>
    private bool UsesHotspotDelivery()
        => _multicastOptions.DeliveryMode == BroadcastFileMediaDeliveryMode.Hotspot;

    /// <summary>
    /// 选定本次播放的组播路由（每路 = 一个多播地址 + 其下属终端）。
    /// 组播已启用且能解析出路由时返回 <c>true</c>；解析失败会先尝试补全通道地址再重试。
    /// <c>false</c> 表示文件播放走 SIP 备用链路（由调用方据 <c>AllowSipFallback</c> 决定是否允许）。
    /// </summary>
    private bool TryChooseMulticastRoute(
        IReadOnlyList<Terminal> playableTerminals,
        out IReadOnlyList<MulticastRoute> routes,
        out string skipReasonCode)
    {
        // Outputs are reset first so every return path leaves defined values.
        routes = Array.Empty<MulticastRoute>();
        skipReasonCode = string.Empty;
        // With multicast disabled, the reason "disabled" is logged and the caller decides about
        // SIP.
        if (!_multicastOptions.Enabled)
        {
            skipReasonCode = "disabled";
            LogMulticastSkip(skipReasonCode);
            return false;
        }

        if (TryResolveMulticastRoutes(playableTerminals, out routes, out skipReasonCode))
        {
            return true;
        }

        // Route resolution is retried only if healing changed at least one channel.
        if (TryHealMissingChannelAddresses())
        {
            // 通道地址补全后再解析一次；仍失败则走 SIP。
            Contracts.Logging.RenlelinFileLog.Info(BroadcastTaskLogCategory, "已自动补全组播通道地址，重试组播路由");
            if (TryResolveMulticastRoutes(playableTerminals, out routes, out skipReasonCode))
            {
                return true;
            }
        }

        // The skip reason logged is the one from the last resolution attempt.
        LogMulticastSkip(skipReasonCode);
        return false;
    }

    private bool TryResolveMulticastRoutes(
        IReadOnlyList<Terminal> playableTerminals,
        out IReadOnlyList<MulticastRoute> routes,
        out string skipReasonCode)
    {
        // MulticastPlaybackResolver maps playable terminals to channel routes through zones; the
        // skip code explains a failure.
        return MulticastPlaybackResolver.TryResolveAll(
            playableTerminals,
            _getZones(),
            _getMulticastChannels(),
            out routes,
            out skipReasonCode);
    }

    /// <summary>
    /// 为缺少有效组播地址的通道按当前投送模式分配默认地址；有变更时持久化配置。
    /// </summary>
    private bool TryHealMissingChannelAddresses()
    {
        // With no channels there is nothing to heal, so the method returns false.
        var channels = _getMulticastChannels();
        if (channels.Count == 0)
        {
            return false;
        }

        var changed = false;
        foreach (var channel in channels)
        {
            // Channels are checked against the defaults for the current delivery mode.
            if (UsesHotspotDelivery())
            {
                if (!HotspotMulticastChannelDefaults.HasValidMulticast(channel))
                {
                    var before = channel.Host;
                    HotspotMulticastChannelDefaults.AssignIfUnset(channel, channels);
                    // Counts as changed when Host was rewritten or the channel is now valid; for
                    // example, a channel left invalid with the same Host is not counted.
                    if (!string.Equals(before, channel.Host, StringComparison.Ordinal)
                        || HotspotMulticastChannelDefaults.HasValidMulticast(channel))
                    {
                        changed = true;
                    }
                }
            }
            else if (!MulticastChannelDefaults.HasValidMulticast(channel))
            {
                // Same check with the plain multicast defaults.
                var before = channel.Host;
                MulticastChannelDefaults.AssignIfUnset(channel, channels);
                if (!string.Equals(before, channel.Host, StringComparison.Ordinal)
                    || MulticastChannelDefaults.HasValidMulticast(channel))
                {
                    changed = true;
                }
            }
        }

        // Persists once after the loop, not once per channel.
        if (changed)
        {
            _persistConfig?.Invoke();
        }

        return changed;
    }

    /// <summary>
    /// A skip is logged as info when SIP fallback is allowed and as a warning when it is not.
    /// </summary>
    private void LogMulticastSkip(string skipReasonCode)
    {
        if (_multicastOptions.AllowSipFallback)
        {
            Contracts.Logging.RenlelinFileLog.Info(
                BroadcastTaskLogCategory,
                "文件播放走 SIP：" + BroadcastFileMediaRouting.DescribeSkipReason(skipReasonCode));
            return;
        }

        Contracts.Logging.RenlelinFileLog.Warn(
            BroadcastTaskLogCategory,
            "文件播放无法组播：" + BroadcastFileMediaRouting.DescribeSkipReason(skipReasonCode));
    }

    /// <summary>按播放会话单挂。</summary>
    public async Task StopSessionAsync(string? playbackSessionId, CancellationToken cancellationToken = default)
    {
        // A cancelled token throws before anything is hung up.
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return;
        }

        var sessionId = playbackSessionId.Trim();
        // Multicast sessions are stopped directly; the SIP path below is not used for them.
        if (IsMulticastSession(sessionId))
        {
            await StopMulticastSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
            return;
        }

        // For non-multicast Ids, the SIP hangup and record removal run even if no record exists,
        // and SessionEnded is still raised.
        await _sipCaller.HangupPlaybackSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        ForceCompleteSession(sessionId);
    }

    /// <summary>仅挂断指定终端参与的文件会话：SIP 挂断其分机；组播会话的终端全在其中则停止该会话，否则停发只含这些终端的出口。</summary>
    public async Task StopTerminalsAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default)
    {
        // An empty list stops nothing.
        cancellationToken.ThrowIfCancellationRequested();
        if (terminalIds.Count == 0)
        {
            return;
        }

        var idSet = terminalIds.ToHashSet(StringComparer.Ordinal);
        var terminals = _getTerminals();
        var extensions = terminals
            .Where(t => idSet.Contains(t.Id))
            .Select(t => t.SipExtension)
            .Where(ext => !string.IsNullOrWhiteSpace(ext))
            .Select(ext => ext!.Trim())
            .ToArray();

        // Extensions are hung up across all SIP sessions in one call, not per session.
        await _sipCaller.HangupExtensionsAsync(extensions, cancellationToken).ConfigureAwait(false);

        // A session whose terminals are all listed is completed; a partial match only narrows its
        // recorded terminal list.
        foreach (var entry in _sessions.ToArray())
        {
            var remaining = entry.Value.TerminalIds.Where(id => !idSet.Contains(id)).ToArray();
            if (remaining.Length == 0)
            {
                ForceCompleteSession(entry.Key);
            }
            else if (remaining.Length != entry.Value.TerminalIds.Length)
            {
                _sessions[entry.Key] = entry.Value with { TerminalIds = remaining };
            }
        }

        foreach (var (sessionId, multicast) in _multicastSessions.ToArray())
        {
            // A multicast session is stopped if every one of its terminals is listed; with no
            // terminals at all this test is also true.
            if (multicast.TerminalIds.All(idSet.Contains))
            {
                await StopMulticastSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Otherwise only legs whose terminals are all listed stop sending; their endpoints and
            // notifications stay in place.
            foreach (var leg in multicast.Legs.Where(l => l.TerminalIds.All(idSet.Contains)))
            {
                multicast.Fanout.SetEndpointSuppressed(leg.EndpointKey, true);
            }
        }
    }

    public Task PauseAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The global flag is set under the lock before sessions are paused.
        lock (_sync)
        {
            _pausedByUser = true;
        }

        foreach (var multicast in _multicastSessions.Values)
        {
            // Each multicast session's global flag is set, and the combined pause is re-evaluated.
            multicast.GlobalPaused = true;
            ApplyMulticastPause(multicast);
        }

        // All SIP file playback is paused through the caller, and its task is returned.
        return _sipCaller.PauseFilePlaybackAsync();
    }

    public Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // Clearing the global flag does not clear per-session UserPaused, so individually
            // paused multicast sessions stay paused.
            _pausedByUser = false;
        }

        foreach (var multicast in _multicastSessions.Values)
        {
            multicast.GlobalPaused = false;
            ApplyMulticastPause(multicast);
        }

        return _sipCaller.ResumeFilePlaybackAsync();
    }

    /// <summary>查询文件会话是否已被暂停。</summary>
    public bool IsSessionPaused(string? playbackSessionId) =>
        _sipCaller.IsFileSessionPaused(playbackSessionId)
        || (!string.IsNullOrWhiteSpace(playbackSessionId)
            && _multicastSessions.TryGetValue(playbackSessionId.Trim(), out var multicast) && multicast.UserPaused);

    /// <summary>当前处于暂停状态的会话 Id（供状态栏）。</summary>
    public IReadOnlyList<string> PausedSessionIds => _sipCaller.PausedFileSessionIds
        .Concat(_multicastSessions.Where(p => p.Value.UserPaused).Select(p => p.Key)).ToArray();

    /// <summary>仅暂停指定会话的 RTP 泵送，保留 SIP 对话。</summary>
    public Task PauseSessionAsync(string? playbackSessionId, CancellationToken cancellationToken = default)
    {
        // Multicast is tried first; for SIP, only Ids with a record are forwarded, and the rest
        // complete without effect.
        cancellationToken.ThrowIfCancellationRequested();
        if (TrySetMulticastSessionPaused(playbackSessionId, true)
            || string.IsNullOrWhiteSpace(playbackSessionId)
            || !_sessions.ContainsKey(playbackSessionId.Trim()))
        {
            return Task.CompletedTask;
        }

        return _sipCaller.PauseFileSessionAsync(playbackSessionId);
    }

    /// <summary>解除该会话的暂停。</summary>
    public Task ResumeSessionAsync(string? playbackSessionId, CancellationToken cancellationToken = default)
    {
        // Unlike PauseSessionAsync, any non-blank Id that is not multicast is forwarded to the
        // caller even without a record.
        cancellationToken.ThrowIfCancellationRequested();
        if (TrySetMulticastSessionPaused(playbackSessionId, false) || string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return Task.CompletedTask;
        }

        return _sipCaller.ResumeFileSessionAsync(playbackSessionId);
    }

    /// <summary>
    /// Order: stop every multicast session with its notifications, hang up all SIP calls, then
    /// reset records and status.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var sessionId in _multicastSessions.Keys.ToArray())
        {
            await StopMulticastSessionAsync(sessionId, cancellationToken).ConfigureAwait(false);
        }

        await _sipCaller.HangupAllAsync().ConfigureAwait(false);
        // SIP records are cleared without raising SessionEnded, while stopped multicast sessions
        // do raise it.
        _sessions.Clear();
        lock (_sync)
        {
            _pausedByUser = false;
        }

        LastStatusDetail = string.Empty;
        LastSipBroadcastSucceeded = false;
    }

    /// <summary>将单条播放会话输出增益设为 1–9（与 <c>ProcessEntry.OutputLevel</c> 一致）。</summary>
    public void SetSessionOutputLevel(string? playbackSessionId, int level1to9)
    {
        // Blank Ids are ignored.
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return;
        }

        var sessionId = playbackSessionId.Trim();
        // Multicast sessions scale the fanout gain; other Ids go to the SIP caller unchanged.
        if (_multicastSessions.TryGetValue(sessionId, out var multicast))
        {
            SetMulticastOutputLevel(multicast, level1to9);
            return;
        }

        _sipCaller.SetFileSessionOutputLevel(sessionId, level1to9);
    }

    /// <summary>SIP 文件会话增益直通（<see cref="IPlaybackService"/>）。</summary>
    public void PassthroughSessionSourceGain(string? playbackSessionId)
    {
        // Only the SIP caller is involved; multicast sessions have no passthrough here.
        if (string.IsNullOrWhiteSpace(playbackSessionId))
        {
            return;
        }

        _sipCaller.PassthroughFileSessionGain(playbackSessionId.Trim());
    }

    /// <summary>
    /// The event is detached first, so a completion raised during the stop does not re-enter this
    /// service.
    /// </summary>
    public void Dispose()
    {
        _sipCaller.FileSessionPlaybackCompleted -= OnFileSessionPlaybackCompleted;
        try
        {
            // Runs StopAsync synchronously; any error is swallowed so disposal finishes.
            StopAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Blank Ids from the caller are ignored; any other Id is completed even if it has no record.
    /// </summary>
    private void OnFileSessionPlaybackCompleted(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }
        ForceCompleteSession(sessionId);
    }

    /// <summary>
    /// SIP 文件播放会话记录。
    /// </summary>
    /// <param name="SourceId">播放源 Id。</param>
    /// <param name="TerminalIds">参与终端。</param>
    /// <param name="PcmPath">PCM 缓存路径。</param>
    /// <param name="LoopFilePlayback">文件会话 EOF 回绕。</param>
    private sealed record PlaybackSessionEntry(
        string SourceId,
        string[] TerminalIds,
        string PcmPath,
        bool LoopFilePlayback);

    /// <summary>单次组播路由的一条多播出口。多路模式下，一次播放内容同时发往若干条出口。</summary>
    private sealed class MulticastLegState
    {
        /// <summary>
        /// Channel Id from the route target, used in the start status text.
        /// </summary>
        public required string ChannelId { get; init; }

        /// <summary>多播端点（<c>IP:Port</c>）——扇出器出口键与 <c>IBC_MC_END</c> 归属键。</summary>
        public required string EndpointKey { get; set; }

        /// <summary>本出口所属的终端。</summary>
        public required string[] TerminalIds { get; init; }

        /// <summary>本路会话句柄（<c>entryname</c>），换名后重发可更新音量。</summary>
        public string? McEntryName { get; set; }

        /// <summary>本路 IBC_MC_START 最近一次发送的进线音量（停播 MC_END 原样回带）；取值 1–9。</summary>
        public int PhoneVolume { get; set; } = 5;

        /// <summary>本路通知所带的 MC_ENTRY 优先级。</summary>
        public int HotspotPriority { get; set; } = 10;
    }

    /// <summary>
    /// State for one multicast session: one fanout shared by all legs, plus the pause, hold and
    /// vacate flags that decide whether it pumps.
    /// </summary>
    private sealed class MulticastPlaybackEntry
    {
        /// <summary>
        /// Settable because a source swap updates it while the legs stay the same.
        /// </summary>
        public required string SourceId { get; set; }
        public required MulticastLegState[] Legs { get; init; }
        public required PcmuRtpMulticastFanout Fanout { get; init; }
        public required Contracts.Playback.MulticastPreemptHoldKind PreemptPolicy { get; init; }
        /// <summary>
        /// Preempt hold flag, read by media-active checks, EOF handling and ApplyMulticastPause.
        /// </summary>
        public bool PreemptSuspended { get; set; }
        /// <summary>
        /// Per-session pause from PauseSessionAsync; GlobalPaused below comes from PauseAsync, and
        /// either one stops the pump.
        /// </summary>
        public bool UserPaused { get; set; }
        public bool GlobalPaused { get; set; }
        /// <summary>
        /// Computed on every read from the legs, with duplicates removed; an empty set of legs
        /// yields an empty array.
        /// </summary>
        public string[] TerminalIds => Legs.SelectMany(l => l.TerminalIds).Distinct(StringComparer.Ordinal).ToArray();
        /// <summary>
        /// Read straight from the fanout, so it changes as soon as the fanout stops.
        /// </summary>
        public bool AnyPumpActive => Fanout.IsActive;
        /// <summary>Hotspot 插播：已移交 SIP 的终端（换端口时须排除）。</summary>
        public HashSet<string> VacatedTerminalIds { get; } = new(StringComparer.Ordinal);
        /// <summary>混合 Hotspot Leg：换端口后待 <c>IBC_MC_END</c> 清理的旧端点。</summary>
        public List<AbandonedHotspotEndpoint> AbandonedEndpoints { get; } = new();
        /// <summary>
        /// Lock object used only by OnMulticastFanoutCompleted to serialise end-of-track handling.
        /// </summary>
        public object TrackEndGate { get; } = new();
    }

    /// <summary>
    /// An endpoint a leg moved away from during a Hotspot vacate, kept so its listeners can be told
    /// to stop later.
    /// </summary>
    private sealed class AbandonedHotspotEndpoint
    {
        /// <summary>
        /// The old "host:port"; it stays in the owner map until the session stops.
        /// </summary>
        public required string EndpointKey { get; init; }
        /// <summary>
        /// All non-blank terminals of the leg before the move; used when releasing the endpoint at
        /// session stop.
        /// </summary>
        public required string[] TerminalIds { get; init; }
        /// <summary>
        /// Terminals moved to the new port; only they get the delayed stop for the old port after
        /// the settle wait.
        /// </summary>
        public required string[] StayerTerminalIds { get; init; }
        /// <summary>
        /// Entry name from the old port's start message, repeated in the stop so it matches.
        /// </summary>
        public string? McEntryName { get; init; }
        public int PhoneVolume { get; init; }
        public int HotspotPriority { get; init; }
    }
}
