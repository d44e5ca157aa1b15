/*
 * Outcome of one bulk command on one device, keyed by its IP address.
 */
namespace AllaDor.Contracts.Devices;

public sealed class DiscoveryBulkCommandResult
{
    public string IpAddress { get; init; } = string.Empty;

    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;
}
