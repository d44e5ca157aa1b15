using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;

namespace AllaDor.Playback.Hotspot;

/// <summary>按终端 IP 生成 Hotspot <c>IBC_MC_START/END</c> 通知目标（无 IP 的终端跳过）。</summary>
public static class HotspotMulticastNotifyTargets
{
    /// <summary>
    /// Addresses are trimmed before the ordinal de-duplication, so padded and unpadded copies of
    /// one address yield a single target. First-seen order is kept, and the result is empty when no
    /// terminal has an address.
    /// </summary>
    public static IReadOnlyList<SipHotspotMusicNotifyTarget> Build(
        IReadOnlyList<Terminal> terminals,
        string host,
        int port,
        int phoneVolume,
        int priority,
        string? mcEntryName) =>
        terminals
            .Where(t => !string.IsNullOrWhiteSpace(t.IpAddress))
            .Select(t => t.IpAddress!.Trim())
            .Distinct(StringComparer.Ordinal)
            .Select(ip => new SipHotspotMusicNotifyTarget(
                ip,
                host,
                port,
                PhoneVolume: phoneVolume,
                Priority: priority,
                McEntryName: mcEntryName))
            .ToArray();
}
