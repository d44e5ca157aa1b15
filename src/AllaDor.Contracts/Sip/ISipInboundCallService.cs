/*
 * Declares an inbound SIP call service with state and snapshot queries, answer and hangup, an
 * uplink PCM push, and events that report state and snapshot changes.
 */
namespace AllaDor.Contracts.Sip;

public interface ISipInboundCallService
{
    SipInboundCallState GetState();
    SipInboundCallSnapshot GetSnapshot();

    /// <summary>当前是否处于有效通话/响铃。</summary>
    bool HasActiveCall { get; }

    bool IsConnected { get; }

    bool CanAcceptIncoming { get; }

    /// <summary>推送上行 8kHz 单声道 PCM 样本。</summary>
    void PushUplinkPcm8kMono(ReadOnlySpan<short> samples);

    Task AnswerAsync();
    Task HangupAsync();

    /// <summary>取消记录未接并回到 Idle（不做任何 SIP 挂断）。</summary>
    void ClearMissed();

    event Action<SipInboundCallState>? StateChanged;
    event Action<SipInboundCallSnapshot>? SnapshotChanged;
}
