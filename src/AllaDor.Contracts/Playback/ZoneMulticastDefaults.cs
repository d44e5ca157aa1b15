/*
 * Validates a zone's legacy multicast host and port with the ordinary multicast endpoint rule.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>旧版分区直配组播地址的有效性（普通组播规则）。</summary>
public static class ZoneMulticastDefaults
{
    public static bool HasValidMulticast(Zone zone) =>
        MulticastChannelDefaults.IsValidEndpoint(zone.MulticastHost, zone.MulticastPort);
}
