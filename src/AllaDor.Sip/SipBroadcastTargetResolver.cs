/*
 * Matches terminals to SIP registrations that have not yet expired and passes each pair to
 * SipBroadcastCaller.TryCreateTarget. Each terminal that call rejects adds an error message rather
 * than failing the whole batch. Callers can then use EnsureHasTargets to fail only when no
 * terminal can be broadcast to.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

public sealed class SipTargetResolveResult
{
    /// <summary>可广播的终端（无法创建广播目标的终端将被排除并写入 <see cref="MissingErrors"/>）。</summary>
    public required IReadOnlyList<SipBroadcastTarget> Targets { get; init; }

    /// <summary>无法广播的终端的错误说明，不阻塞其余终端的广播。</summary>
    public required IReadOnlyList<string> MissingErrors { get; init; }

    /// <summary>
    /// Throws InvalidOperationException only when Targets is empty; the message is emptyMessage
    /// followed by each collected error on its own line, so the reason for each failure is visible.
    /// </summary>
    public void EnsureHasTargets(string emptyMessage)
    {
        if (Targets.Count > 0)
            return;
        throw new InvalidOperationException(MissingErrors.Count > 0
            ? emptyMessage + "\n" + string.Join("\n", MissingErrors)
            : emptyMessage);
    }
}

public static class SipBroadcastTargetResolver
{
    public static SipTargetResolveResult Resolve(
        IEnumerable<Terminal> terminals,
        IEnumerable<SipActiveRegistration> registrations)
    {
        // Expiry is checked once against the current UTC time, and extension keys match
        // case-sensitively; two unexpired registrations with the same extension make ToDictionary
        // throw.
        var byExtension = registrations
            .Where(r => r.ExpiresAt > DateTimeOffset.UtcNow)
            .ToDictionary(r => r.Extension, StringComparer.Ordinal);
        var targets = new List<SipBroadcastTarget>();
        var errors = new List<string>();

        foreach (var terminal in terminals)
        {
            // Trimming lets an extension with stray spaces still match; a blank extension, or one
            // with no live registration, passes reg as null.
            var extension = terminal.SipExtension?.Trim();
            SipActiveRegistration? reg = null;
            if (!string.IsNullOrWhiteSpace(extension))
                byExtension.TryGetValue(extension, out reg);
            if (!SipBroadcastCaller.TryCreateTarget(
                    terminal.Name,
                    extension,
                    terminal.IpAddress,
                    terminal.SipPassword,
                    reg,
                    out var target,
                    out var error))
            {
                errors.Add(error!);
                continue;
            }
            targets.Add(target!);
        }

        return new SipTargetResolveResult { Targets = targets, MissingErrors = errors };
    }
}
