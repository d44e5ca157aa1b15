/*
 * Keeps task priorities in 0..100, chooses default priorities by category, decides preemption by
 * strict comparison, and names the closest tier for display. Every public method clamps first, so
 * -5 acts as 0 and 250 acts as 100.
 */
namespace AllaDor.Contracts.Playback;

/// <summary>
/// 任务优先级（仅用户可调，32 位）：预设档位 + 高位区间排序。
/// 热点 MC 第二 socket 策略见 <see cref="BroadcastMediaTransitionKind.HotspotPriorityHold"/>。
/// </summary>
public static class BroadcastPriorityPolicy
{
    public const int TierLow = 40;
    public const int TierMedium = 55;
    public const int TierHigh = 70;
    public const int Default = 50;
    public const int EmergencyTask = 100;

    /// <summary>新建任务的默认预设档位（值随类别不同）。</summary>
    public static int DefaultForCategory(string? category)
    {
        // Category matching ignores case; null, "music" and unknown categories all end at
        // TierMedium.
        if (string.Equals(category, "emergency", StringComparison.OrdinalIgnoreCase))
            return EmergencyTask;
        if (string.Equals(category, "scheduled", StringComparison.OrdinalIgnoreCase))
            return TierLow;
        if (string.Equals(category, "shout", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "local", StringComparison.OrdinalIgnoreCase))
            return TierHigh;
        if (string.Equals(category, "music", StringComparison.OrdinalIgnoreCase))
            return TierMedium;
        return TierMedium;
    }

    public static int Clamp(int priority) => Math.Clamp(priority, 0, EmergencyTask);

    /// <summary>
    /// A missing configured priority falls back to the scheduled default, 40.
    /// </summary>
    public static int ForScheduledTask(int? configuredPriority) =>
        Clamp(configuredPriority ?? DefaultForCategory("scheduled"));

    /// <summary>
    /// The broadcast kind does not change the result; only the clamp applies.
    /// </summary>
    public static int Effective(BroadcastKind kind, int priority) => Clamp(priority);

    /// <summary>
    /// Equal priorities do not preempt, so the occupier keeps the line; 120 against 100 is also
    /// false because both clamp to 100.
    /// </summary>
    public static bool IncomingCanPreempt(int incomingPriority, int occupierPriority) =>
        Clamp(incomingPriority) > Clamp(occupierPriority);

    public static string GetTierDisplayName(int priority)
    {
        var value = Clamp(priority);
        // Values 99 and 100 are named 最高 before the nearest-tier lookup runs.
        if (value >= 99)
            return "最高";
        return NearestTierValue(value) switch
        {
            TierLow => "低",
            TierMedium => "中",
            TierHigh => "高",
            _ => "中"
        };
    }

    /// <summary>
    /// Only a strictly smaller distance replaces the current best. Example: 60 is 20, 5 and 10 away
    /// from the three tiers, so it gives 55.
    /// </summary>
    private static int NearestTierValue(int value)
    {
        var best = TierLow;
        var bestDistance = Math.Abs(value - best);
        foreach (var candidate in new[] { TierLow, TierMedium, TierHigh })
        {
            var distance = Math.Abs(value - candidate);
            if (distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }

        return best;
    }
}
