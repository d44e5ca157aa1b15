/*
 * Computes a SHA-256 fingerprint of the SIP registration a terminal would receive, so callers can
 * tell whether the device already holds the current settings. Compute builds the registration
 * through TryBuildSipRegistration and hashes its fields. NeedsDevicePush compares that hash with
 * the one stored on the terminal, and MarkDevicePushSucceeded stores it after a push.
 * ServerDeviceParamsChanged lets a caller detect edits to the platform server that can change
 * these fingerprints. When no registration can be built, no push is requested and no fingerprint
 * is stored.
 */
using System.Security.Cryptography;
using System.Text;
using AllaDor.Contracts.Models;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

/// <summary>
/// 与终端有效 SIP 注册配置绑定的指纹。指纹不变则避免重复写设备触发协议栈重启。
/// </summary>
public static class TerminalSipConfigFingerprint
{
    /// <summary>指纹不同需要推送；为空视为尚未下发过，仍需推送。</summary>
    public static bool NeedsDevicePush(Terminal terminal, SipServerSettings server)
    {
        // A terminal whose registration cannot be built (no server host, password or extension)
        // never needs a push, even if its stored fingerprint is stale.
        if (!terminal.TryBuildSipRegistration(server, out _, out _))
            return false;

        var expected = Compute(terminal, server);
        // Stored and computed fingerprints are both hex from the same routine, so an ordinal
        // comparison is exact. An empty stored value always means a push is needed.
        return string.IsNullOrEmpty(terminal.SipConfigFingerprint)
            || !string.Equals(terminal.SipConfigFingerprint, expected, StringComparison.Ordinal);
    }

    /// <summary>仅在曾下发成功时按指纹推送（批量同步），避免从未下发的 SIP 被指纹策略永久跳过。</summary>
    public static bool NeedsDevicePushWhenTracked(Terminal terminal, SipServerSettings server) =>
        !string.IsNullOrEmpty(terminal.SipConfigFingerprint)
        && NeedsDevicePush(terminal, server);

    public static void MarkDevicePushSucceeded(Terminal terminal, SipServerSettings server)
    {
        if (!terminal.TryBuildSipRegistration(server, out _, out _))
            return;

        // Storing the current hash makes the next NeedsDevicePush return false until some hashed
        // field changes.
        terminal.SipConfigFingerprint = Compute(terminal, server);
        // 记录下发的线路（仅 1/2）
        terminal.LastPushedSipLineIndex = terminal.SipLineIndex == 2 ? 2 : 1;
    }

    /// <summary>平台级 SIP 服务器改动是否影响终端下发参数（需重算终端指纹）。</summary>
    public static bool ServerDeviceParamsChanged(
        SipServerSettings previous,
        SipServerSettings current)
    {
        if (previous.UseBuiltInServer != current.UseBuiltInServer)
            return true;

        // Hosts are trimmed and compared case-insensitively, so a change only in letter case or
        // surrounding spaces does not count. A null host and an empty host still count as
        // different.
        if (!string.Equals(
                previous.ServerHost?.Trim(),
                current.ServerHost?.Trim(),
                StringComparison.OrdinalIgnoreCase))
            return true;

        if (previous.ServerPort != current.ServerPort
            || previous.ListenPort != current.ListenPort
            || previous.RegisterTtlSeconds != current.RegisterTtlSeconds)
            return true;

        // Unlike the host, the display name is compared case-sensitively.
        return !string.Equals(
            previous.DisplayName?.Trim(),
            current.DisplayName?.Trim(),
            StringComparison.Ordinal);
    }

    public static string Compute(Terminal terminal, SipServerSettings server)
    {
        // Returns an empty string rather than throwing when the registration is incomplete.
        if (!terminal.TryBuildSipRegistration(server, out var reg, out _))
            return string.Empty;

        // 版本标记，变更时强制重算指纹
        var payload = string.Join(
            '\u001f',
            "v3",
            "rfc4475=0",
            "strictProxy=0",
            server.UseBuiltInServer ? "1" : "0",
            reg.ServerHost,
            reg.ServerPort.ToString(),
            reg.LineIndex.ToString(),
            reg.Extension,
            reg.Password,
            reg.RegisterTtlSeconds.ToString(),
            reg.DisplayName ?? string.Empty);

        // Fields are joined with the U+001F unit separator so adjacent values cannot run together.
        // The password is part of the payload, so a password change alone yields a new
        // fingerprint.
        var bytes = Encoding.UTF8.GetBytes(payload);
        // SHA-256 gives 32 bytes, which become a 64-character uppercase hex string.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
