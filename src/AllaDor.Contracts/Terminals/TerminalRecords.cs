namespace AllaDor.Contracts.Terminals;

/// <summary>下发到终端的一条指令及其结果。</summary>
public sealed record CommandExecutionDto(
    string Id,
    string TerminalId,
    string Command,
    bool Success,
    string Message,
    DateTimeOffset ExecutedAt);

/// <summary>导入/导出等操作的审计记录。</summary>
public sealed record AuditLogDto(
    string Id,
    string Action,
    string Target,
    string Result,
    string Message,
    int TotalCount,
    int DuplicateCount,
    int FailedCount,
    DateTimeOffset CreatedAt,
    string? Category = null);

/// <summary>终端与音频资产的触发绑定。</summary>
public sealed record TerminalAudioBindingDto(
    string Id,
    string TerminalId,
    string AudioAssetId,
    string TriggerKey,
    int Volume,
    DateTimeOffset CreatedAt,
    string? AccountId = null);

/// <summary>导入时按账户建立的终端类型账户及其音频存储目录。</summary>
public sealed record TerminalTypedAccountDto(
    string Id,
    string TerminalId,
    string AccountType,
    string Username,
    int TerminalSequenceNo,
    string DeviceDirectoryPath,
    string StorageDirectoryName,
    DateTimeOffset CreatedAt);
