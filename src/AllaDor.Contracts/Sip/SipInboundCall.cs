/*
 * Records one inbound call and defines a snapshot grouping the current state with queued and
 * missed records.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipInboundCallRecord
{
    /// <summary>
    /// Unless it is set, each record gets a new GUID written as 32 hex digits without dashes.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Label { get; init; } = string.Empty;

    public string? CallerExtension { get; init; }

    /// <summary>通讯录姓名；仅界面/语音播放，SIP 标签仍为 分机[姓名]。</summary>
    public string? CallerDisplayName { get; init; }

    public string? CallerIp { get; init; }

    public string? TerminalId { get; init; }

    /// <summary>
    /// Defaults to the UTC time at which the record is built.
    /// </summary>
    public DateTimeOffset AtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class SipInboundCallSnapshot
{
    /// <summary>
    /// Snapshot members default to non-null empty values.
    /// </summary>
    public SipInboundCallState State { get; init; } = new();

    public IReadOnlyList<SipInboundCallRecord> Queue { get; init; } = [];

    public IReadOnlyList<SipInboundCallRecord> Missed { get; init; } = [];
}
