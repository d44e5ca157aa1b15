/*
 * Pairs each terminal with its command result and derives counts and a report text; an empty batch
 * never counts as all succeeded.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>设备远程控制汇总结果。</summary>
public sealed class TerminalCommandBatchResult
{
    public required IReadOnlyList<(Terminal Terminal, DeviceCommandResult Result)> Items { get; init; }
    public int SuccessCount => Items.Count(i => i.Result.Success);
    public int TotalCount => Items.Count;
    public bool AllSucceeded => Items.Count > 0 && Items.All(i => i.Result.Success);

    public string Summary
    {
        get
        {
            var lines = Items.Select(i =>
                $"• {i.Terminal.Name}：{(i.Result.Success ? "成功" : i.Result.Message)}");
            // With 2 of 3 successes this reads 完成 2/3 台, then one bullet per device showing 成功 or
            // its failure message.
            return $"完成 {SuccessCount}/{TotalCount} 台\n{string.Join("\n", lines)}";
        }
    }
}
