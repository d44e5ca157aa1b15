/*
 * Stands in for the SIP call layer in the broadcast pipeline tests. Every target of a file or talk
 * call connects at once. File sessions are kept as a map from Id to extensions plus a suspended
 * set and a paused set, all behind one lock. State changes that matter for ordering go through
 * Record, which applies the change and appends its Log entry in the same locked step. CompleteFile
 * imitates a file ending by dropping the session and raising FileSessionPlaybackCompleted.
 */
using AllaDor.Contracts.Sip;

namespace AllaDor.Tests.Core;

/// <summary>SIP 呼叫层替身：终端均即时接通；记录文件会话的呼叫、抢占挂起、恢复与挂断（不收发报文）。播出链走不到的成员抛 NotSupportedException。</summary>
internal sealed class FakeSipBroadcastCaller : ISipBroadcastCaller
{
    /// <summary>
    /// _sync guards the three collections, Log and LiveExtensions in every helper below.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps a session Id to the extensions its file call reached; a key being present is what makes
    /// the session active.
    /// </summary>
    private readonly Dictionary<string, string[]> _files = new();
    /// <summary>
    /// Sessions suspended by preemption; ResumeFileSessionAsync logs a resume only for Ids found
    /// here.
    /// </summary>
    private readonly HashSet<string> _suspended = new();
    /// <summary>
    /// Sessions paused by Id, cleared again by ResumeFileSessionAsync.
    /// </summary>
    private readonly HashSet<string> _paused = new();

    /// <summary>按发生顺序记录：call / suspend / resume / hangup + 会话 Id。</summary>
    public List<string> Log { get; } = [];

    /// <summary>
    /// Extensions of the current talk call, replaced by CallAndTalkAsync and emptied by the hangup
    /// methods.
    /// </summary>
    public string[] LiveExtensions { get; private set; } = [];

    public event Action<string>? FileSessionPlaybackCompleted;
    /// <summary>
    /// The fake only stores this hook and never calls it.
    /// </summary>
    public Func<string, bool>? TryContinueAfterFileEof { get; set; }

    /// <summary>
    /// Returns the array stored for the Id, read under the lock, or an empty array for an unknown
    /// Id.
    /// </summary>
    public string[] ExtensionsOf(string id) => Sync(() => _files.GetValueOrDefault(id) ?? []);

    /// <summary>模拟文件播完挂机。</summary>
    public void CompleteFile(string id)
    {
        // The session is removed before the event fires, so handlers already see it as inactive,
        // and the event runs without the lock held.
        Locked(() => _files.Remove(id));
        FileSessionPlaybackCompleted?.Invoke(id);
    }

    /// <summary>
    /// Runs a read under the lock and returns its value.
    /// </summary>
    private T Sync<T>(Func<T> action)
    {
        lock (_sync) return action();
    }

