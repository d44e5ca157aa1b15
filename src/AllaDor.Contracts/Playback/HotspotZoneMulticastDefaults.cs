/*
 * Checks a zone's legacy multicast address by wrapping its host and port in a temporary
 * MulticastChannel and applying the hotspot channel rules to it.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.Playback;

/// <summary>旧版分区直配组播地址的有效性（热点 224.1.1.N 规则）。</summary>
public static class HotspotZoneMulticastDefaults
{
    public static bool HasValidMulticast(Zone zone) =>
        HotspotMulticastChannelDefaults.HasValidMulticast(
            new MulticastChannel { Host = zone.MulticastHost, Port = zone.MulticastPort });
}
