/*
 * Works out the gateway host and port to give devices, choosing between the local machine and a
 * configured external server by UseBuiltInServer. It also turns terminals into one SIP credential
 * per extension.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

/// <summary>
/// グループ 400 などで機器に載せるゲートウェイのアドレスを解決する。
/// 内蔵サーバー利用時は NIC の IPv4。外部サーバー利用時は <see cref="SipServerSettings.ServerHost"/> をそのまま使う。
/// </summary>
public static class SipServerAddressResolver
{
    public static string ResolveServerHost(SipServerSettings settings)
    {
        if (settings.UseBuiltInServer)
        {
            // Built-in mode uses the primary local IPv4 and returns an empty string when none is
            // found.
            return SipLocalNetwork.ResolvePrimaryIPv4() ?? string.Empty;
        }

        // External mode returns ServerHost trimmed, or an empty string when it is unset.
        return (settings.ServerHost ?? string.Empty).Trim();
    }

    public static int ResolveServerPort(SipServerSettings settings)
    {
        if (!settings.UseBuiltInServer)
        {
            return settings.ServerPort;
        }

        return settings.ListenPort;
    }

    /// <summary>
    /// SIP アカウントを内線番号（ユーザー名）で一意にし、登録が複数端末に散らばる不整合を防ぐ。
    /// </summary>
    public static IEnumerable<SipAccountCredential> BuildAccounts(IEnumerable<Terminal> terminals)
    {
        // Terminals without an extension or a password are dropped. Duplicates by trimmed
        // extension, compared case-sensitively, keep only the first in input order, so " 2001" and
        // "2001" yield one account. The query is lazy and re-reads the terminals on each
        // enumeration.
        return terminals
            .Where(t => !string.IsNullOrWhiteSpace(t.SipExtension) && !string.IsNullOrWhiteSpace(t.SipPassword))
            .Select(t => new SipAccountCredential
            {
                Extension = t.SipExtension.Trim(),
                Password = t.SipPassword,
                TerminalId = t.Id,
                TerminalName = t.Name
            })
            .GroupBy(a => a.Extension, StringComparer.Ordinal)
            .Select(g => g.First());
    }
}
