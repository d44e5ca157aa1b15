/*
 * Contract for file broadcasting over multicast, hotspot multicast or SIP streaming. It adds
 * whole-service and per-session pause, resume, stop, volume and source replacement to the
 * per-session IBroadcastFileMedia surface. The coordinator starts sessions through StartAsync.
 * After stopping its own sessions, it calls StopAsync if IsPlaying or IsPaused is still set.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>文件广播播放服务（组播 / 热点 / SIP 推流）。</summary>
public interface IPlaybackService : IBroadcastFileMedia
{
    /// <summary>当前曲目播完（播放列表据此换曲）。</summary>
    event Action<string>? TrackEnded;

    bool IsPlaying { get; }

    bool IsPaused { get; }

    string? CurrentSourceId { get; }

    IReadOnlyList<string> CurrentTerminalIds { get; }

    IReadOnlyList<string> PausedSessionIds { get; }

    string LastStatusDetail { get; }

    bool LastSipBroadcastSucceeded { get; }

    /// <summary>
    /// The coordinator passes its trimmed session Id, only the terminals left after blocking, and
    /// its loop flag as loopFilePlayback.
    /// </summary>
    Task StartAsync(
        AudioSource source,
        IReadOnlyList<string> terminalIds,
        string? playbackSessionId,
        bool loopFilePlayback = false,
        CancellationToken cancellationToken = default);

    bool TryReplaceSessionSource(string playbackSessionId, AudioSource source, bool loopFilePlayback = false);

    void SetHotspotNotifyPhoneVolume(string playbackSessionId, int level1to9);

    void SetHotspotNotifyPriority(string playbackSessionId, int renlelinPriority0to100);

    Task<bool> TryRefreshHotspotMulticastVolumeAsync(
        string playbackSessionId,
        int level1to9,
        CancellationToken cancellationToken = default);

    void ReconcileActiveSessions();

    Task ReconcileActiveSessionsAsync(CancellationToken cancellationToken = default);

    Task StopTerminalsAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default);

    Task PauseAsync(CancellationToken cancellationToken = default);

    Task ResumeAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    bool IsSessionPaused(string? playbackSessionId);

    Task PauseSessionAsync(string? playbackSessionId, CancellationToken cancellationToken = default);

    Task ResumeSessionAsync(string? playbackSessionId, CancellationToken cancellationToken = default);

    void SetSessionOutputLevel(string? playbackSessionId, int level1to9);

    void PassthroughSessionSourceGain(string? playbackSessionId);
}
