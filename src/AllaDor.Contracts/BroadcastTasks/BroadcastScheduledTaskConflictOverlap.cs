/*
 * Decides whether two scheduled tasks can play at once on one terminal, applying filters in order.
 * Both tasks must list the terminal, then their day masks, calendar ranges and daily time windows
 * must all overlap. CollectRelatedTasks uses this to gather the candidate plus each existing task
 * clashing with it there.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

internal static class BroadcastScheduledTaskConflictOverlap
{
    internal static List<BroadcastTaskRecord> CollectRelatedTasks(
        BroadcastTaskRecord candidate,
        IReadOnlyList<BroadcastTaskRecord> existing,
        string terminalId)
    {
        // The candidate is always first, so the depth calculation counts it even when no other
        // task overlaps.
        var related = new List<BroadcastTaskRecord> { candidate };
        foreach (var task in existing)
        {
            if (TasksOverlapOnTerminal(candidate, task, terminalId))
            {
                related.Add(task);
            }
        }

        return related;
    }

    internal static bool TasksOverlapOnTerminal(BroadcastTaskRecord a, BroadcastTaskRecord b, string terminalId)
    {
        // Terminal ids match after trimming and ignoring case.
        var key = terminalId.Trim();
        if (!a.TerminalIds.Any(id => string.Equals(id.Trim(), key, StringComparison.OrdinalIgnoreCase))
            || !b.TerminalIds.Any(id => string.Equals(id.Trim(), key, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (!BroadcastScheduledTaskDayMasks.ScheduleDayMasksOverlap(a, b))
        {
            return false;
        }

        if (!BroadcastScheduledTaskConflictWindows.CalendarRangesOverlap(
                a.ValidFrom, a.ValidTo, b.ValidFrom, b.ValidTo))
        {
            return false;
        }

        return BroadcastScheduledTaskConflictWindows.DailyTimeWindowsOverlap(a, b);
    }
}
