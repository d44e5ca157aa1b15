using AllaDor.Contracts.Playback;

namespace AllaDor.Playback.Hotspot;

/// <summary>Hotspot 组播会话：MC 入口优先级映射与会话偶数端口分配。</summary>
public static class HotspotMulticastSessionPolicy
{
    /// <summary>RENLELIN 0～100 → MC 入口 priority 1～15。</summary>
    public static int MapMcEntryPriority(int renlelinPriority0to100) =>
        HotspotMcEntryPriority.FromRenlelin(renlelinPriority0to100);

    /// <summary>同主机上为新会话挑选未占用的偶数端口。</summary>
    public static int AllocateSessionPort(int preferredPort, HashSet<int> inUse) =>
        HotspotSessionMulticastPorts.Allocate(preferredPort, inUse);
}
