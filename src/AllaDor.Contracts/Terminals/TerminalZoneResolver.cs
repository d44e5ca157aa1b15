/*
 * Holds the zone context prepared for a terminal import, including the fallback zone, the
 * numbering and the directory paths. It also checks whether a requested zone Id is one of the
 * known zones.
 */
using System.Diagnostics.CodeAnalysis;

namespace AllaDor.Contracts.Terminals;

/// <summary>导入时的分区上下文：分区校验、默认分区、分组名、序号与音频存储目录。</summary>
public sealed class TerminalZoneResolver
{
    public required IReadOnlyCollection<string> ZoneIds { get; init; }

    public required string FallbackZoneId { get; init; }

    public required string GroupName { get; init; }

    public required string DeviceNo { get; init; }

    /// <summary>目标分区内的下一个终端序号（从 1 起）。</summary>
    public required int TerminalSequenceNo { get; init; }

    public required string DeviceDirectoryPath { get; init; }

    public required string TerminalDirectoryPath { get; init; }

    /// <summary>
    /// Null or blank Ids are rejected, and the lookup uses the trimmed value. After a true result
    /// the caller may treat zoneId as non-null, but it still holds the untrimmed text.
    /// </summary>
    public bool IsValid([NotNullWhen(true)] string? zoneId) =>
        !string.IsNullOrWhiteSpace(zoneId) && ZoneIds.Contains(zoneId.Trim());
}
