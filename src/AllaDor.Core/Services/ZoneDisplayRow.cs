/*
 * Holds one row of the zone management tree, with its device and child-zone counts.
 */
namespace AllaDor.Core.Services;

/// <summary>分区管理页展示行（目录树，不含终端设备行）。</summary>
public sealed class ZoneDisplayRow
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public string? ParentId { get; init; }

    public int Depth { get; init; }

    public int DeviceCount { get; init; }

    public int ChildCount { get; init; }

    /// <summary>
    /// Child counts appear only at depth 0 and 1. At depth 1 with 5 devices and 3 children the text
    /// is "5 台 · 3 个子区", while at depth 2 it is "5 台".
    /// </summary>
    public string CountText =>
        Depth < 2 && ChildCount > 0
            ? $"{DeviceCount} 台 · {ChildCount} 个子区"
            : $"{DeviceCount} 台";
}
