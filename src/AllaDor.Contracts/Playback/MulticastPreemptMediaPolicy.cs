namespace AllaDor.Contracts.Playback;

/// <summary>组播文件会话的抢占保持策略（按投送方式）。</summary>
public static class MulticastPreemptMediaPolicy
{
    /// <summary>热点组播双流保持；普通组播暂停泵送。</summary>
    public static MulticastPreemptHoldKind ForDelivery(BroadcastFileMediaDeliveryMode mode) =>
        mode == BroadcastFileMediaDeliveryMode.Hotspot
            ? MulticastPreemptHoldKind.DualStreamHold
            : MulticastPreemptHoldKind.PausePump;

    /// <summary>被抢占期间是否继续泵送（否则暂停，恢复时再放开）。</summary>
    public static bool KeepPumping(MulticastPreemptHoldKind hold) =>
        hold == MulticastPreemptHoldKind.DualStreamHold;

    /// <summary>保持期间播到文件尾是否照常收尾 / 换曲（仅泵送未停时才会到达文件尾）。</summary>
    public static bool AllowEofWhileHeld(MulticastPreemptHoldKind hold) => KeepPumping(hold);
}
