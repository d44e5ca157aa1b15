/*
 * Refuses every configured emergency shout task with a fixed message and records that refusal, so
 * starts of this kind show up as failed plays.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services.BroadcastTasks.Engines;

/// <summary>调度台喊话任务引擎（须经 WebShout 会话链路）。</summary>
internal sealed class EmergencyShoutBroadcastTaskEngine
{
    private readonly IBroadcastTaskPlayHost _host;

    public EmergencyShoutBroadcastTaskEngine(IBroadcastTaskPlayHost host) => _host = host;

    public BroadcastStartResult StartConfigured(BroadcastTaskRecord task)
    {
        var result = BroadcastStartResult.Failed("紧急喊话请从调度台发起。");
        _host.RecordPlay(task, result);
        return result;
    }
}
