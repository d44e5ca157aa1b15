/*
 * Fills in missing SIP extensions and passwords on terminal objects in place and returns how many
 * terminals changed, so callers can decide whether to save. EnsureCredentials checks the full
 * terminal list to find extensions nobody uses yet, then counts upward from the configured start.
 * ApplyProjectPassword overwrites the password of each terminal that already has an extension.
 */
using System.Security.Cryptography;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>终端 SIP 分机号与密码的自动分配。</summary>
public static class SipCredentialProvisioner
{
    /// <summary>
    /// Character set for generated passwords; it leaves out l, o, I, O, 0 and 1.
    /// </summary>
    private const string PasswordAlphabet = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>为缺分机号/密码的终端分配凭据（分机号从起始号起取未占用者）；返回变更台数。</summary>
    public static int EnsureCredentials(
        IReadOnlyList<Terminal> targets,
        IReadOnlyList<Terminal> all,
        SipServerSettings server)
    {
        if (!server.AutoProvisionCredentials)
            return 0;

        // Existing extensions are trimmed and compared ordinally, so " 101" and "101" collide but
        // "0101" and "101" do not.
        var used = all.Select(t => t.SipExtension?.Trim())
            .Where(ext => !string.IsNullOrEmpty(ext))
            .ToHashSet(StringComparer.Ordinal);
        // next carries over between targets, so each new extension continues from the last one
        // handed out; with start 100 and 100 and 101 taken, two blank targets get 102 and 103. A
        // start of zero or less is raised to 1.
        var next = Math.Max(1, server.ExtensionNumberStart);
        var changed = 0;
        foreach (var terminal in targets)
        {
            var updated = false;
            if (string.IsNullOrWhiteSpace(terminal.SipExtension))
            {
                while (used.Contains(next.ToString()))
                    next++;
                terminal.SipExtension = next.ToString();
                used.Add(terminal.SipExtension);
                updated = true;
            }

            if (string.IsNullOrWhiteSpace(terminal.SipPassword))
            {
                // A non-blank project password wins; otherwise a random one is drawn with its
                // length clamped to 4..32, so a setting of 2 gives 4 characters.
                terminal.SipPassword = string.IsNullOrWhiteSpace(server.DefaultSipPassword)
                    ? RandomNumberGenerator.GetString(PasswordAlphabet, Math.Clamp(server.AutoPasswordLength, 4, 32))
                    : server.DefaultSipPassword.Trim();
                updated = true;
            }

            if (updated)
                changed++;
        }

        return changed;
    }

    /// <summary>项目统一密码非空时应用到全部已有分机的终端；返回变更台数。</summary>
    public static int ApplyProjectPassword(IEnumerable<Terminal> terminals, string defaultSipPassword)
    {
        var password = defaultSipPassword?.Trim();
        if (string.IsNullOrEmpty(password))
            return 0;

        var changed = 0;
        foreach (var terminal in terminals)
        {
            // Terminals without an extension are skipped, and ones already holding exactly this
            // password are not counted as changed.
            if (string.IsNullOrWhiteSpace(terminal.SipExtension)
                || string.Equals(terminal.SipPassword, password, StringComparison.Ordinal))
                continue;

            terminal.SipPassword = password;
            changed++;
        }

        return changed;
    }
}
