namespace AllaDor.Contracts.Playback;

/// <summary>喊话采集（浏览器麦克风 PCM → SIP 实时通话）。</summary>
public interface ICaptureService
{
    /// <summary>喊话期间终端回传的 8 kHz 单声道样本（供喊话端收听）。</summary>
    event Action<short[]>? TerminalPcm8kMonoReceived;

    bool IsCapturing { get; }

    IReadOnlyList<string> CurrentTerminalIds { get; }

    /// <summary>
    /// Pushed PCM is 2 bytes per sample, so a 20 ms frame at 8 kHz is 160 samples, or 320 bytes.
    /// </summary>
    Task StartAsync(IReadOnlyList<string> terminalIds, CancellationToken cancellationToken = default);

    /// <summary>推入 16 bit 小端 8 kHz 单声道 PCM。</summary>
    void PushPcm8kMono(ReadOnlySpan<byte> pcm16le);

    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>喊话输出音量 1～9。</summary>
    void SetOutputLevel(int level1to9);
}
