/*
 * Describes the current inbound call: Active and Ringing flags, plus the call id, caller
 * extension, name, IP, terminal and start time, all optional.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipInboundCallState
{
    public bool Active { get; init; }

    /// <summary>呼入振铃中（尚未 Answer）；不替换正在播的文件。</summary>
    public bool Ringing { get; init; }

    public string? CallId { get; init; }

    public string? CallerExtension { get; init; }

    /// <summary>主叫在通讯录中的姓名（有则 UI/语音播，SIP 仍回退仅号码）。</summary>
    public string? CallerDisplayName { get; init; }

    public string? CallerIp { get; init; }

    public string? TerminalId { get; init; }

    public DateTimeOffset? StartedAtUtc { get; init; }
}
