/*
 * Looks up multicast channels by exact trimmed Id. Finds the system default channel by its
 * IsSystem flag first, then falls back to the Id "default".
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>组播通道查找；系统默认通道 Id="default" 承载未分区终端。</summary>
public static class MulticastChannelMembership
{
    public const string SystemDefaultId = "default";

    public static MulticastChannel? FindById(IEnumerable<MulticastChannel> channels, string? id)
    {
        // A null Id, or one that is empty after trimming, returns null without scanning the
        // channels.
        var key = id?.Trim();
        return string.IsNullOrEmpty(key)
            ? null
            : channels.FirstOrDefault(c => string.Equals(c.Id, key, StringComparison.Ordinal));
    }

    public static MulticastChannel? FindSystemDefault(IEnumerable<MulticastChannel> channels) =>
        channels.FirstOrDefault(c => c.IsSystem) ?? FindById(channels, SystemDefaultId);
}
