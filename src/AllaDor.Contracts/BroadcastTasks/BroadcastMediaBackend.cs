namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>广播引擎使用的媒体后端。</summary>
public enum BroadcastMediaBackend
{
    Sip,
    SipHotspot,
    Multicast,

    /// <summary>本机转播的 SIP 实时 leg。</summary>
    Loopback,

    /// <summary>浏览器 / 调度台采集（喊话）。</summary>
    ClientCapture,

    /// <summary>服务器本机声音采集（本机播放）。</summary>
    ServerLoopback
}
