/*
 * Carries the outcome of a batch SIP push: per-device command results, optional register-wait
 * lines, and an all-succeeded flag that is stored, not derived.
 */
namespace AllaDor.Core.Services;

/// <summary>SIP 批量下发结果。</summary>
public sealed class SipConfigureBatchResult
{
    public required TerminalCommandBatchResult CommandResult { get; init; }
    public IReadOnlyList<string> RegisterWaitLines { get; init; } = Array.Empty<string>();
    public bool AllSucceeded { get; init; }

    public string Summary =>
        RegisterWaitLines.Count == 0
            ? CommandResult.Summary
            : CommandResult.Summary + "\n\n" + string.Join("\n", RegisterWaitLines);
}
