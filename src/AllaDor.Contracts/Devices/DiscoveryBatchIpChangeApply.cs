/*
 * Result shapes for applying a batch IP change: one item per input line records skip, success and
 * whether the ledger record was updated, and the result adds totals.
 */
namespace AllaDor.Contracts.Devices;

public sealed class DiscoveryBatchIpChangeApplyItem
{
    public int LineNumber { get; init; }

    public string OldIpAddress { get; init; } = string.Empty;

    public string NewIpAddress { get; init; } = string.Empty;

    public bool Skipped { get; init; }

    public bool Success { get; init; }

    public bool LedgerUpdated { get; init; }

    public string Message { get; init; } = string.Empty;
}

public sealed class DiscoveryBatchIpChangeApplyResult
{
    public IReadOnlyList<DiscoveryBatchIpChangeApplyItem> Items { get; init; } = [];

    /// <summary>
    /// SuccessCount, FailureCount and SkippedCount are stored values set at creation; nothing in
    /// this type derives them from Items.
    /// </summary>
    public int SuccessCount { get; init; }

    public int FailureCount { get; init; }

    public int SkippedCount { get; init; }
}