    /// <summary>
    /// Applies a change under the lock and returns a completed task, so the async interface members
    /// can return it directly.
    /// </summary>
    private Task Locked(Action change)
    {
        lock (_sync) change();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The change and its Log entry happen in one locked step, so no reader sees the state updated
    /// without its entry.
    /// </summary>
    private Task Record(string entry, Action? change = null) => Locked(() => { change?.Invoke(); Log.Add(entry); });

    /// <summary>
    /// A new exception on each use, thrown by the members listed last.
    /// </summary>
    private static NotSupportedException No => new();

    /// <summary>
    /// Reports every requested target as connected.
    /// </summary>
    private static Task<SipBroadcastCallResult> Connected(int count) =>
        Task.FromResult(new SipBroadcastCallResult { RequestedCount = count, ConnectedCount = count });

    public Task<SipBroadcastCallResult> CallAndPlayAsync(IEnumerable<SipBroadcastTarget> targets, string pcm8kMonoRawPath,
        CancellationToken cancellationToken, string? id, bool hangupBeforeStart, bool loopFilePlayback)
    {
        var extensions = targets.Select(t => t.Extension).ToArray();
        // File calls must carry an Id: it keys _files, and a null key would throw.
        Record("call " + id, () => _files[id!] = extensions);
        return Connected(extensions.Length);
    }

    public Task<SipBroadcastCallResult> CallAndTalkAsync(IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken, bool hangupOthersFirst, bool returnWhenFirstConnected)
    {
        // The locked update finishes before Connected runs, so the count returned is that of the
        // new LiveExtensions.
        Record("talk", () => LiveExtensions = targets.Select(t => t.Extension).ToArray());
        return Connected(LiveExtensions.Length);
    }

    /// <summary>挂断实时通话前调用（如取消令牌）；之后与真实呼叫层一样先查令牌。</summary>
    public Action? BeforeHangupLive { get; set; }

    public Task HangupLiveCallsAsync(CancellationToken cancellationToken)
    {
        // The hook runs first so a test can cancel the token; the check then throws before
        // hangup-live is logged or LiveExtensions is cleared.
        BeforeHangupLive?.Invoke();
        cancellationToken.ThrowIfCancellationRequested();
        return Record("hangup-live", () => LiveExtensions = []);
    }

    /// <summary>
    /// Only marks the session suspended; its extensions stay in _files, so it still counts as
    /// active.
    /// </summary>
    public Task SuspendFileSessionForPreemptionAsync(string id, IEnumerable<string> extensions, CancellationToken cancellationToken) =>
        Record("suspend " + id, () => _suspended.Add(id));

    /// <summary>
    /// Clears any pause, then logs resume only when the session was suspended; resuming a merely
    /// paused or unknown session logs nothing.
    /// </summary>
    public Task ResumeFileSessionAsync(string id) =>
        Sync(() => { _paused.Remove(id); return _suspended.Remove(id); }) ? Record("resume " + id) : Task.CompletedTask;

    /// <summary>
    /// Drops the session and its suspended mark under one lock together with the hangup entry.
    /// </summary>
    public Task HangupPlaybackSessionAsync(string id, CancellationToken cancellationToken) =>
        Record("hangup " + id, () => { _files.Remove(id); _suspended.Remove(id); });

    /// <summary>
    /// Clears all file sessions and live extensions without writing to Log.
    /// </summary>
    public Task HangupAllAsync() => Locked(() => { _files.Clear(); LiveExtensions = []; });

    public bool IsFileSessionActive(string id) => Sync(() => _files.ContainsKey(id));
    public bool IsFileSessionPreemptSuspended(string id) => Sync(() => _suspended.Contains(id));
    public bool IsFileExtensionConnected(string id, string extension) => ExtensionsOf(id).Contains(extension);
    public bool IsFileSessionPaused(string id) => Sync(() => _paused.Contains(id));
    /// <summary>
    /// Returns a copy taken under the lock.
    /// </summary>
    public IReadOnlyList<string> PausedFileSessionIds => Sync(() => _paused.ToArray());
    /// <summary>
    /// Pauses are never logged, so they show only through PausedFileSessionIds and
    /// IsFileSessionPaused.
    /// </summary>
    public Task PauseFileSessionAsync(string id) => Locked(() => _paused.Add(id));
    /// <summary>
    /// Global pause and resume do nothing here and leave no trace in Log.
    /// </summary>
    public Task PauseFilePlaybackAsync() => Task.CompletedTask;
    public Task ResumeFilePlaybackAsync() => Task.CompletedTask;
    /// <summary>
    /// Leg recovery and borrow-restore are never pending in the fake.
    /// </summary>
    public bool IsFileSessionLegRecoveryPending(string id) => false;
    public bool IsFileSessionBorrowRestoreInProgress(string id) => false;
    public Task ReconcileFilePlaybackSessionAsync(string id, CancellationToken cancellationToken) => Task.CompletedTask;
    public void WarmUpTransport() { }
    public void SetFileSessionOutputLevel(string id, int level1to9) { }
    public void SetLiveOutputLevel(int level1to9) { }
    public void PassthroughLiveGain() { }
    public void Dispose() { }

    public bool IsFilePlaybackPaused => throw No;
    public bool HasActiveCalls => throw No;
    public Task<SipBroadcastCallResult> ReconnectFileSessionAsync(string id, IEnumerable<SipBroadcastTarget> targets, CancellationToken ct) => throw No;
    public bool TryReplaceFileSessionPcm(string id, string pcm8kMonoRawPath, bool loopFilePlayback) => throw No;
    public Task RebindTransportAsync(CancellationToken ct) => throw No;
    public Task PauseLiveExtensionsForPreemptionAsync(IEnumerable<string> extensions, CancellationToken ct) => throw No;
    public Task ResumeLiveExtensionsFromPreemptionAsync(IEnumerable<string> extensions, CancellationToken ct) => throw No;
    public void PushLivePcm8kMono(short[] samples) => throw No;
    /// <summary>
    /// Unlike its neighbours this member completes without effect instead of throwing.
    /// </summary>
    public Task HangupExtensionsAsync(IEnumerable<string> extensions, CancellationToken ct) => Task.CompletedTask;
    public bool AnyLiveExtensionsActive(IEnumerable<string> extensions) => throw No;
    public void PassthroughFileSessionGain(string id) => throw No;
    public Task NotifyHotspotMusicMulticastStartAsync(IReadOnlyList<SipHotspotMusicNotifyTarget> targets, string domain, CancellationToken ct) => throw No;
    public Task NotifyHotspotMusicMulticastStopAsync(IReadOnlyList<SipHotspotMusicNotifyTarget> targets, string domain, CancellationToken ct) => throw No;
}
