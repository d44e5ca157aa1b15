/*
 * Checks a scheduled task before save against a cap of three concurrently overlapping tasks per
 * terminal, and turns a conflict into a user message. For each candidate terminal, it gathers the
 * tasks overlapping the candidate there and asks the depth policy for their depth. It stops at the
 * first terminal whose depth exceeds the cap.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>定时任务保存前按终端同时段重叠数量的并发上限校验（纯函数）。</summary>
public static class BroadcastScheduledTaskConflictPolicy
{
    public static bool TryFindConflict(
        BroadcastTaskRecord candidate,
        IEnumerable<BroadcastTaskRecord> existing,
        out ConflictInfo conflict)
    {
        conflict = default;
        // A disabled or non-scheduled candidate never conflicts, and conflict stays default.
        if (!IsScheduled(candidate) || !candidate.Enabled)
        {
            return false;
        }

        // Tasks with the candidate's Id are dropped, so re-saving an edited task does not count
        // its stored copy against itself.
        var others = existing
            .Where(t => IsScheduled(t) && t.Enabled && !string.Equals(t.Id, candidate.Id, StringComparison.Ordinal))
            .ToList();

        foreach (var terminalId in candidate.TerminalIds
                     .Where(id => !string.IsNullOrWhiteSpace(id))
                     .Select(id => id.Trim()))
        {
            var related = BroadcastScheduledTaskConflictOverlap.CollectRelatedTasks(candidate, others, terminalId);
            var depth = BroadcastScheduledOverlapDepthPolicy.ComputeMaxConcurrentDepth(related, terminalId);
            // A depth of 3 or less passes; only a larger depth is reported.
            if (depth <= 3)
            {
                continue;
            }

            // Reports the first overlapping existing task in input order. It falls back to empty
            // strings when related holds only the candidate.
            var other = related.FirstOrDefault(t => !string.Equals(t.Id, candidate.Id, StringComparison.Ordinal));
            conflict = new ConflictInfo(
                other?.Id ?? string.Empty,
                other?.Name.Trim() ?? string.Empty,
                BroadcastScheduledTaskConflictTerminals.GetOverlappingIds(candidate.TerminalIds, [terminalId]),
                depth,
                terminalId);
            return true;
        }

        return false;
    }

    public static string FormatUserMessage(
        ConflictInfo conflict,
        IReadOnlyList<Terminal>? terminals = null,
        BroadcastTaskRecord? candidate = null,
        BroadcastTaskRecord? other = null)
    {
        // Uses the terminal where the depth was measured when no shared ids are recorded.
        IReadOnlyList<string> idsForLabels = conflict.SharedTerminalIds.Count > 0
            ? conflict.SharedTerminalIds
            : [conflict.DepthTerminalId];
        var labels = BroadcastScheduledTaskConflictLabels.Format(idsForLabels, terminals);
        return $"终端（{labels}）在重叠时段内已有 {3} 条定时任务，保存后将达到 {conflict.Depth} 条（最多 {3} 条）。请错开时间、减少重叠终端或停用其它任务后再保存。";
    }

    private static bool IsScheduled(BroadcastTaskRecord task) =>
        string.Equals(task.Category, "scheduled", StringComparison.OrdinalIgnoreCase);

    public readonly record struct ConflictInfo(
        string OtherTaskId,
        string OtherTaskName,
        IReadOnlyList<string> SharedTerminalIds,
        int Depth,
        string DepthTerminalId);
}
