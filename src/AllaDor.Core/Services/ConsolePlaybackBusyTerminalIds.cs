/*
 * Chooses which busy-terminal list the scheduler treats as occupied, based on the engine's media
 * backend.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

/// <summary>
/// 定时 / 业务任务扫描「播放中」时应排除的终端（后端决策，避免 UI 误判）。
/// </summary>
internal static class ConsolePlaybackBusyTerminalIds
{
    /// <summary>
    /// 调度器判断某终端是否已在播放 / 采集时，按当前引擎的媒体后端选取对应的占用终端列表。
    /// </summary>
    public static IReadOnlyList<string> Resolve(
        BroadcastKind? kind,
        IReadOnlyList<string> playbackTerminalIds,
        IReadOnlyList<string> captureTerminalIds,
        IReadOnlyList<string> loopbackTerminalIds,
        bool loopbackActive)
    {
        // A known kind selects the capture or loopback list for those backends and the playback
        // list otherwise. With no kind, the loopback list is used only when loopback is active and
        // playback is empty.
        if (kind is { } k)
        {
            return BroadcastEngineCapabilities.ForKind(k).MediaBackend switch
            {
                BroadcastMediaBackend.ClientCapture => captureTerminalIds,
                BroadcastMediaBackend.ServerLoopback => loopbackTerminalIds,
                _ => playbackTerminalIds,
            };
        }

        if (loopbackActive && playbackTerminalIds.Count == 0)
            return loopbackTerminalIds;

        return playbackTerminalIds;
    }
}
