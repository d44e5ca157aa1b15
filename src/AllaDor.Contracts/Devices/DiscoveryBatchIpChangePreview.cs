/*
 * Preview shapes for a batch IP change: each item echoes one input row's network settings and
 * credentials, then adds ledger match, skip and validity flags with an optional error text, and
 * the result adds summary counts.
 */
namespace AllaDor.Contracts.Devices;

public sealed class DiscoveryBatchIpChangePreviewItem
{
    public int LineNumber { get; set; }

    public string OldIpAddress { get; set; } = string.Empty;

    public string NewIpAddress { get; set; } = string.Empty;

    public string SubnetMask { get; set; } = string.Empty;

    public string Gateway { get; set; } = string.Empty;

    public string PrimaryDns { get; set; } = string.Empty;

    public string SecondaryDns { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    /// <summary>原 IP 是否在终端台账中。</summary>
    public bool LedgerMatched { get; set; }

    public bool Skipped { get; set; }

    public bool Valid { get; set; }

    /// <summary>
    /// Null when the row carries no error message.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public sealed class DiscoveryBatchIpChangePreviewResult
{
    public IReadOnlyList<DiscoveryBatchIpChangePreviewItem> Items { get; init; } = [];

    /// <summary>
    /// TotalCount, ValidCount, ErrorCount and SkippedCount are plain stored values; nothing here
    /// keeps them in step with Items.
    /// </summary>
    public int TotalCount { get; init; }

    public int ValidCount { get; init; }

    public int ErrorCount { get; init; }

    public int SkippedCount { get; init; }
}
