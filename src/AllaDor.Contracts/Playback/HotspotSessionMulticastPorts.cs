/*
 * Picks an even UDP port that is not in the used set. It tries the preferred port first, then
 * scans upward in steps of two, then wraps back to the 30032 floor.
 */
using System.Linq;

namespace AllaDor.Contracts.Playback;

/// <summary>
/// 热点文件/歌曲会话临时 MC LO 偶数 UDP 端口分配。
/// 广播端会话从 <see cref="SessionPortFloor"/> 起分配。
/// </summary>
public static class HotspotSessionMulticastPorts
{
    /// <summary>广播会话 MC LO 地址池起点。</summary>
    public const int SessionPortFloor = 30032;

    /// <summary>
    /// 在偶数 LO 端口池中为新会话挑空位；冲突时顺延或回绕。
    /// 取值须 &gt;=1024 且为偶数；失败时回退到 <see cref="SessionPortFloor"/>。
    /// </summary>
    public static int Allocate(int preferredPort, IReadOnlyCollection<int> usedEvenPorts)
    {
        // A HashSet argument is used directly; any other collection is copied once.
        var used = usedEvenPorts as HashSet<int> ?? usedEvenPorts.ToHashSet();
        if (IsUsableEven(preferredPort, used))
            return preferredPort;

        // Preferred 30033 is odd, so the scan starts at 30034. Preferred 2001 aligns to 2002,
        // which is below the floor, so the scan starts at 30032.
        var start = AlignEven(preferredPort >= 1024 ? preferredPort : SessionPortFloor);
        if (start < SessionPortFloor)
            start = SessionPortFloor;

        for (var p = start; p <= 65534; p += 2)
        {
            if (IsUsableEven(p, used))
                return p;
        }

        for (var p = SessionPortFloor; p < start; p += 2)
        {
            if (IsUsableEven(p, used))
                return p;
        }

        // If every even port is taken, the floor is returned even though it is in use.
        return SessionPortFloor;
    }

    private static bool IsUsableEven(int port, HashSet<int> used)
        => port >= 1024 && port <= 65534 && (port & 1) == 0 && !used.Contains(port);

    private static int AlignEven(int port)
    {
        if (port < 1024)
            return SessionPortFloor;
        return (port & 1) == 0 ? port : port + 1;
    }
}
