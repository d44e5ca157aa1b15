/*
 * Records for a batch terminal import: one item per terminal with credentials, SIP line, target
 * zone and recording bindings, plus a summary of one import run.
 */
namespace AllaDor.Contracts.Terminals;

/// <summary>批量导入文件中的一台终端（含关联录音）。</summary>
public sealed record TerminalBatchImportItem(
    string Id,
    string IpAddress,
    string Name,
    string Model,
    string MacAddress,
    string FirmwareVersion,
    bool IsEnabled,
    string Username,
    string Password,
    int HttpPort,
    int TimeoutMilliseconds,
    string AccountId,
    int SipLineIndex,
    List<TerminalBatchImportAudioItem> AssociatedRecordings)
{
    /// <summary>目标分区；为空时用本批默认分区。</summary>
    public string? ZoneId { get; init; }
}

/// <summary>导入行的音频绑定：音频资产、触发键、音量。</summary>
public sealed record TerminalBatchImportAudioItem(string AudioAssetId, string TriggerKey, int Volume);

/// <summary>
/// Totals for one import file: how many rows were imported, skipped as duplicates or failed, with
/// the collected error texts and a display message.
/// </summary>
public sealed record TerminalBatchImportResultDto(
    string Action,
    string FileName,
    int TotalCount,
    int ImportedCount,
    int DuplicateCount,
    int FailedCount,
    IReadOnlyList<string> Errors,
    string Message);
