using AllaDor.Contracts.Sip;

namespace AllaDor.Tests.Core;

/// <summary>SIP 呼叫层替身：终端均即时接通；记录文件会话的呼叫、抢占挂起、恢复与挂断（不收发报文）。</summary>
internal sealed class FakeSipBroadcastCaller : ISipBroadcastCaller
{
    private readonly object _sync = new();
    private readonly Dictionary<string, string[]> _files = new();
    private readonly HashSet<string> _suspended = new();
    private readonly HashSet<string> _paused = new();

    /// <summary>按发生顺序记录：call / suspend / resume / hangup + 会话 Id。</summary>
    public List<string> Log { get; } = [];

    public string[] LiveExtensions { get; private set; } = [];

    public event Action<string>? FileSessionPlaybackCompleted;
    public Func<string, bool>? TryContinueAfterFileEof { get; set; }

    public string[] ExtensionsOf(string sessionId)
    {
        lock (_sync) return _files.GetValueOrDefault(sessionId) ?? [];
    }

    /// <summary>模拟文件播完挂机。</summary>
    public void CompleteFile(string sessionId)
    {
        lock (_sync) _files.Remove(sessionId);
        FileSessionPlaybackCompleted?.Invoke(sessionId);
    }

    private void Record(string entry)
    {
        lock (_sync) Log.Add(entry);
    }

    private static SipBroadcastCallResult Connected(int count) => new() { RequestedCount = count, ConnectedCount = count };

    public Task<SipBroadcastCallResult> CallAndPlayAsync(IEnumerable<SipBroadcastTarget> targets, string pcm8kMonoRawPath,
        CancellationToken cancellationToken = default, string? fileSessionId = null, bool hangupBeforeStart = true, bool loopFilePlayback = false)
    {
        var extensions = targets.Select(t => t.Extension).ToArray();
        lock (_sync) _files[fileSessionId!] = extensions;
        Record("call " + fileSessionId);
        return Task.FromResult(Connected(extensions.Length));
    }

    public Task<SipBroadcastCallResult> CallAndTalkAsync(IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken = default, bool hangupOthersFirst = true, bool returnWhenFirstConnected = false)
    {
        LiveExtensions = targets.Select(t => t.Extension).ToArray();
        Record("talk");
        return Task.FromResult(Connected(LiveExtensions.Length));
    }

    public Task HangupLiveCallsAsync(CancellationToken cancellationToken = default)
    {
        LiveExtensions = [];
        Record("hangup-live");
        return Task.CompletedTask;
    }

    public Task SuspendFileSessionForPreemptionAsync(string fileSessionId, IEnumerable<string> extensions, CancellationToken cancellationToken = default)
    {
        lock (_sync) _suspended.Add(fileSessionId);
        Record("suspend " + fileSessionId);
        return Task.CompletedTask;
    }

    public Task ResumeFileSessionAsync(string fileSessionId)
    {
        bool wasSuspended;
        lock (_sync)
        {
            _paused.Remove(fileSessionId);
            wasSuspended = _suspended.Remove(fileSessionId);
        }

        if (wasSuspended)
            Record("resume " + fileSessionId);
        return Task.CompletedTask;
    }

    public Task HangupPlaybackSessionAsync(string fileSessionId, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            _files.Remove(fileSessionId);
            _suspended.Remove(fileSessionId);
        }

        Record("hangup " + fileSessionId);
        return Task.CompletedTask;
    }

    public bool IsFileSessionActive(string fileSessionId)
    {
        lock (_sync) return _files.ContainsKey(fileSessionId);
    }

    public bool IsFileSessionPreemptSuspended(string fileSessionId)
    {
        lock (_sync) return _suspended.Contains(fileSessionId);
    }

    public bool IsFileExtensionConnected(string fileSessionId, string extension) => ExtensionsOf(fileSessionId).Contains(extension);

    public bool IsFileSessionPaused(string fileSessionId)
    {
        lock (_sync) return _paused.Contains(fileSessionId);
    }

    public IReadOnlyList<string> PausedFileSessionIds
    {
        get { lock (_sync) return _paused.ToArray(); }
    }

    public Task PauseFileSessionAsync(string fileSessionId)
    {
        lock (_sync) _paused.Add(fileSessionId);
        return Task.CompletedTask;
    }

    public bool IsFilePlaybackPaused { get; private set; }

    public Task PauseFilePlaybackAsync()
    {
        IsFilePlaybackPaused = true;
        return Task.CompletedTask;
    }

    public Task ResumeFilePlaybackAsync()
    {
        IsFilePlaybackPaused = false;
        return Task.CompletedTask;
    }

    public bool HasActiveCalls
    {
        get { lock (_sync) return _files.Count > 0 || LiveExtensions.Length > 0; }
    }

    public Task HangupAllAsync()
    {
        lock (_sync) _files.Clear();
        LiveExtensions = [];
        return Task.CompletedTask;
    }

    public Task<SipBroadcastCallResult> ReconnectFileSessionAsync(string fileSessionId, IEnumerable<SipBroadcastTarget> targets,
        CancellationToken cancellationToken = default) => Task.FromResult(Connected(targets.Count()));

    public bool TryReplaceFileSessionPcm(string fileSessionId, string pcm8kMonoRawPath, bool loopFilePlayback = false) => true;
    public bool IsFileSessionLegRecoveryPending(string fileSessionId) => false;
    public Task ReconcileFilePlaybackSessionAsync(string fileSessionId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void WarmUpTransport() { }
    public Task RebindTransportAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task PauseLiveExtensionsForPreemptionAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task ResumeLiveExtensionsFromPreemptionAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void PushLivePcm8kMono(short[] samples) { }
    public Task HangupExtensionsAsync(IEnumerable<string> extensions, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public bool AnyLiveExtensionsActive(IEnumerable<string> extensions) => LiveExtensions.Intersect(extensions).Any();
    public bool IsFileSessionBorrowRestoreInProgress(string fileSessionId) => false;
    public void SetFileSessionOutputLevel(string fileSessionId, int level1to9) { }
    public void PassthroughFileSessionGain(string fileSessionId) { }
    public void SetLiveOutputLevel(int level1to9) { }
    public void PassthroughLiveGain() { }

    public Task NotifyHotspotMusicMulticastStartAsync(IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain = SipHotspotProtocol.DefaultDomain, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task NotifyHotspotMusicMulticastStopAsync(IReadOnlyList<SipHotspotMusicNotifyTarget> targets,
        string hotspotDomain = SipHotspotProtocol.DefaultDomain, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Dispose() { }
}
