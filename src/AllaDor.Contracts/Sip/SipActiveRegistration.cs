/*
 * Holds a snapshot of one current SIP registration: contact, remote IP, registration and expiry
 * times, and an optional terminal link. It also defines the change event data: extension, a
 * Registered flag and an optional registration.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipActiveRegistration
{
    public string Extension { get; init; } = string.Empty;

    public string Contact { get; init; } = string.Empty;

    public string RemoteIp { get; init; } = string.Empty;

    public DateTimeOffset RegisteredAt { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    public string? TerminalId { get; init; }

    public string? TerminalName { get; init; }
}

public sealed class SipRegistrationChangedEventArgs : EventArgs
{
    public required string Extension { get; init; }

    public bool Registered { get; init; }

    public SipActiveRegistration? Registration { get; init; }
}
