/*
 * Maps a task engine or a broadcast kind to a media backend. Both shout engines use client
 * capture, Local uses server loopback, and every other engine uses multicast.
 */
using AllaDor.Contracts.Playback;

namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>引擎能力：喊话走调度台采集，本机播放走服务器回环，其余为文件组播。</summary>
public readonly record struct BroadcastEngineCapabilities(BroadcastMediaBackend MediaBackend)
{
    public static BroadcastEngineCapabilities For(BroadcastTaskEngineId engine) => new(engine switch
    {
        BroadcastTaskEngineId.Shout or BroadcastTaskEngineId.EmergencyShout => BroadcastMediaBackend.ClientCapture,
        BroadcastTaskEngineId.Local => BroadcastMediaBackend.ServerLoopback,
        _ => BroadcastMediaBackend.Multicast
    });

    /// <summary>
    /// Any kind other than Shout or Local is routed through Music, so it ends up as multicast.
    /// </summary>
    public static BroadcastEngineCapabilities ForKind(BroadcastKind kind) => For(kind switch
    {
        BroadcastKind.Shout => BroadcastTaskEngineId.Shout,
        BroadcastKind.Local => BroadcastTaskEngineId.Local,
        _ => BroadcastTaskEngineId.Music
    });
}
