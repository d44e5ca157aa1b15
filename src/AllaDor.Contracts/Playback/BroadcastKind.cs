/*
 * Categories of broadcast, separating file playback from shout and local capture.
 */
namespace AllaDor.Contracts.Playback;

/// <summary>占用播出通道的广播类别（文件类 + 喊话 / 本机采集类）。</summary>
public enum BroadcastKind
{
    Manual,
    Music,
    Schedule,
    ScheduledPlan,
    Emergency,
    EmergencyMusic,
    Shout,
    Local
}
