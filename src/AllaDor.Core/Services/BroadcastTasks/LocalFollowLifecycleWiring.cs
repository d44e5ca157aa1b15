/*
 * Connects the loopback relay's follow-call start, end and stop callbacks to the orchestrator's
 * handlers.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Playback;
using AllaDor.Playback;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>把本机跟听的通话起止回调接到编排服务（运行态与播出记录）。</summary>
public static class LocalFollowLifecycleWiring
{
    public static void Wire(ILoopbackRelayService relay, IBroadcastTaskOrchestrator orchestrator)
    {
        // Only the concrete LoopbackRelayService exposes these callbacks; any other implementation
        // is silently left unwired.
        if (relay is not LoopbackRelayService loopback)
            return;

        loopback.OnFollowCallStarted = orchestrator.OnLocalFollowCallStarted;
        loopback.OnFollowCallEnded = orchestrator.OnLocalFollowCallEnded;
        loopback.OnFollowStopped = orchestrator.OnLocalFollowStopped;
    }
}
