/*
 * Builds unsolicited SIP NOTIFY requests that tell a hotspot client to start or stop playing a
 * multicast music stream. Build and BuildStop normalise the target in the same way and differ only
 * in the action name of the XML body. Both pass that body to BuildEnvelope, which wraps it with a
 * fresh branch, From tag and Call-ID on each call. Because entry name, host, port and priority are
 * derived identically, a stop message names the same entry as its start.
 */
using System.Globalization;
using System.Text;
using AllaDor.Contracts.Playback;
using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

internal static class SipHotspotMcastDynamicNotifyBuilder
{
    internal static string Build(
        string localIp,
        int localSipPort,
        SipHotspotMusicNotifyTarget target,
        string hotspotDomain)
    {
        // A blank client ID falls back to "1" and a blank domain to the protocol default. Volume
        // is limited to 0 through 9 and priority to the HotspotMcEntryPriority range, so
        // out-of-range settings are clamped, not rejected.
        var clientId = string.IsNullOrWhiteSpace(target.HotspotClientId) ? "1" : target.HotspotClientId.Trim();
        var domain = string.IsNullOrWhiteSpace(hotspotDomain) ? SipHotspotProtocol.DefaultDomain : hotspotDomain.Trim();
        var mcHost = target.MulticastHost.Trim();
        var mcPort = target.MulticastPort;
        var vol = Math.Clamp(target.PhoneVolume, 0, 9);
        var priority = Math.Clamp(target.Priority, HotspotMcEntryPriority.Min, HotspotMcEntryPriority.Max);
        var mcEntry = string.IsNullOrWhiteSpace(target.McEntryName)
            ? DefaultEntryName(mcHost, mcPort)
            : target.McEntryName.Trim();

        var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                   "<action name=\"IBC_MC_START\" type=\"NTFY\">\r\n" +
                   $"<mcEntry name=\"{mcEntry}\" type=\"MUSIC\" host=\"{mcHost}\" port=\"{mcPort}\" priority=\"{priority}\"/>\r\n" +
                   $"<phone vol=\"{vol}\"/>\r\n" +
                   "</action>";

        return BuildEnvelope(localIp, localSipPort, clientId, domain, body);
    }

    internal static string BuildStop(
        string localIp,
        int localSipPort,
        SipHotspotMusicNotifyTarget target,
        string hotspotDomain)
    {
        // Must stay identical to the normalisation in Build, or the END entry would no longer
        // match the entry START created.
        var clientId = string.IsNullOrWhiteSpace(target.HotspotClientId) ? "1" : target.HotspotClientId.Trim();
        var domain = string.IsNullOrWhiteSpace(hotspotDomain) ? SipHotspotProtocol.DefaultDomain : hotspotDomain.Trim();
        var mcHost = target.MulticastHost.Trim();
        var mcPort = target.MulticastPort;
        var vol = Math.Clamp(target.PhoneVolume, 0, 9);
        var priority = Math.Clamp(target.Priority, HotspotMcEntryPriority.Min, HotspotMcEntryPriority.Max);
        var mcEntry = string.IsNullOrWhiteSpace(target.McEntryName)
            ? DefaultEntryName(mcHost, mcPort)
            : target.McEntryName.Trim();

        var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                   "<action name=\"IBC_MC_END\" type=\"NTFY\">\r\n" +
                   $"<mcEntry name=\"{mcEntry}\" type=\"MUSIC\" host=\"{mcHost}\" port=\"{mcPort}\" priority=\"{priority}\"/>\r\n" +
                   $"<phone vol=\"{vol}\"/>\r\n" +
                   "</action>";

        return BuildEnvelope(localIp, localSipPort, clientId, domain, body);
    }

    /// <summary>未指定条目名时按组播地址取固定的 10 位名，START 与 END 指向同一条目。</summary>
    private static string DefaultEntryName(string mcHost, int mcPort)
    {
        // Multiplier-31 hash over "host:port", wrapping at 32 bits; adding 1,000,000,000 gives
        // 1,000,000,000 to 5,294,967,295. For example, "a:1" gives 97, then 97×31+58=3065, then
        // 3065×31+49=95064, so the result is 1000095064.
        var hash = 0u;
        foreach (var ch in $"{mcHost}:{mcPort}")
        {
            hash = unchecked(hash * 31 + ch);
        }

        return (1_000_000_000L + hash).ToString(CultureInfo.InvariantCulture);
    }

    private static string BuildEnvelope(
        string localIp,
        int localSipPort,
        string clientId,
        string domain,
        string body)
    {
        // Content-Length counts UTF-8 bytes, not characters; a non-ASCII entry name would
        // otherwise make the receiver cut the body short.
        var bodyBytes = Encoding.UTF8.GetByteCount(body);
        // SIP expects branch IDs to begin with z9hG4bK; the GUID makes each request's branch
        // unique.
        var branch = $"z9hG4bK{Guid.NewGuid():N}";
        // NextInt64's upper bound is exclusive, so the tag is a 10-digit number; the Call-ID joins
        // two 12-digit random numbers with the local IP.
        var fromTag = Random.Shared.NextInt64(1_000_000_000, 9_999_999_999);
        var callId = $"{Random.Shared.NextInt64(100_000_000_000, 999_999_999_999)}-" +
                     $"{Random.Shared.NextInt64(100_000_000_000, 999_999_999_999)}@{localIp}";

        var sb = new StringBuilder();
        sb.Append("NOTIFY sip:").Append(clientId).Append('@').Append(domain).Append(" SIP/2.0\r\n");
        sb.Append("Via: SIP/2.0/UDP ").Append(localIp).Append(':').Append(localSipPort)
          .Append(";branch=").Append(branch).Append(";rport\r\n");
        sb.Append("From: <sip:").Append(clientId).Append('@').Append(domain)
          .Append(">;tag=").Append(fromTag).Append("\r\n");
        sb.Append("To: <sip:").Append(clientId).Append('@').Append(domain).Append(">\r\n");
        sb.Append("Call-ID: ").Append(callId).Append("\r\n");
        sb.Append("CSeq: 1 NOTIFY\r\n");
        sb.Append("Contact: <sip:hotspot@").Append(localIp).Append(':').Append(localSipPort).Append(">\r\n");
        sb.Append("Max-Forwards: 70\r\n");
        sb.Append("User-Agent: RENLELIN Hotspot\r\n");
        sb.Append("Event: mcast-dynamic-set\r\n");
        // Each NOTIFY is a standalone request with CSeq 1 and a terminated subscription, so no
        // state links a start to its stop.
        sb.Append("subscription-state: terminated\r\n");
        sb.Append("Content-Type: application/iMC+xml\r\n");
        sb.Append("Content-Length: ").Append(bodyBytes).Append("\r\n\r\n");
        sb.Append(body);
        return sb.ToString();
    }
}
