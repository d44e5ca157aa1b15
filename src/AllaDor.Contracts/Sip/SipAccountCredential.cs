/*
 * Pairs a SIP extension and password with an optional terminal id and name.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipAccountCredential
{
    public string Extension { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public string? TerminalId { get; init; }

    public string? TerminalName { get; init; }
}
