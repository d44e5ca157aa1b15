/*
 * Starts and stops terminal live previews. Start looks up the terminal and fills the configured
 * source URL template with its IP and escaped credentials. It then has the gateway add a MediaMTX
 * path under a fresh relay path, and records the session only after that succeeds. Stop removes
 * the session from the store first and then deletes the path. IsActiveRelayPath consults the
 * store, so the relay accepts a path only between a successful add and its stop.
 */
using AllaDor.Contracts.LivePreview;
using AllaDor.Contracts.Options;
using Microsoft.Extensions.Options;

namespace AllaDor.Core.Services.LivePreview;

/// <summary>终端实时预览：每个会话在 MediaMTX 建一条拉流路径，浏览器经 WHEP 中转观看。</summary>
public sealed class TerminalLivePreviewService
{
    /// <summary>
    /// The WHEP URL handed to the browser is this route, the relay path, then "/whep".
    /// </summary>
    public const string RelayRoute = "/api/terminals/live-preview/relay/";

    private readonly TerminalService _terminals;
    private readonly TerminalLivePreviewSessionStore _sessions;
    private readonly IMediaMtxLivePreviewGateway _gateway;
    private readonly IOptionsMonitor<TerminalLivePreviewOptions> _options;

    public TerminalLivePreviewService(
        TerminalService terminals,
        TerminalLivePreviewSessionStore sessions,
        IMediaMtxLivePreviewGateway gateway,
        IOptionsMonitor<TerminalLivePreviewOptions> options)
    {
        _terminals = terminals;
        _sessions = sessions;
        _gateway = gateway;
        _options = options;
    }

    public TerminalLivePreviewStatusDto GetStatus() => new()
    {
        Enabled = _gateway.IsConfigured,
        Message = _gateway.IsConfigured ? null : "未配置实时预览服务（MediaMTX）。",
        ActiveSessionCount = _sessions.Count
    };

    public async Task<TerminalLivePreviewSessionDto> StartSessionAsync(string terminalId, CancellationToken cancellationToken)
    {
        if (!_gateway.IsConfigured)
            throw new InvalidOperationException("未配置实时预览服务（MediaMTX）。");

        var terminal = _terminals.GetAll().FirstOrDefault(t => t.Id == terminalId)
            ?? throw new InvalidOperationException("终端不存在。");
        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
            throw new InvalidOperationException("该设备没有 IP 地址。");

        // Session id and relay path come from two separate Guids, so one cannot be derived from
        // the other. The relay path is "tlp-" followed by 32 hex digits.
        var session = new TerminalLivePreviewSession(
            Guid.NewGuid().ToString("N"), terminal.Id, "tlp-" + Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);
        // The IP is trimmed but not escaped. The user name and password are percent-escaped, with
        // null treated as empty.
        var source = _options.CurrentValue.TerminalSourceUrlTemplate
            .Replace("{ip}", terminal.IpAddress.Trim())
            .Replace("{username}", Uri.EscapeDataString(terminal.Username ?? string.Empty))
            .Replace("{password}", Uri.EscapeDataString(terminal.Password ?? string.Empty));
        // If adding the path throws, the session is never stored, so nothing is left to clean up.
        await _gateway.AddPathAsync(session.RelayPath, source, cancellationToken).ConfigureAwait(false);
        _sessions.Add(session);

        return new TerminalLivePreviewSessionDto
        {
            SessionId = session.SessionId,
            TerminalId = session.TerminalId,
            RelayPath = session.RelayPath,
            WhepUrl = RelayRoute + session.RelayPath + "/whep"
        };
    }

    public async Task StopSessionAsync(string terminalId, string sessionId, CancellationToken cancellationToken)
    {
        // Both the terminal and the session id must match. On a mismatch or unknown id nothing is
        // removed and the path is not deleted.
        var session = _sessions.Remove(terminalId, sessionId);
        if (session != null)
            await _gateway.RemovePathAsync(session.RelayPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>WHEP 中转只放行进行中会话的路径。</summary>
    public bool IsActiveRelayPath(string path) => _sessions.ContainsRelayPath(path);
}
