/*
 * Combines device lists from discovery channels into one list with one row per device. Rows are
 * keyed by MAC address, or by IP when a row has none. A secondary row that matches an existing
 * entry is folded into it field by field, and source trust decides which non-blank value wins on a
 * conflict. MergeLists warns through DeviceDiscoveryLog whenever a merge changes a device's IP.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Device.Discovery;

internal static class DeviceDiscoveryMerge
{
    /// <summary>
    /// Ranks a source label by case-insensitive substring tests, checked in order: "l2" scores 3,
    /// then "8002" scores 2, then "sip" scores 1, and anything else 0. For example, "sip-8002"
    /// scores 2 because the 8002 test runs before the sip test.
    /// </summary>
    internal static int SourceTrust(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return 0;
        }

        if (source.Equals("L2", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("l2", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (source.Equals("8002", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("8002", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (source.Contains("sip", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return 0;
    }

    internal static DiscoveryProbeResult Merge(DiscoveryProbeResult existing, DiscoveryProbeResult incoming)
    {
        // Incoming wins only with strictly higher trust. On a tie, the existing row's conflicting
        // values and source are kept.
        var incomingWins = SourceTrust(incoming.Source) > SourceTrust(existing.Source);

        return new DiscoveryProbeResult(
            PickIp(existing.IpAddress, incoming.IpAddress, incomingWins),
            PickText(existing.MacAddress, incoming.MacAddress, incomingWins),
            PickText(existing.Model, incoming.Model, incomingWins),
            PickText(existing.Version, incoming.Version, incomingWins),
            incomingWins ? incoming.Source : existing.Source);
    }

    internal static IReadOnlyList<DiscoveryProbeResult> MergeLists(
        IReadOnlyList<DiscoveryProbeResult> primary,
        IReadOnlyList<DiscoveryProbeResult> secondary)
    {
        // When either list is empty, the other is returned as the same instance, without indexing
        // or merging.
        if (secondary.Count == 0)
        {
            return primary;
        }

        if (primary.Count == 0)
        {
            return secondary;
        }

        var byKey = new Dictionary<string, DiscoveryProbeResult>(StringComparer.OrdinalIgnoreCase);
        // Primary rows are indexed first, so a later primary row with the same key, compared
        // ignoring case, replaces an earlier one.
        foreach (var item in primary)
        {
            var primaryKey = item.MacAddress ?? item.IpAddress;
            if (!string.IsNullOrWhiteSpace(primaryKey))
            {
                byKey[primaryKey] = item;
            }
        }

        foreach (var item in secondary)
        {
            var matchKey = ResolveMatchKey(byKey, item);
            if (matchKey != null && byKey.TryGetValue(matchKey, out var existing))
            {
                var merged = Merge(existing, item);
                // The IP check runs on the merged row, so a warning means trust picked the
                // incoming IP over a different existing one.
                if (!string.Equals(existing.IpAddress, merged.IpAddress, StringComparison.OrdinalIgnoreCase))
                {
                    DeviceDiscoveryLog.Warn(
                        $"merge ip-overwrite mac={item.MacAddress ?? matchKey} {existing.IpAddress} -> {merged.IpAddress} incomingSrc={item.Source}");
                }

                // When the merged row carries a MAC that differs from the key it was matched
                // under, the entry moves to that MAC. This keeps the dictionary keyed by MAC
                // whenever one is known.
                if (!string.IsNullOrWhiteSpace(merged.MacAddress) && !string.Equals(matchKey, merged.MacAddress, StringComparison.OrdinalIgnoreCase))
                {
                    byKey.Remove(matchKey);
                    byKey[merged.MacAddress] = merged;
                }
                else
                {
                    byKey[matchKey] = merged;
                }

                continue;
            }

            // An unmatched row is stored under its MAC, else its IP, else a fresh GUID, so a row
            // with neither still gets its own entry.
            var storeKey = item.MacAddress ?? item.IpAddress ?? Guid.NewGuid().ToString("N");
            byKey[storeKey] = item;
        }

        return byKey.Values.ToArray();
    }

    /// <summary>
    /// A row with a MAC matches only an entry stored under that same MAC and never falls back to
    /// IP. A MAC-less row matches the first MAC-less entry with the same IP, ignoring case, so it
    /// never merges into an entry that has a MAC.
    /// </summary>
    private static string? ResolveMatchKey(
        Dictionary<string, DiscoveryProbeResult> byKey,
        DiscoveryProbeResult item)
    {
        var mac = item.MacAddress;
        if (!string.IsNullOrWhiteSpace(mac) && byKey.ContainsKey(mac))
        {
            return mac;
        }

        if (!string.IsNullOrWhiteSpace(mac))
        {
            return null;
        }

        var ipKey = item.IpAddress;
        if (string.IsNullOrWhiteSpace(ipKey))
        {
            return null;
        }

        return byKey.Where(kv => string.IsNullOrWhiteSpace(kv.Value.MacAddress)
                && string.Equals(kv.Value.IpAddress, ipKey, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// A blank side yields the other side. Values equal ignoring case keep the existing spelling.
    /// Only a real conflict is settled by preferIncoming.
    /// </summary>
    private static string? PickIp(string? existing, string? incoming, bool preferIncoming)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return incoming;
        }

        if (string.IsNullOrWhiteSpace(incoming))
        {
            return existing;
        }

        if (string.Equals(existing, incoming, StringComparison.OrdinalIgnoreCase))
        {
            return existing;
        }

        // 按来源可信度取值，L2 优先。
        return preferIncoming ? incoming : existing;
    }

    /// <summary>
    /// Works like PickIp without the equality shortcut, so for values equal ignoring case the
    /// winning side's spelling is returned.
    /// </summary>
    private static string? PickText(string? existing, string? incoming, bool preferIncoming)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return incoming;
        }

        if (string.IsNullOrWhiteSpace(incoming))
        {
            return existing;
        }

        return preferIncoming ? incoming : existing;
    }
}
