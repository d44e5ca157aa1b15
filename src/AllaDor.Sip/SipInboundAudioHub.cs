using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

/// <summary>SIP 下行解码 PCM 的分发：同步复制一份交给每个订阅方。</summary>
public sealed class SipInboundAudioHub : ISipInboundAudioHub
{
    public event Action<short[]>? Pcm8kMonoPublished;

    public void PublishPcm8kMono(ReadOnlySpan<short> samples)
    {
        if (samples.IsEmpty || Pcm8kMonoPublished is not { } handlers)
            return;

        // Each handler receives its own copy, so handlers cannot affect one another's samples.
        foreach (Action<short[]> handler in handlers.GetInvocationList())
            handler(samples.ToArray());
    }
}
