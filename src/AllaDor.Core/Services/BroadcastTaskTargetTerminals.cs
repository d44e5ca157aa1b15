/*
 * Resolves a broadcast task's requested terminal IDs against the live terminal configuration. It
 * produces three kinds of output: online terminals for playback, targets carrying a push IP for
 * volume changes, and IDs allowed to play locally. Every resolver walks the ID list in order and
 * skips blank IDs, repeated IDs and IDs with no configured terminal, so the output keeps the
 * caller's order minus those entries. Volume push and local playback also consult the active SIP
 * registrations, either to fill a missing configured IP or to widen the online test. Nothing is
 * cached, and each ID triggers a fresh GetAll on the terminal service.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;

namespace AllaDor.Core.Services;

/// <summary>
/// 广播任务目标终端解析：终端从配置实时读取，音量下发缺少配置 IP 时从 SIP 注册表补齐。
/// </summary>
public static class BroadcastTaskTargetTerminals
{
    /// <summary>
    /// 逻辑下发：在线终端的 ID（不要求配置 IP）。
    /// </summary>
    public static IReadOnlyList<string> ResolvePlayableIds(
        TerminalService terminals,
        IReadOnlyList<string> terminalIds)
    {
        // Projects the shared Resolve result down to IDs; only the Online flag filters, so a
        // terminal without a configured IP still counts.
        return Resolve(terminals, terminalIds, requireOnline: true, requireIp: false)
            .Select(t => t.Id)
            .ToList();
    }

    /// <summary>
    /// 点播 INVITE 候选：在线终端（不要求配置 IP）。
    /// 音量下发（<c>AdjustVolume</c>）不使用本方法，走 <see cref="ResolveForVolumePush"/>。
    /// </summary>
    public static IReadOnlyList<Terminal> ResolveForPlayback(
        TerminalService terminals,
        IReadOnlyList<string> terminalIds)
    {
        // Same filter as ResolvePlayableIds, but returns the whole Terminal objects so callers can
        // read their SIP details.
        return Resolve(terminals, terminalIds, requireOnline: true, requireIp: false);
    }

    /// <summary>
    /// <c>PushTaskVolume</c>：终端 + 下发 IP。优先使用配置 IP；
    /// 配置 IP 为空时，按终端 ID、再按 SIP 分机从注册表补齐。
    /// </summary>
    public static IReadOnlyList<VolumePushTarget> ResolveForVolumePush(
        TerminalService terminals,
        IReadOnlyList<string> terminalIds,
        IReadOnlyList<SipActiveRegistration> registrations)
    {
        var list = new List<VolumePushTarget>();
        // Ordinal comparison means IDs that differ only in case are treated as separate terminals.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var terminalId in terminalIds)
        {
            if (string.IsNullOrWhiteSpace(terminalId) || !seen.Add(terminalId))
                continue;

            // Unlike Resolve, there is no Online check here: an offline terminal is still a target
            // as long as some IP can be found for it.
            var terminal = terminals.GetAll().FirstOrDefault(t => t.Id == terminalId);
            if (terminal is null)
                continue;

            var ip = ResolveVolumePushIp(terminal, registrations);
            // Terminals with no IP from either config or registrations are dropped silently, so
            // the push stage never receives an empty address.
            if (string.IsNullOrWhiteSpace(ip))
                continue;

            list.Add(new VolumePushTarget(terminal, ip));
        }

        return list;
    }

    private static string? ResolveVolumePushIp(
        Terminal terminal,
        IReadOnlyList<SipActiveRegistration> registrations)
    {
        if (!string.IsNullOrWhiteSpace(terminal.IpAddress))
            return terminal.IpAddress.Trim();

        foreach (var reg in registrations)
        {
            if (!string.IsNullOrWhiteSpace(reg.TerminalId)
                && string.Equals(reg.TerminalId.Trim(), terminal.Id, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(reg.RemoteIp))
            {
                return reg.RemoteIp.Trim();
            }
        }

        var ext = terminal.SipExtension?.Trim();
        if (string.IsNullOrWhiteSpace(ext))
            return null;

        foreach (var reg in registrations)
        {
            // Both extensions are trimmed before an ordinal comparison, so padding in either
            // source does not prevent a match.
            if (string.Equals(reg.Extension.Trim(), ext, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(reg.RemoteIp))
            {
                return reg.RemoteIp.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// 本机 SoundPlayer 播放名单：包含配置 <see cref="Terminal.Online"/>、当前占用（挂机等 ACK）、
    /// 或已在 SIP 注册表中在线（按终端 ID 或分机）的终端 ID。
    /// </summary>
    public static IReadOnlyList<string> ResolveLocalPlayableIds(
        TerminalService terminals,
        IReadOnlyList<string> terminalIds,
        IReadOnlyList<SipActiveRegistration> registrations,
        IReadOnlySet<string> activelyHeldTerminalIds)
    {
        // Builds lookup sets once from the registrations, so each terminal test below is a set
        // lookup rather than a scan of the list.
        var onlineTerminalIds = new HashSet<string>(StringComparer.Ordinal);
        var onlineExtensions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reg in registrations)
        {
            if (!string.IsNullOrWhiteSpace(reg.TerminalId))
                onlineTerminalIds.Add(reg.TerminalId.Trim());
            if (!string.IsNullOrWhiteSpace(reg.Extension))
                onlineExtensions.Add(reg.Extension.Trim());
        }

        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var terminalId in terminalIds)
        {
            if (string.IsNullOrWhiteSpace(terminalId) || !seen.Add(terminalId))
                continue;

            var terminal = terminals.GetAll().FirstOrDefault(t => t.Id == terminalId);
            if (terminal is null)
                continue;

            var onlineByConfig = terminal.Online;
            var activelyHeld = activelyHeldTerminalIds.Contains(terminal.Id);
            var onlineBySip = onlineTerminalIds.Contains(terminal.Id);
            // A terminal is kept if any one of these holds: configured Online, present in the
            // actively held set, or registered under its own ID. The extension is consulted only
            // when all three fail.
            if (!onlineByConfig && !activelyHeld && !onlineBySip)
            {
                var ext = terminal.SipExtension?.Trim();
                if (string.IsNullOrWhiteSpace(ext) || !onlineExtensions.Contains(ext))
                    continue;
            }

            list.Add(terminal.Id);
        }

        return list;
    }

    /// <summary>
    /// Both callers here pass requireIp false, so in practice only the Online check filters.
    /// </summary>
    private static List<Terminal> Resolve(
        TerminalService terminals,
        IReadOnlyList<string> terminalIds,
        bool requireOnline,
        bool requireIp)
    {
        var list = new List<Terminal>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var terminalId in terminalIds)
        {
            if (string.IsNullOrWhiteSpace(terminalId) || !seen.Add(terminalId))
                continue;

            var terminal = terminals.GetAll().FirstOrDefault(t => t.Id == terminalId);
            if (terminal is null)
                continue;

            if (requireOnline && !terminal.Online)
                continue;

            if (requireIp && string.IsNullOrWhiteSpace(terminal.IpAddress))
                continue;

            list.Add(terminal);
        }

        return list;
    }

    /// <summary>
    /// Pairs a terminal with the IP chosen for it, which may come from a SIP registration rather
    /// than from Terminal.IpAddress.
    /// </summary>
    public readonly record struct VolumePushTarget(Terminal Terminal, string IpAddress);
}
