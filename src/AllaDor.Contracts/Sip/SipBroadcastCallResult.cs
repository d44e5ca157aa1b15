/*
 * Counts requested and connected SIP broadcast calls; Success needs at least one connection.
 */
namespace AllaDor.Contracts.Sip;

public sealed class SipBroadcastCallResult
{
    public int RequestedCount { get; init; }

    public int ConnectedCount { get; init; }

    public bool Success => ConnectedCount > 0;

    public string FormatConnectedSummary(string actionLabel = "已接通")
    {
        // Once there are failures the fixed 已接通 label is used, for example "已接通 3/5 路，跳过 2 台".
        if (Failures.Count == 0)
            return $"{actionLabel} {ConnectedCount}/{RequestedCount} 路";
        return $"已接通 {ConnectedCount}/{RequestedCount} 路，跳过 {Failures.Count} 台";
    }

    public IReadOnlyList<string> Failures { get; init; } = [];
}
