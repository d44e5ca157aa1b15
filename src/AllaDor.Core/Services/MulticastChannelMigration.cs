/*
 * Moves multicast addressing from zones into the channel list of AppConfig and reports whether the
 * config changed. Migrate runs three passes in a fixed order: make sure a system default channel
 * exists, bind every zone to a channel, then give a new address to any channel that lacks a valid
 * one for the delivery mode. The last pass also covers channels copied from zone addresses and
 * channels just created, which is why it runs after the zone loop. The validity and address rules
 * come from a per-mode defaults class, either the Hotspot one or the general one.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>将组播地址迁入组播频道表，并解除旧版分区直写字段。</summary>
public static class MulticastChannelMigration
{
    public static bool Migrate(AppConfig config, BroadcastFileMediaDeliveryMode deliveryMode = BroadcastFileMediaDeliveryMode.Hotspot)
    {
        var changed = false;

        if (EnsureSystemDefaultChannel(config, deliveryMode))
            changed = true;

        foreach (var zone in config.Zones)
        {
            if (MigrateZone(zone, config, deliveryMode))
                changed = true;
        }

        if (HealChannelAddresses(config, deliveryMode))
            changed = true;

        return changed;
    }

    /// <summary>
    /// This overload always uses the Hotspot mode.
    /// </summary>
    public static bool Migrate(AppState appState) => Migrate(appState.Config);

    private static bool EnsureSystemDefaultChannel(AppConfig config, BroadcastFileMediaDeliveryMode deliveryMode)
    {
        // A found default that lacks the IsSystem flag only gets flagged. A newly made default
        // goes to the front of the list with SortNo 0.
        var existing = MulticastChannelMembership.FindSystemDefault(config.MulticastChannels);
        if (existing != null)
        {
            if (!existing.IsSystem)
            {
                existing.IsSystem = true;
                return true;
            }

            return false;
        }

        var channel = new MulticastChannel
        {
            Id = "default",
            Name = "未分区默认",
            IsSystem = true,
            SortNo = 0
        };
        AssignAddress(channel, config.MulticastChannels, deliveryMode);
        config.MulticastChannels.Insert(0, channel);
        return true;
    }

    /// <summary>
    /// There are three cases. A zone whose channel id resolves only loses its legacy fields. A zone
    /// with a valid legacy address gets a new channel that copies that host and port. Any other
    /// zone, including one whose id points to no channel, gets a fresh channel with an assigned
    /// address. In the last two cases the zone is bound to the new channel and its legacy fields
    /// are cleared.
    /// </summary>
    private static bool MigrateZone(Zone zone, AppConfig config, BroadcastFileMediaDeliveryMode deliveryMode)
    {
        var changed = false;

        if (MulticastChannelMembership.FindById(config.MulticastChannels, zone.MulticastChannelId) != null)
        {
            if (ClearLegacyZoneAddress(zone))
                changed = true;
            return changed;
        }

        if (HasLegacyAddress(zone, deliveryMode))
        {
            var channel = new MulticastChannel
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(zone.Name) ? "分区组播" : zone.Name.Trim(),
                Host = zone.MulticastHost.Trim(),
                Port = zone.MulticastPort,
                SortNo = NextChannelSortNo(config.MulticastChannels)
            };
            config.MulticastChannels.Add(channel);
            zone.MulticastChannelId = channel.Id;
            zone.MulticastHost = null;
            zone.MulticastPort = 0;
            return true;
        }

        var bound = CreateBoundChannelForZone(zone, config, deliveryMode);
        zone.MulticastChannelId = bound.Id;
        zone.MulticastHost = null;
        zone.MulticastPort = 0;
        return true;
    }

    private static MulticastChannel CreateBoundChannelForZone(
        Zone zone,
        AppConfig config,
        BroadcastFileMediaDeliveryMode deliveryMode)
    {
        var channel = new MulticastChannel
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(zone.Name) ? "分区组播" : zone.Name.Trim(),
            SortNo = NextChannelSortNo(config.MulticastChannels)
        };
        AssignAddress(channel, config.MulticastChannels, deliveryMode);
        config.MulticastChannels.Add(channel);
        return channel;
    }

    private static bool HealChannelAddresses(AppConfig config, BroadcastFileMediaDeliveryMode deliveryMode)
    {
        var changed = false;
        foreach (var channel in config.MulticastChannels)
        {
            // Counts as a change whenever a channel is invalid, whether or not AssignAddress
            // altered it.
            if (!IsChannelValid(channel, deliveryMode))
            {
                AssignAddress(channel, config.MulticastChannels, deliveryMode);
                changed = true;
            }
        }

        return changed;
    }

    private static bool HasLegacyAddress(Zone zone, BroadcastFileMediaDeliveryMode deliveryMode)
    {
        // Any mode other than Hotspot uses the general rules; IsChannelValid and AssignAddress
        // split the same way.
        return deliveryMode switch
        {
            BroadcastFileMediaDeliveryMode.Hotspot => HotspotZoneMulticastDefaults.HasValidMulticast(zone),
            _ => ZoneMulticastDefaults.HasValidMulticast(zone)
        };
    }

    private static bool IsChannelValid(MulticastChannel channel, BroadcastFileMediaDeliveryMode deliveryMode)
    {
        return deliveryMode switch
        {
            BroadcastFileMediaDeliveryMode.Hotspot => HotspotMulticastChannelDefaults.HasValidMulticast(channel),
            _ => MulticastChannelDefaults.HasValidMulticast(channel)
        };
    }

    private static void AssignAddress(
        MulticastChannel channel,
        IReadOnlyList<MulticastChannel> all,
        BroadcastFileMediaDeliveryMode deliveryMode)
    {
        switch (deliveryMode)
        {
            case BroadcastFileMediaDeliveryMode.Hotspot:
                HotspotMulticastChannelDefaults.AssignIfUnset(channel, all);
                break;
            default:
                MulticastChannelDefaults.AssignIfUnset(channel, all);
                break;
        }
    }

    private static bool ClearLegacyZoneAddress(Zone zone)
    {
        // Returns false when both fields are already cleared, so a bound zone with no legacy
        // address reports no change.
        if (zone.MulticastHost == null && zone.MulticastPort == 0)
            return false;

        zone.MulticastHost = null;
        zone.MulticastPort = 0;
        return true;
    }

    private static int NextChannelSortNo(IReadOnlyList<MulticastChannel> channels)
    {
        // Leaves gaps of 10. With only the default channel at 0, the next zone channel gets 10 and
        // the one after gets 20; an empty list also gives 10.
        var max = channels.Select(c => c.SortNo).DefaultIfEmpty(0).Max();
        return max + 10;
    }
}
