namespace AllaDor.Contracts.Sip;

/// <summary>SIP 上行（终端 → 本机）解码后 8kHz 单声道 PCM 的分发中心。</summary>
public interface ISipInboundAudioHub
{
    /// <summary>发布一帧样本；订阅方收到副本（调用方会复用缓冲区）。</summary>
    void PublishPcm8kMono(ReadOnlySpan<short> samples);

    /// <summary>
    /// Handlers receive a copied array, so they may keep it after returning.
    /// </summary>
    event Action<short[]>? Pcm8kMonoPublished;
}
