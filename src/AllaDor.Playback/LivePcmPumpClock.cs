namespace AllaDor.Playback;

/// <summary>实时 PCM 泵送节拍：20 ms 一帧；落后过多时重新对齐，避免突发补发。</summary>
public static class LivePcmPumpClock
{
    public static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(20);

    /// <summary>允许追赶的最大落后帧数。</summary>
    private const int MaxCatchUpFrames = 3;

    /// <summary>发送一帧后计算下一帧到期时间。</summary>
    public static TimeSpan AdvanceAfterSend(TimeSpan nextDue, TimeSpan elapsed, TimeSpan period)
    {
        var next = nextDue + period;
        // Example with a 20 ms period: nextDue 100 gives next 120. If elapsed is 190, the lag of
        // 70 exceeds 60, so the next due time is 210 rather than a burst of catch-up frames.
        return elapsed - next > period * MaxCatchUpFrames ? elapsed + period : next;
    }
}
