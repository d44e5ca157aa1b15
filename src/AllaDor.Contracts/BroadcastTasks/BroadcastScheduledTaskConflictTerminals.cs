/*
 * Returns the trimmed ids found in both lists, compared ordinally, without duplicates. Blank ids
 * are ignored, and an empty input gives an empty list.
 */
namespace AllaDor.Contracts.BroadcastTasks;

internal static class BroadcastScheduledTaskConflictTerminals
{
    internal static IReadOnlyList<string> GetOverlappingIds(
        IReadOnlyList<string> left,
        IReadOnlyList<string> right)
    {
        if (left.Count == 0 || right.Count == 0)
        {
            return Array.Empty<string>();
        }

        var leftSet = left
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToHashSet(StringComparer.Ordinal);
        // The output follows ordinal sort order, not the order of right.
        return right
            .Where(id => !string.IsNullOrWhiteSpace(id) && leftSet.Contains(id.Trim()))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }
}
