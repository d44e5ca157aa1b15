/*
 * Starts an immediate manual file playback from the console. It resolves the source into a play
 * queue, starts the first track through the coordinator under the fixed session id "__manual__" at
 * default priority, and registers the rest of the queue as a non-looping playlist.
 */
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Engines;

/// <summary>调度台「立即播放」手动文件播放引擎。</summary>
internal sealed class ConsoleManualPlaybackEngine
{
    private readonly IBroadcastTaskPlayHost _host;

    public ConsoleManualPlaybackEngine(IBroadcastTaskPlayHost host) => _host = host;

    public async Task<BroadcastStartResult> StartAsync(
        string sourceId,
        IReadOnlyList<string> terminalIds,
        CancellationToken cancellationToken = default)
    {
        // The source is resolved before the terminal list is checked. An unknown source therefore
        // reports its own error, even when no terminals were picked.
        if (!_host.Sources.TryResolvePlayQueue(sourceId, out var queue, out var error))
        {
            return BroadcastStartResult.Failed(error);
        }

        if (terminalIds.Count == 0)
        {
            return BroadcastStartResult.Failed("请至少选择一个目标终端。");
        }

        var source = queue[0];
        var multi = queue.Count > 1;
        var result = await _host.Coordinator
            .TryStartPlaybackAsync(
                BroadcastKind.Music,
                source,
                terminalIds,
                multi ? $"手动播放：音乐库（{queue.Count} 首）" : "手动播放：" + source.Name,
                BroadcastPriorityPolicy.Default,
                "__manual__",
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The playlist is registered only after the coordinator has accepted the first track. It
        // uses the same "__manual__" key, so later track advances find this queue.
        if (result.Started && multi)
        {
            _host.RegisterMusicPlaylist("__manual__", queue, loopPlaylist: false);
        }

        return result;
    }
}
