/*
 * Works out which device lines must be disabled when a terminal's SIP registration moves to
 * another line.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

internal static class TerminalSipLinePushPlan
{
    /// <summary>
    /// 下发 SIP 搬线时需先禁用的线路行。
    /// 优先使用编辑前的行号；新增终端无编辑前值时回退到上次成功下发记录（兼容旧版只保存布尔指纹的数据）。
    /// </summary>
    internal static IReadOnlyList<int> GetLinesToDisable(
        Terminal terminal,
        int targetLineIndex,
        int? previousLineIndexOnEdit = null)
    {
        var lines = new HashSet<int>();
        // Example: target 2, previous 1 and last pushed 1 give [1], since the set drops the
        // duplicate.
        if (previousLineIndexOnEdit is > 0 and var previous && previous != targetLineIndex)
            lines.Add(previous);
        if (terminal.LastPushedSipLineIndex > 0 && terminal.LastPushedSipLineIndex != targetLineIndex)
            lines.Add(terminal.LastPushedSipLineIndex);

        return lines.Where(line => line is >= 1 and <= 16 && line != targetLineIndex).OrderBy(line => line).ToList();
    }
}
