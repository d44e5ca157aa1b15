/*
 * Request body holding the discovery rows for IP changes, with HTTP port defaulting to 80.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Api.Controllers;

public sealed record DiscoveryBatchIpChangeApplyRequest(
    IReadOnlyList<DiscoveryBatchIpChangeRow> Rows,
    int HttpPort = 80);
