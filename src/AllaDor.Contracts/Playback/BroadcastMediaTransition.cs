/*
 * Picks the switch action for the playback layer from three inputs: the backend being displaced,
 * that backend's multicast hold kind, and the incoming backend. It is a pure decision and keeps no
 * state.
 */
using AllaDor.Contracts.BroadcastTasks;

namespace AllaDor.Contracts.Playback;

/// <summary>多码流后端切换意图（同端口顶替；热点 MC 第二 socket 见 <see cref="BroadcastMediaTransitionKind.HotspotPriorityHold"/>）。</summary>
public static class BroadcastMediaTransition
{
    public static BroadcastMediaTransitionKind Resolve(
        BroadcastMediaBackend victimBackend,
        MulticastPreemptHoldKind victimMulticastHold,
        BroadcastMediaBackend incomingBackend)
    {
        // Plain SIP and hotspot SIP both count as SIP for the dual-stream choice below.
        var incomingIsSip = incomingBackend is BroadcastMediaBackend.Sip or BroadcastMediaBackend.SipHotspot;

        if (victimBackend == BroadcastMediaBackend.Loopback)
            return BroadcastMediaTransitionKind.SuspendSipFileLegs;

        // A backend other than Loopback or Multicast needs no transition.
        if (victimBackend != BroadcastMediaBackend.Multicast)
            return BroadcastMediaTransitionKind.None;

        if (victimMulticastHold == MulticastPreemptHoldKind.DualStreamHold)
        {
            if (!incomingIsSip)
                return BroadcastMediaTransitionKind.HotspotPriorityHold;

            return BroadcastMediaTransitionKind.HotspotVacateForSip;
        }

        // A Multicast victim with PausePump gives PauseMulticastPump whatever the incoming backend
        // is.
        if (victimMulticastHold == MulticastPreemptHoldKind.PausePump)
            return BroadcastMediaTransitionKind.PauseMulticastPump;

        if (incomingIsSip)
            return BroadcastMediaTransitionKind.SuspendSipFileLegs;

        // A Multicast victim with neither hold kind suspends SIP file legs, whether or not the
        // incoming side is SIP.
        return BroadcastMediaTransitionKind.SuspendSipFileLegs;
    }
}
