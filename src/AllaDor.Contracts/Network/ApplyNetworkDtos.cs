/*
 * Request to change the preferred local IP, and the result reporting the new network status and
 * which follow-up actions took place.
 */
namespace AllaDor.Contracts.Network;

public sealed class ApplyNetworkRequest
{
    public string? PreferredLocalIp { get; set; }
}

public sealed class ApplyNetworkResultDto
{
    public NetworkStatusDto Status { get; init; } = new();

    public bool BroadcastsStopped { get; init; }

    public bool SipTransportRebound { get; init; }

    public bool SipPushScheduled { get; init; }

    public bool DesktopShortcutUpdated { get; init; }
}
