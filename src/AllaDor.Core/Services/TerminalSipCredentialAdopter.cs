/*
 * Reads each terminal's current SIP line registrations from its device and updates the terminal's
 * line, extension and occupied flag to match. TryAdoptFromDevicesAsync queries devices one at a
 * time and hands each result to ApplyStatuses. ApplyStatuses first picks a line through
 * TerminalSipLineSelector, then either marks all lines as occupied or adopts the extension
 * registered on the chosen line. A dictionary from extension to terminal Id is built once per
 * batch and updated as extensions are adopted, which keeps two terminals from claiming the same
 * extension. All changes are made in memory and counted.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

/// <summary>单台终端线路采纳结果（<see langword="struct"/> 减少每终端的 GC 分配）。</summary>
public readonly record struct SipAdoptApplyResult(
    int ChangedCount,
    bool SkipAutoPush);

/// <summary>
/// Batch totals: the sum of field changes and the Ids of terminals whose lines were all held by
/// foreign extensions.
/// </summary>
public sealed class SipCredentialAdoptBatchResult
{
    public int ChangedCount { get; init; }
    public IReadOnlyList<string> SkipAutoPushTerminalIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// 从设备当前注册状态采纳 SIP 分机/线路（首次添加、线路被外部分机占用时改用空闲线）。
/// </summary>
public static class TerminalSipCredentialAdopter
{
    /// <summary>
    /// 批量采纳 SIP 线路/分机，持久化由调用侧处理。
    /// </summary>
    public static async Task<SipCredentialAdoptBatchResult> TryAdoptFromDevicesAsync(
        IReadOnlyList<Terminal> targets,
        ISylaraDeviceControlService deviceControl,
        IReadOnlyList<Terminal> allTerminals,
        string? platformServerHost = null,
        CancellationToken cancellationToken = default)
    {
        if (targets.Count == 0)
            return new SipCredentialAdoptBatchResult();

        // Built from all terminals, not just the targets, and shared across the loop. Once an
        // earlier target takes extension 801, a later target whose device also reports 801 will
        // not adopt it.
        var usedByOther = BuildExtensionOwners(allTerminals);
        var changed = 0;
        var skipPushIds = new List<string>();
        foreach (var terminal in targets)
        {
            // Terminals without an IP address cannot be queried and are left untouched.
            if (string.IsNullOrWhiteSpace(terminal.IpAddress))
                continue;

            // Cancellation is checked before each device call, so terminals already processed keep
            // their in-memory changes.
            cancellationToken.ThrowIfCancellationRequested();
            var statuses = await deviceControl.GetSipRegistrationStatusAsync(
                    terminal.IpAddress, terminal.ToDeviceCredentials(), cancellationToken)
                .ConfigureAwait(false);
            var result = ApplyStatuses(terminal, statuses, usedByOther, platformServerHost);
            changed += result.ChangedCount;
            if (result.SkipAutoPush)
                skipPushIds.Add(terminal.Id);
        }

        return new SipCredentialAdoptBatchResult
        {
            ChangedCount = changed,
            SkipAutoPushTerminalIds = skipPushIds,
        };
    }

    public static SipAdoptApplyResult ApplyStatuses(
        Terminal terminal,
        IReadOnlyList<SipLineRegistrationStatus> statuses,
        Dictionary<string, string> usedByOther,
        string? platformServerHost)
    {
        // Counts individual field updates, at most three per terminal. For example, switching the
        // line, clearing a stale occupied flag and adopting an extension gives 3.
        var changed = 0;
        var (usedAlternateLine, lineOccupied) = TrySelectLine(terminal, statuses, platformServerHost);
        if (usedAlternateLine)
            changed++;

        // When both lines are foreign-occupied, no extension is adopted and the terminal is listed
        // for skipping auto push.
        if (lineOccupied)
        {
            changed += ApplyLinesOccupied(terminal);
            return new SipAdoptApplyResult(changed, true);
        }

        // Reaching here means a usable line was found, so an occupied flag left from an earlier
        // result is cleared.
        if (terminal.SipLinesOccupied)
        {
            terminal.SipLinesOccupied = false;
            changed++;
        }

        if (TryAdoptExtension(terminal, statuses, usedByOther, platformServerHost))
            changed++;

        return new SipAdoptApplyResult(changed, false);
    }

    /// <summary>
    /// 线路全部被外部占用时的统一处理。
    /// 首次/从未成功推送过 SIP 时不沿用本地分机凭据，而是置空。
    /// </summary>
    internal static int ApplyLinesOccupied(Terminal terminal)
    {
        // Returns 1 for setting the flag plus 1 for clearing credentials. It returns 0 for a
        // terminal that is already flagged and has no credentials.
        var changed = 0;
        if (!terminal.SipLinesOccupied)
        {
            terminal.SipLinesOccupied = true;
            changed++;
        }
        if (HasNeverSuccessfullyPushed(terminal))
        {
            if (!string.IsNullOrWhiteSpace(terminal.SipExtension)
                || !string.IsNullOrWhiteSpace(terminal.SipPassword))
            {
                terminal.SipExtension = null;
                terminal.SipPassword = null;
                changed++;
            }
        }

        // 已成功推送过的终端：保持原分机凭据
        return changed;
    }

    /// <summary>
    /// A terminal counts as never pushed only when both markers are absent. Either a recorded
    /// pushed line or a stored fingerprint counts as a past push.
    /// </summary>
    internal static bool HasNeverSuccessfullyPushed(Terminal terminal) =>
        terminal.LastPushedSipLineIndex == 0
        && string.IsNullOrWhiteSpace(terminal.SipConfigFingerprint);

    private static (bool UsedFallback, bool SkipAutoPush) TrySelectLine(
        Terminal terminal,
        IReadOnlyList<SipLineRegistrationStatus> statuses,
        string? platformServerHost)
    {
        var preferred = terminal.SipLineIndex == 2 ? 2 : 1;
        var selection = TerminalSipLineSelector.Resolve(
            preferred,
            statuses,
            terminal.SipExtension,
            platformServerHost);

        // The selected line is written back even when it equals the preferred one, so a stored 0
        // becomes 1 without being counted as a change.
        terminal.SipLineIndex = selection.LineIndex;
        if (selection.SkipAutoPush)
        {
            RenlelinFileLog.Warn("Device",
                $"SIP 线路均被占用，跳过自动下发 ip={terminal.IpAddress}，请手动选择线路后下发");
            // On skip the line stays at the preferred value and no fallback is reported, so
            // ApplyStatuses adds no line change here.
            return (false, true);
        }

        if (selection.LineIndex != preferred)
        {
            RenlelinFileLog.Info("Device",
                $"SIP 线路自动切换 ip={terminal.IpAddress} {preferred}→{selection.LineIndex}（首选被外部分机占用）");
            return (true, false);
        }

        return (false, false);
    }

    private static bool TryAdoptExtension(
        Terminal terminal,
        IReadOnlyList<SipLineRegistrationStatus> statuses,
        Dictionary<string, string> usedByOther,
        string? platformServerHost)
    {
        var lineIndex = terminal.SipLineIndex == 2 ? 2 : 1;
        if (TerminalSipLineSelector.IsForeignOccupied(lineIndex, statuses, terminal.SipExtension, platformServerHost))
            return false;

        // Takes the first status on the line with a non-blank extension. A line that is not
        // foreign-occupied can still carry the terminal's own extension or one registered to the
        // platform server.
        var occupied = statuses.FirstOrDefault(s =>
            s.LineIndex == lineIndex && !string.IsNullOrWhiteSpace(s.Extension));
        var deviceExt = occupied?.Extension?.Trim();
        if (string.IsNullOrWhiteSpace(deviceExt) || occupied is null)
            return false;

        // An extension already set on the terminal is never replaced with a different device
        // value.
        if (!string.IsNullOrWhiteSpace(terminal.SipExtension)
            && !string.Equals(terminal.SipExtension.Trim(), deviceExt, StringComparison.Ordinal))
            return false;

        // Skips an extension recorded for another terminal Id. The lookup uses the trimmed,
        // ordinally compared key that BuildExtensionOwners uses.
        if (usedByOther.TryGetValue(deviceExt, out var ownerId)
            && !string.Equals(ownerId, terminal.Id, StringComparison.Ordinal))
            return false;

        // The extension already matches, so nothing on the terminal changes. Ownership is still
        // recorded so later terminals in the batch cannot take it.
        if (string.Equals(terminal.SipExtension?.Trim(), deviceExt, StringComparison.Ordinal))
        {
            usedByOther[deviceExt] = terminal.Id;
            return false;
        }

        terminal.SipExtension = deviceExt;
        usedByOther[deviceExt] = terminal.Id;
        return true;
    }

    /// <summary>
    /// Keys are trimmed extensions compared ordinally. If two terminals share an extension, the
    /// later one in the list wins.
    /// </summary>
    private static Dictionary<string, string> BuildExtensionOwners(IReadOnlyList<Terminal> allTerminals)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var t in allTerminals)
        {
            var ext = t.SipExtension?.Trim();
            if (!string.IsNullOrWhiteSpace(ext))
                map[ext] = t.Id;
        }

        return map;
    }
}
