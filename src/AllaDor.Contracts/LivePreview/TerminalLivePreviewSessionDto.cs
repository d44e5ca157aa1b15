/*
 * Describes one live preview session: its id, the terminal it targets, the relay path name used in
 * relay routes and the WHEP URL to play it.
 */
namespace AllaDor.Contracts.LivePreview;

public sealed class TerminalLivePreviewSessionDto
{
    public string SessionId { get; init; } = string.Empty;

    public string TerminalId { get; init; } = string.Empty;

    /// <summary>WHEP 中转路径名（/api/terminals/live-preview/relay/{RelayPath}/…）。</summary>
    public string RelayPath { get; init; } = string.Empty;

    public string WhepUrl { get; init; } = string.Empty;
}
