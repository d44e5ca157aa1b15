/*
 * Holds the plan worked out before a batch SIP push: whether it may proceed or why not, the
 * resolved server host and port, the target terminals and confirmation text.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>批量 SIP 下发前解析出的计划（UI 可据此确认）。</summary>
public sealed class SipConfigurePlan
{
    public bool CanProceed { get; init; }
    public string ErrorMessage { get; init; }
    public string EffectiveHost { get; init; } = string.Empty;
    public int EffectivePort { get; init; }
    public int ProvisionedCount { get; init; }
    public IReadOnlyList<Terminal> Targets { get; init; } = Array.Empty<Terminal>();
    public string ConfirmMessage { get; init; } = string.Empty;
}
