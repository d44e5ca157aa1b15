/*
 * Repairs zone membership lists in place and reports whether anything changed.
 */
namespace AllaDor.Contracts.Models;

/// <summary>分区终端归属同步：去掉已删除终端与重复项；一台终端只归属一个分区（保留先出现者）。</summary>
public static class ZoneTerminalMembership
{
    /// <returns>配置是否有变更。</returns>
    public static bool Sync(AppConfig config)
    {
        var known = config.Terminals.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        var changed = false;
        foreach (var zone in config.Zones)
        {
            // Zones are walked in list order and assigned collects every kept id, so a terminal
            // listed in zone A and then zone B stays only in A; unknown ids and repeats within one
            // zone are dropped too.
            var kept = zone.TerminalIds.Where(id => known.Contains(id) && assigned.Add(id)).ToList();
            // Comparing counts is enough because kept is a filtered subsequence; an unchanged zone
            // keeps its original list object.
            if (kept.Count == zone.TerminalIds.Count)
                continue;

            zone.TerminalIds = kept;
            changed = true;
        }

        return changed;
    }
}
