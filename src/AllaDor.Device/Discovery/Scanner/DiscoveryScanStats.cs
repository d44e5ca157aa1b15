/*
 * Immutable counters and bind details summarising one discovery scan.
 */
namespace AllaDor.Device.Discovery;

internal sealed record DiscoveryScanStats(
    string BindLocalIp,
    int LocalBindPort,
    int TargetsSent,
    int RawResponses,
    int ParseFailures);
