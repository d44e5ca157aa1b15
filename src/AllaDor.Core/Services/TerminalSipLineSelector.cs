/*
 * Decides which of a device's two SIP lines a terminal should use, based on the registration
 * status the device reports. Resolve tries the preferred line, then the other one. A line counts
 * as taken only when IsForeignOccupied finds an enabled registration whose extension is neither
 * the terminal's own nor registered to the platform server host.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Core.Services;

public readonly record struct SipLineSelection(int LineIndex, bool SkipAutoPush);

/// <summary>
/// 解析终端应使用的 SIP 线路：优先配置线路，被外部分机占用时自动切换空闲线。
/// </summary>
public static class TerminalSipLineSelector
{
    /// <returns>无外部占用的空闲线路；两条线都被占用时返回首选线并 <see cref="SipLineSelection.SkipAutoPush"/>。</returns>
    public static SipLineSelection Resolve(
        int preferredLine,
        IReadOnlyList<SipLineRegistrationStatus> lines,
        string? reservedExtension,
        string? platformServerHost = null)
    {
        var preferred = preferredLine == 2 ? 2 : 1;
        var alternate = preferred == 1 ? 2 : 1;

        if (!IsForeignOccupied(preferred, lines, reservedExtension, platformServerHost))
            return new SipLineSelection(preferred, false);

        if (!IsForeignOccupied(alternate, lines, reservedExtension, platformServerHost))
            return new SipLineSelection(alternate, false);

        return new SipLineSelection(preferred, SkipAutoPush: true);
    }

    /// <summary>
    /// 判断某线路是否被<b>外部（非本平台）</b>分机占用。
    /// platformServerHost：本平台 SIP 服务器地址；指向平台注册仍占线时不算外部占用。
    /// </summary>
    public static bool IsForeignOccupied(
        int lineIndex,
        IReadOnlyList<SipLineRegistrationStatus> lines,
        string? reservedExtension,
        string? platformServerHost = null)
    {
        // Only the first status for the line is examined. A line missing from the report, or with
        // registration disabled, is free.
        var status = lines.FirstOrDefault(item => item.LineIndex == lineIndex);
        if (status is null || !status.RegEnabled)
            return false;

        var extension = status.Extension?.Trim();
        if (string.IsNullOrWhiteSpace(extension))
            return false;

        // A line already holding the terminal's own extension is not foreign, so the terminal may
        // keep using it.
        var reserved = reservedExtension?.Trim();
        if (!string.IsNullOrWhiteSpace(reserved)
            && string.Equals(extension, reserved, StringComparison.Ordinal))
            return false;

        if (IsPlatformServer(status.ServerHost, platformServerHost))
            return false;

        return true;
    }

    public static bool IsPlatformServer(string? lineServerHost, string? platformServerHost)
    {
        var line = lineServerHost?.Trim();
        var platform = platformServerHost?.Trim();
        // With no platform host nothing matches, so every enabled line with another extension
        // counts as foreign.
        if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(platform))
            return false;

        return string.Equals(line, platform, StringComparison.OrdinalIgnoreCase);
    }
}
