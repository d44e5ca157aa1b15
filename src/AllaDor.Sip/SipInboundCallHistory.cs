/*
 * Keeps missed inbound SIP calls in memory, newest first and capped at 50, with every read and
 * write done under a lock on the list.
 */
using AllaDor.Contracts.Sip;

namespace AllaDor.Sip;

internal sealed class SipInboundCallHistory
{
    private readonly List<SipInboundCallRecord> _missed = new();
    private const int MaxMissed = 50;

    public IReadOnlyList<SipInboundCallRecord> Missed
    {
        get
        {
            // Returns a copy, so callers can enumerate it while other threads add or clear
            // entries.
            lock (_missed)
                return _missed.ToList();
        }
    }

    public void AddMissed(SipInboundCallRecord record)
    {
        lock (_missed)
        {
            // Inserting at index 0 keeps the newest first; past 50 entries, the oldest are cut
            // from the tail.
            _missed.Insert(0, record);
            if (_missed.Count > MaxMissed)
                _missed.RemoveRange(MaxMissed, _missed.Count - MaxMissed);
        }
    }

    public void ClearMissed()
    {
        lock (_missed)
        {
            _missed.Clear();
        }
    }

    public static SipInboundCallRecord FromCaller(string? extension, string? displayName, string? ip, string? terminalId)
    {
        // The label uses the trimmed display name, then the extension, then the IP, and falls back
        // to a fixed placeholder when all are blank; the raw values are stored as given.
        var label = displayName?.Trim();
        if (string.IsNullOrWhiteSpace(label))
            label = !string.IsNullOrWhiteSpace(extension) ? extension.Trim() : ip?.Trim();
        return new SipInboundCallRecord
        {
            Label = string.IsNullOrWhiteSpace(label) ? "未知来电" : label,
            CallerExtension = extension,
            CallerDisplayName = displayName,
            CallerIp = ip,
            TerminalId = terminalId
        };
    }
}
