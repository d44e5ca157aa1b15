namespace AllaDor.Contracts.Playback;

/// <summary>文件会话被插播抢占时的保持方式。</summary>
public enum MulticastPreemptHoldKind
{
    /// <summary>
    /// Zero value, so an unset hold kind reads as None.
    /// </summary>
    None,

    /// <summary>SIP 文件 leg 挂起保持。</summary>
    HoldRtp,

    /// <summary>仅 RTP 组播：暂停泵送，结束时发 IBC_MC_END。</summary>
    RtpOnly,

    /// <summary>暂停组播泵送。</summary>
    PausePump,

    /// <summary>热点双流：继续泵送，由终端 MC 优先级选流。</summary>
    DualStreamHold
}
