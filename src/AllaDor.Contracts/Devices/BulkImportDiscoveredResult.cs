/*
 * Reports, for each IP address, whether importing a discovered device succeeded, failed or was
 * skipped, with a message.
 */
namespace AllaDor.Contracts.Devices;

public enum BulkImportDiscoveredStatus
{
    Success,
    Failed,
    Skipped
}

public sealed class BulkImportDiscoveredResult
{
    public string IpAddress { get; init; } = string.Empty;

    public BulkImportDiscoveredStatus Status { get; init; }

    public string Message { get; init; } = string.Empty;
}
