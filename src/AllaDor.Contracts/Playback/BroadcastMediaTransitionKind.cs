/*
 * Names the outcomes BroadcastMediaTransition.Resolve can return when one broadcast preempts
 * another. For the outcome None, the coordinator stops the preempted session instead of suspending
 * it.
 */
namespace AllaDor.Contracts.Playback;

/// <summary><see cref="BroadcastMediaTransition.Resolve"/> 的切换结果。</summary>
public enum BroadcastMediaTransitionKind
{
    None,
    SuspendSipFileLegs,
    PauseMulticastPump,
    HotspotPriorityHold,
    HotspotVacateForSip
}
