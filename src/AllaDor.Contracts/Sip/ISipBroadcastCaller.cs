/*
 * Declares the contract for outbound SIP broadcast calls that play either a raw 8 kHz mono PCM
 * file, tracked under a string file session id, or live PCM pushed by the caller. File sessions
 * can be paused, suspended for preemption, reconnected, given new audio and given their own output
 * level. Live legs are addressed by lists of extensions. Because the interface extends
 * IDisposable, whoever owns an implementation must dispose it.
 */
namespace AllaDor.Contracts.Sip;

public interface ISipBroadcastCaller : IDisposable
{
    /// <summary>
    /// Handlers receive the file session id as a string.
    /// </summary>
    event Action<string>? FileSessionPlaybackCompleted;
    /// <summary>
    /// Settable hook that takes a file session id and returns a bool; null means no hook is set.
    /// </summary>
    Func<string, bool>? TryContinueAfterFileEof { get; set; }

    /// <summary>
    /// Returns a bool instead of throwing, so callers must check it to learn whether the session
    /// took the new PCM file.
    /// </summary>
    bool TryReplaceFileSessionPcm(
        string fileSessionId,
        string pcm8kMonoRawPath,
        bool loopFilePlayback = false);
    bool HasActiveCalls { get; }

    bool IsFileSessionActive(string fileSessionId);

    bool IsFileSessionLegRecoveryPending(string fileSessionId);

    Task ReconcileFilePlaybackSessionAsync(
        string fileSessionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 临时叫通话前预热 SIP 广播发射链：主动 rebind 一次，但不中断当前已接通的文件/对讲会话。
    /// </summary>
    void WarmUpTransport();

    /// <summary>
    /// 刷新本机广播 host:port，避免仍为 127.0.0.1。
    /// </summary>
    Task RebindTransportAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// fileSessionId is optional, and hangupBeforeStart defaults to true, so a caller has to pass
    /// false explicitly to ask that other calls be kept.
    /// </summary>
    Task<SipBroadcastCallResult> CallAndPlayAsync(
        IEnumerable<SipBroadcastTarget> targets,
        string pcm8kMonoRawPath,
        CancellationToken cancellationToken = default,
        string? fileSessionId = null,
        bool hangupBeforeStart = true,
        bool loopFilePlayback = false);

    /// <summary>
    /// Both flags are optional; returnWhenFirstConnected is off unless the caller sets it.
    /// </summary>
    Task<SipBroadcastCallResult> CallAndTalkAsync(
        IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken = default,
        bool hangupOthersFirst = true,
        bool returnWhenFirstConnected = false);

    /// <summary>
    /// 暂停/恢复实时腿但保留通话（用于远控/紧急叠播时软隔离实时线路）。
    /// </summary>
    Task PauseLiveExtensionsForPreemptionAsync(
        IEnumerable<string> extensions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same kind of extension list as PauseLiveExtensionsForPreemptionAsync.
    /// </summary>
    Task ResumeLiveExtensionsFromPreemptionAsync(
        IEnumerable<string> extensions,
        CancellationToken cancellationToken = default);

    /// <summary>实时对讲推流。</summary>
    void PushLivePcm8kMono(short[] samples);
    Task HangupAllAsync();

    /// <summary>
    /// Addresses one file session by id, unlike HangupAllAsync, which takes no id.
    /// </summary>
    Task HangupPlaybackSessionAsync(
        string fileSessionId,
        CancellationToken cancellationToken = default);

    Task HangupExtensionsAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default);
    /// <summary>
    /// A synchronous check over the given extensions, unlike the async hangup calls around it.
    /// </summary>
    bool AnyLiveExtensionsActive(IEnumerable<string> extensions);
    /// <summary>挂断当前所有实时腿（文件叠播存在时保留文件线路）。</summary>
    Task HangupLiveCallsAsync(CancellationToken cancellationToken = default);

    // ── 暂停/继续 ──
    bool IsFilePlaybackPaused { get; }
    /// <summary>
    /// These take no session id, unlike the per-session pause and resume calls below.
    /// </summary>
    Task PauseFilePlaybackAsync();
    Task ResumeFilePlaybackAsync();

    // ── 按任务（file session）控制 ──
    IReadOnlyList<string> PausedFileSessionIds { get; }
    bool IsFileSessionPaused(string fileSessionId);
    Task PauseFileSessionAsync(string fileSessionId);
    Task ResumeFileSessionAsync(string fileSessionId);

    bool IsFileSessionPreemptSuspended(string fileSessionId);

    bool IsFileSessionBorrowRestoreInProgress(string fileSessionId);

    /// <summary>
    /// 检查指定文件会话中的特定分机是否已实际 bridge 成功（呼通）。
    /// </summary>
    bool IsFileExtensionConnected(string fileSessionId, string extension);

    // ── 抢占流 ──
    Task SuspendFileSessionForPreemptionAsync(string fileSessionId, IEnumerable<string> extensions, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a file session id plus targets and returns a call result.
    /// </summary>
    Task<SipBroadcastCallResult> ReconnectFileSessionAsync(
        string fileSessionId,
        IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Per-session counterpart of SetLiveOutputLevel; the level is an int whose parameter name
    /// reads 1 to 9.
    /// </summary>
    void SetFileSessionOutputLevel(string fileSessionId, int level1to9);

    void PassthroughFileSessionGain(string fileSessionId);
    void SetLiveOutputLevel(int level1to9);
    void PassthroughLiveGain();

    /// <summary>
    /// hotspotDomain defaults to SipHotspotProtocol.DefaultDomain, and the stop method uses the
    /// same default.
    /// </summary>
    Task NotifyHotspotMusicMulticastStartAsync(
        IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain = SipHotspotProtocol.DefaultDomain,
        CancellationToken cancellationToken = default);

    Task NotifyHotspotMusicMulticastStopAsync(
        IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain = SipHotspotProtocol.DefaultDomain,
        CancellationToken cancellationToken = default);
}
