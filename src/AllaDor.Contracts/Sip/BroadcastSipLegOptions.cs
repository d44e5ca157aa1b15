namespace AllaDor.Contracts.Sip;

/// <summary>
/// 终端 SIP leg 接续策略（与多码流 borrow / 热点优先兼容）。
/// </summary>
public sealed class BroadcastSipLegOptions
{
    public bool SeamlessFilePreemption { get; init; }

    /// <summary>热点优先挂起文件任务时，在不活跃的 5006 上预挂 SIP 终端 leg（配合恢复时 old↔new 替换）。</summary>
    public bool UseLegBorrow { get; init; }

    public bool TryBorrowOnFilePlay => UseLegBorrow || SeamlessFilePreemption;

    /// <summary>
    /// This is always the exact opposite of TryBorrowOnFilePlay. Legs are hung up only when neither
    /// borrowing nor seamless preemption is on.
    /// </summary>
    public bool HangupLegsOnPreemptSuspend => !UseLegBorrow && !SeamlessFilePreemption;
}
