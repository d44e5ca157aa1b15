/*
 * Reports how many of all terminals a manual check found online, with a one-line summary.
 */
namespace AllaDor.Core.Services;

/// <summary>手动在线检测结果。</summary>
public sealed class TerminalOnlineCheckResult
{
    public int OnlineCount { get; init; }
    public int TotalCount { get; init; }

    public string Summary => $"在线 {OnlineCount}/{TotalCount} 台（心跳 + 网络探测）。";
}
