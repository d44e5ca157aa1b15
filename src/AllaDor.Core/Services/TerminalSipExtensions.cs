/*
 * Turns a terminal's stored SIP fields and the platform server settings into the line registration
 * pushed to the device. TryBuildSipRegistration checks server and terminal fields first and only
 * then calls ToSipLineRegistration. If a check fails, it returns the first failure as a
 * user-facing message.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

public static class TerminalSipExtensions
{
    public static SipLineRegistration ToSipLineRegistration(this Terminal terminal, SipServerSettings server)
    {
        // Falls back to the trimmed terminal name when no extension is set. Through
        // TryBuildSipRegistration this fallback is never reached, because a blank extension is
        // rejected there.
        var extension = terminal.SipExtension?.Trim();
        if (string.IsNullOrWhiteSpace(extension))
            extension = terminal.Name.Trim();

        // Line indexes of zero or below become 1, and other values pass through unchanged. The
        // extension also serves as the auth user, and as the display name when the server has
        // none.
        return new SipLineRegistration
        {
            LineIndex = terminal.SipLineIndex <= 0 ? 1 : terminal.SipLineIndex,
            Extension = extension,
            Password = terminal.SipPassword ?? string.Empty,
            DisplayName = string.IsNullOrWhiteSpace(server.DisplayName) ? extension : server.DisplayName,
            AuthUser = extension,
            ServerHost = SipServerAddressResolver.ResolveServerHost(server),
            ServerPort = SipServerAddressResolver.ResolveServerPort(server),
            RegisterTtlSeconds = server.RegisterTtlSeconds,
        };
    }

    public static bool TryBuildSipRegistration(
        this Terminal terminal,
        SipServerSettings server,
        out SipLineRegistration? registration,
        out string error)
    {
        registration = null;
        error = string.Empty;

        // Checks run in a fixed order and stop at the first failure, so a missing server host is
        // reported before a missing password.
        if (!server.UseBuiltInServer && string.IsNullOrWhiteSpace(server.ServerHost))
        {
            error = "请先在「SIP 服务器设置」中配置服务器地址，或启用内置 SIP 服务器。";
            return false;
        }

        if (server.UseBuiltInServer
            && string.IsNullOrWhiteSpace(SipServerAddressResolver.ResolveServerHost(server)))
        {
            error = "请先选择本机业务网卡后再下发 SIP，否则终端无法注册上线。";
            return false;
        }
        if (string.IsNullOrWhiteSpace(terminal.SipPassword))
        {
            error = $"终端「{terminal.Name}」未设置 SIP 密码。";
            return false;
        }

        if (string.IsNullOrWhiteSpace(terminal.SipExtension?.Trim()))
        {
            error = $"终端「{terminal.Name}」未设置 SIP 分机号。";
            return false;
        }

        registration = terminal.ToSipLineRegistration(server);
        return true;
    }
}
