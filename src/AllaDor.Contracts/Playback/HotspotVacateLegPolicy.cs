/*
 * Compares a leg's terminals with the terminals that have vacated for the hotspot. The leg is
 * suppressed when every named terminal has vacated and retargeted when the set is mixed. Blank ids
 * are ignored, and the two results are never both true.
 */
using System.Linq;

namespace AllaDor.Contracts.Playback;

/// <summary>
/// 热点让礼让期间，终端当前活跃 leg 的过滤规则。
/// 仅礼让的终端被挂起；礼让完成后再对该终端新建播放 leg。
/// </summary>
public static class HotspotVacateLegPolicy
{
    /// <summary>
    /// 终端 leg 是否应在热点 DualStreamHold 进行中被抑制（不创建新 leg）。
    /// </summary>
    public static bool ShouldSuppress(
        IReadOnlyCollection<string> legTerminalIds,
        IReadOnlyCollection<string> vacatedTerminalIds)
    {
        var hasFileScope = false;
        foreach (var id in legTerminalIds)
        {
            if (string.IsNullOrWhiteSpace(id))
                continue;
            hasFileScope = true;
            if (!vacatedTerminalIds.Contains(id))
                return false;
        }

        // An empty or all-blank list gives false, so a leg with no named terminal is never
        // suppressed.
        return hasFileScope;
    }

    /// <summary>部分礼让、部分非礼让 → 应重定向范围，礼让终端无 leg，礼让完成后仍重定向。</summary>
    public static bool ShouldRetarget(
        IReadOnlyCollection<string> legTerminalIds,
        IReadOnlyCollection<string> vacatedTerminalIds)
    {
        var hasVacated = false;
        var hasNonVacated = false;
        foreach (var id in legTerminalIds)
        {
            if (string.IsNullOrWhiteSpace(id))
                continue;
            if (vacatedTerminalIds.Contains(id))
                hasVacated = true;
            else
                hasNonVacated = true;
        }

        // Example: terminals {A, B} with only A vacated gives true; with both vacated it gives
        // false and ShouldSuppress gives true.
        return hasVacated && hasNonVacated;
    }
}
