namespace AllaDor.Core.Services;

/// <summary>
/// 日计划到点判定与调度器唤醒间隔计算。
/// </summary>
public static class ScheduleDueTiming
{
    /// <summary>到点判定窗口：目标时刻之后 45 秒内视为到点。</summary>
    public static readonly TimeSpan MatchWindow = TimeSpan.FromSeconds(45);

    /// <summary>等待下次到点的最大时长。</summary>
    public static readonly TimeSpan MaxWakeDelay = TimeSpan.FromSeconds(30);

    /// <summary>避免忙等的下限。</summary>
    public static readonly TimeSpan MinWakeDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// 目标时刻是否已到且未超出窗口：闭区间 [target, target + window]。
    /// </summary>
    public static bool IsDueAfterTarget(TimeOnly now, TimeOnly target, TimeSpan window)
    {
        // TimeOnly subtraction wraps past midnight, so target 23:59:50 and now 00:00:20 give 30 s
        // (due), while now 10 s before the target gives 23:59:50 (not due).
        TimeSpan elapsed = now - target;
        return elapsed >= TimeSpan.Zero && elapsed <= window;
    }

    /// <summary>
    /// 启动重试场景：判定「此刻」是否落在当天的 [Start, WindowEnd) 区间内；
    /// 跨日窗口（WindowEnd &lt; Start）下只判定 now ≥ Start 的当日部分。
    /// </summary>
    public static bool IsCatchUpEligible(TimeOnly now, TimeOnly start, TimeOnly windowEnd)
    {
        // Equal start and end make an empty window that is never eligible.
        if (windowEnd > start)
            return now >= start && now < windowEnd;

        return windowEnd < start && now >= start;
    }

    /// <summary>
    /// 跨日窗口（<c>WindowEnd &lt; Start</c>）下，判定此刻是否处于次日清晨、仍早于 <c>WindowEnd</c>。
    /// </summary>
    public static bool IsOvernightMorningCatchUpEligible(TimeOnly now, TimeOnly start, TimeOnly windowEnd)
        => windowEnd < start && now < windowEnd;

    /// <summary>
    /// 计算距离最近目标的睡眠时长，限制在 [MinWakeDelay, MaxWakeDelay] 内。
    /// </summary>
    public static TimeSpan ComputeWakeDelay(DateTime nowLocal, IEnumerable<DateTime> nextTargets)
    {
        // 任一目标已到或已过 → 立即以 MinWakeDelay 唤醒；无目标时返回 MaxWakeDelay。
        TimeSpan? nearest = null;
        foreach (DateTime target in nextTargets)
        {
            TimeSpan delta = target - nowLocal;
            // Returns at once on any past-due target without scanning the rest.
            if (delta <= TimeSpan.Zero)
                return MinWakeDelay;

            if (nearest is null || delta < nearest.Value)
                nearest = delta;
        }

        if (nearest is null || nearest.Value > MaxWakeDelay)
            return MaxWakeDelay;

        // For example, a nearest target 20 ms away wakes at 50 ms, and one 45 s away wakes at 30
        // s.
        return nearest.Value < MinWakeDelay ? MinWakeDelay : nearest.Value;
    }
}
