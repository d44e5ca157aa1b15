using AllaDor.Contracts.Sip;

namespace AllaDor.Contracts.Playback;

/// <summary>本机文件广播 → 组播 RTP 发送（与 SIP 收侧 MulticastReceive 配合）。</summary>
public sealed class BroadcastMulticastPlaybackOptions
{
    /// <summary>
    /// Configuration key for these options. The init-only setters fix the values once they are
    /// bound.
    /// </summary>
    public const string SectionName = "BroadcastMulticastPlayback";

    public bool Enabled { get; init; } = true;

    /// <summary>热点音乐走组播发流，文件广播默认仍为热点 SIP 推流。</summary>
    public BroadcastFileMediaDeliveryMode DeliveryMode { get; init; } =
        BroadcastFileMediaDeliveryMode.SipHotspot;

    public byte HotspotRtpPayloadType { get; init; } = 9;

    public string HotspotDomain { get; init; } = SipHotspotProtocol.DefaultDomain;

    /// <summary>热点文件广播组播发送失败时是否回退 SIP 推流。</summary>
    public bool AllowSipFallback { get; init; }
}
