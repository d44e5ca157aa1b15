/*
 * Holds active preview sessions in a concurrent dictionary keyed by relay path, compared
 * ordinally. Add overwrites any entry with the same relay path. Remove scans the values for the
 * terminal and session pair, then removes that entry by relay path.
 */
using System.Collections.Concurrent;

namespace AllaDor.Core.Services.LivePreview;

/// <summary>一次终端实时预览会话；<see cref="RelayPath"/> 即 MediaMTX 路径名。</summary>
public sealed record TerminalLivePreviewSession(string SessionId, string TerminalId, string RelayPath, DateTimeOffset StartedAt);

/// <summary>进行中的实时预览会话（按中转路径索引）。</summary>
public sealed class TerminalLivePreviewSessionStore
{
    private readonly ConcurrentDictionary<string, TerminalLivePreviewSession> _byRelayPath = new(StringComparer.Ordinal);

    public int Count => _byRelayPath.Count;

    public void Add(TerminalLivePreviewSession session) => _byRelayPath[session.RelayPath] = session;

    public bool ContainsRelayPath(string relayPath) => _byRelayPath.ContainsKey(relayPath);

    /// <summary>移除属于该终端的会话；不存在时返回 null。</summary>
    public TerminalLivePreviewSession? Remove(string terminalId, string sessionId)
    {
        var session = _byRelayPath.Values.FirstOrDefault(s =>
            s.SessionId == sessionId && s.TerminalId == terminalId);
        // If TryRemove fails, a concurrent Remove got there first, so only one caller receives the
        // session.
        return session != null && _byRelayPath.TryRemove(session.RelayPath, out _) ? session : null;
    }
}
