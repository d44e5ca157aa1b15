/*
 * Describes one SIP call destination: extension, URI and an optional display name.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipBroadcastTarget
{
    public required string Extension { get; init; }

    public required string DestinationUri { get; init; }

    public string? DisplayName { get; init; }
}
