/*
 * Builds the terminal part of conflict messages: ids are joined with the ideographic comma, and
 * when terminals are given, each id is swapped for a label taken from its terminal.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Contracts.BroadcastTasks;

internal static class BroadcastScheduledTaskConflictLabels
{
    internal static string Format(IReadOnlyList<string> terminalIds, IReadOnlyList<Terminal>? terminals)
    {
        if (terminalIds.Count == 0)
        {
            return string.Empty;
        }

        if (terminals is null || terminals.Count == 0)
        {
            return string.Join("、", terminalIds);
        }

        // Duplicate terminal Ids make ToDictionary throw. Lookup is ordinal and untrimmed, so an
        // id differing by case or spacing falls back to the raw id.
        var byId = terminals.ToDictionary(t => t.Id, StringComparer.Ordinal);
        var parts = terminalIds.Select(id => FormatOne(id, byId));
        return string.Join("、", parts);
    }

    private static string FormatOne(string id, IReadOnlyDictionary<string, Terminal> byId)
    {
        if (!byId.TryGetValue(id, out var terminal))
        {
            return id;
        }

        // Preference order is 'name（sip）', then name alone, then sip alone, then the raw id.
        var name = terminal.Name.Trim();
        var sip = terminal.SipExtension?.Trim();
        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(sip))
        {
            return $"{name}（{sip}）";
        }

        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        return string.IsNullOrEmpty(sip) ? id : sip;
    }
}
