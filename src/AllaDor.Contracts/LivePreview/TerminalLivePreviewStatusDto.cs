/*
 * Reports whether live preview is enabled, an optional message and how many sessions are active.
 */
namespace AllaDor.Contracts.LivePreview;

public sealed class TerminalLivePreviewStatusDto
{
    public bool Enabled { get; init; }

    public string? Message { get; init; }

    public int ActiveSessionCount { get; init; }
}
