/*
 * Manages the terminal list held in the shared app configuration, with a cap of 100 devices. Add,
 * import, update and remove work directly on that list and on zone memberships, with no save step
 * of their own. GetAll returns the configuration's own list, so changing a returned terminal
 * changes the stored one. Online and SIP registration flags are set here by terminal id, and
 * unknown ids are ignored.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>终端模块服务。</summary>
public sealed class TerminalService
{
    /// <summary>目标系统终端容量。</summary>
    public const int MaxTerminalCount = 100;

    public static string CapacityExceededMessage =>
        $"设备数量已达到上限（{MaxTerminalCount} 台），请删除部分设备后重试。";

    private readonly AppState _appState;

    public TerminalService(AppState appState)
    {
        _appState = appState;
    }

    public IReadOnlyList<Terminal> GetAll() => _appState.Config.Terminals;
    public IReadOnlyList<Zone> GetAllZones() => _appState.Config.Zones;
    public IReadOnlyList<MulticastChannel> GetAllMulticastChannels() => _appState.Config.MulticastChannels;

    /// <summary>当前还可新增的设备数量。</summary>
    public int RemainingCapacity =>
        Math.Max(0, MaxTerminalCount - _appState.Config.Terminals.Count);

    /// <summary>
    /// A count of zero or less passes unchecked; otherwise it throws when the total would exceed
    /// 100, e.g. 98 stored plus 3 new gives 101 and throws.
    /// </summary>
    public void EnsureCanAdd(int count = 1)
    {
        if (count <= 0)
        {
            return;
        }

        if (_appState.Config.Terminals.Count + count > MaxTerminalCount)
        {
            throw new InvalidOperationException(CapacityExceededMessage);
        }
    }

    public Terminal Add(string name, string? ipAddress = null, string? model = null)
    {
        EnsureCanAdd();
        // Name, IP and model are trimmed and the terminal starts offline; a null IP or model stays
        // null.
        var terminal = new Terminal
        {
            Name = name.Trim(),
            IpAddress = ipAddress?.Trim(),
            Model = model?.Trim(),
            Online = false
        };
        _appState.Config.Terminals.Add(terminal);
        return terminal;
    }

    public Terminal AddImported(Terminal terminal)
    {
        // An imported terminal is stored as given, with no trimming or duplicate check.
        EnsureCanAdd();
        _appState.Config.Terminals.Add(terminal);
        return terminal;
    }

    public bool Update(Terminal terminal)
    {
        // Replaces the whole stored object with the matching id; an unknown id returns false and
        // adds nothing.
        var idx = _appState.Config.Terminals.FindIndex(t => t.Id == terminal.Id);
        if (idx < 0)
        {
            return false;
        }

        _appState.Config.Terminals[idx] = terminal;
        return true;
    }

    public bool Remove(string id)
    {
        var idx = _appState.Config.Terminals.FindIndex(t => t.Id == id);
        if (idx < 0)
        {
            return false;
        }

        _appState.Config.Terminals.RemoveAt(idx);
        // The id is also stripped from every zone's member list so no zone keeps a reference to a
        // removed terminal.
        foreach (var zone in _appState.Config.Zones)
        {
            zone.TerminalIds.RemoveAll(tid => tid == id);
        }

        return true;
    }

    /// <summary>从发现结果导入（按 IP 去重）。</summary>
    public IReadOnlyList<Terminal> ImportDiscovered(IEnumerable<Terminal> discovered)
    {
        var items = discovered.ToList();
        // Capacity is checked up front for the number of distinct new IPs, compared
        // case-insensitively, so a batch that would overflow throws before any terminal is changed
        // or added.
        EnsureCanAdd(items
            .Where(item => !string.IsNullOrWhiteSpace(item.IpAddress))
            .Select(item => item.IpAddress)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(ip => !_appState.Config.Terminals.Any(t => string.Equals(t.IpAddress, ip, StringComparison.OrdinalIgnoreCase))));
        var added = new List<Terminal>();
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.IpAddress))
            {
                continue;
            }

            // A matching IP merges into the stored terminal: each non-blank incoming MAC, model,
            // firmware or name overwrites the stored value, and blank ones leave it as is.
            var existing = _appState.Config.Terminals.FirstOrDefault(t =>
                string.Equals(t.IpAddress, item.IpAddress, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!string.IsNullOrWhiteSpace(item.MacAddress))
                {
                    existing.MacAddress = item.MacAddress;
                }

                if (!string.IsNullOrWhiteSpace(item.Model))
                {
                    existing.Model = item.Model;
                }

                if (!string.IsNullOrWhiteSpace(item.FirmwareVersion))
                {
                    existing.FirmwareVersion = item.FirmwareVersion;
                }

                if (!string.IsNullOrWhiteSpace(item.Name))
                {
                    existing.Name = item.Name;
                }

                continue;
            }

            EnsureCanAdd();
            // Because each added item joins the list at once, a later item in the same batch with
            // the same IP merges into it instead of being added.
            _appState.Config.Terminals.Add(item);
            added.Add(item);
        }

        // Only newly added terminals are returned, not merged ones.
        return added;
    }

    public void SetOnlineStatus(string terminalId, bool online, DateTimeOffset? lastSeenAt = null)
    {
        var terminal = _appState.Config.Terminals.FirstOrDefault(t => t.Id == terminalId);
        if (terminal == null)
        {
            return;
        }

        terminal.Online = online;
        // The last-seen time is kept when none is given.
        if (lastSeenAt != null)
        {
            terminal.LastSeenAt = lastSeenAt;
        }
    }

    public void SetSipRegistered(string terminalId, bool registered, DateTimeOffset? lastSeenAt = null)
    {
        var terminal = _appState.Config.Terminals.FirstOrDefault(t => t.Id == terminalId);
        if (terminal == null)
        {
            return;
        }

        terminal.SipRegistered = registered;
        // Last-seen is updated only on registration; unregistering never changes it.
        if (registered && lastSeenAt != null)
        {
            terminal.LastSeenAt = lastSeenAt;
        }
    }

    /// <summary>
    /// Matches the extension exactly and case-sensitively, returning the first such terminal or
    /// null.
    /// </summary>
    public Terminal? FindBySipExtension(string extension) =>
        _appState.Config.Terminals.FirstOrDefault(t => string.Equals(t.SipExtension, extension, StringComparison.Ordinal));
}
