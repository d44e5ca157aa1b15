namespace AllaDor.Contracts.Playback;

/// <summary>文件广播的媒体投送方式。</summary>
public enum BroadcastFileMediaDeliveryMode
{
    /// <summary>热点 SIP 推流（默认）。</summary>
    SipHotspot,

    /// <summary>普通组播 RTP。</summary>
    Multicast,

    /// <summary>热点组播：IBC_MC_START/END 通知 + 会话端口。</summary>
    Hotspot
}
