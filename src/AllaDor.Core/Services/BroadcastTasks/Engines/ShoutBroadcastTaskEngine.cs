/*
 * Starts the dispatch console's live-shout or listen capture through the host coordinator, after
 * checking that the selected terminals include a playable one. Stopping always targets the fixed
 * "__shout__" session id, so it needs nothing returned by the start.
 */
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Engines;

/// <summary>调度台实时喊话 / 监听引擎（内建 __shout__ 采集会话）。</summary>
internal sealed class ShoutBroadcastTaskEngine
{
    private const string ShoutSessionId = "__shout__";
    private readonly IBroadcastTaskPlayHost _host;

    public ShoutBroadcastTaskEngine(IBroadcastTaskPlayHost host) => _host = host;

    public async Task<BroadcastStartResult> StartWebAsync(
        IReadOnlyList<string> terminalIds,
        string? label,
        int priority,
        string? boundTaskId,
        bool listenOnly,
        CancellationToken cancellationToken = default)
    {
        // The empty selection is checked before resolution so the user gets a distinct message
        // from the all-offline case.
        if (terminalIds.Count == 0)
        {
            return BroadcastStartResult.Failed("请至少选择一个终端。");
        }

        var resolved = _host.ResolvePlayableTerminalIds(terminalIds);
        if (resolved.Count == 0)
        {
            return BroadcastStartResult.Failed("所选终端均不可用（离线或已删除）。");
        }

        // listenOnly only changes the default label here; an explicit label wins.
        return await _host.Coordinator
            .TryStartCaptureAsync(resolved, label ?? (listenOnly ? "监听" : "实时喊话"), priority, boundTaskId, cancellationToken)
            .ConfigureAwait(false);
    }

    public Task StopWebAsync(CancellationToken cancellationToken = default) =>
        _host.Coordinator.StopSessionAsync(ShoutSessionId, cancellationToken);
}
