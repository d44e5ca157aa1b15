/*
 * Imports devices picked from a scan as terminal records. For each item not flagged as existing,
 * it verifies a web login with shared credentials and then adds an offline terminal, with at most
 * three items past the gate at a time. After the batch, if anything was added, it persists the
 * config, reapplies SIP settings, and hands the new terminals, matched back by IP, to the
 * provisioner for follow-up setup. Each item that is processed yields a Success, Skipped or Failed
 * result with a message.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>
/// 工具 → 扫描发现 → 开始导入；进入终端配置后再补工厂属性/账户/音量等（经 <see cref="TerminalNewDeviceProvisioner"/>）。
/// </summary>
public sealed class DiscoveredTerminalImporter
{
    private readonly TerminalService _terminalService;
    private readonly ISylaraDeviceControlService _deviceControl;
    private readonly TerminalNewDeviceProvisioner _provisioner;
    private readonly Action _persistConfig;
    private readonly SipRegistrarCoordinator _sipCoordinator;

    public DiscoveredTerminalImporter(
        TerminalService terminalService,
        ISylaraDeviceControlService deviceControl,
        TerminalNewDeviceProvisioner provisioner,
        Action persistConfig,
        SipRegistrarCoordinator sipCoordinator)
    {
        _terminalService = terminalService;
        _deviceControl = deviceControl;
        _provisioner = provisioner;
        _persistConfig = persistConfig;
        _sipCoordinator = sipCoordinator;
    }

    public async Task<IReadOnlyList<BulkImportDiscoveredResult>> ImportAsync(
        IEnumerable<DiscoveredImportItem> items,
        string username,
        string password,
        int httpPort = 80,
        CancellationToken cancellationToken = default)
    {
        // A blank username falls back to "admin", and TLS is enabled only when the port is 443.
        var credentials = new DeviceCredentials
        {
            Username = string.IsNullOrWhiteSpace(username) ? "admin" : username.Trim(),
            Password = password,
            HttpPort = httpPort,
            UseTls = httpPort == 443
        };

        // Items the scan marked AlreadyExists are dropped without a result entry, so the returned
        // list can be shorter than the input.
        var pending = items.Where(i => !i.AlreadyExists).ToList();
        if (pending.Count == 0)
            return Array.Empty<BulkImportDiscoveredResult>();

        using var gate = new SemaphoreSlim(3, 3);
        var results = (await Task.WhenAll(pending.Select(item => ImportOneAsync(item, credentials, gate, cancellationToken)))
                .ConfigureAwait(false))
            .ToList();

        // Only successful results with a non-blank IP are collected, into a case-insensitive set.
        var createdIps = results
            .Where(r => r.Status == BulkImportDiscoveredStatus.Success)
            .Select(r => r.IpAddress)
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (createdIps.Count == 0)
            return results;

        // Persisting and reapplying SIP settings run once per batch, and only when at least one
        // terminal was added.
        _persistConfig();
        _sipCoordinator.ApplySettings();

        // New terminals are looked up again from the service by IP, because the results carry only
        // the IP.
        var created = _terminalService.GetAll()
            .Where(t => t.IpAddress is not null && createdIps.Contains(t.IpAddress))
            .ToList();
        _provisioner.ScheduleDiscoveryImportProvision(created, credentials);

        return results;
    }

    private async Task<BulkImportDiscoveredResult> ImportOneAsync(
        DiscoveredImportItem item,
        DeviceCredentials credentials,
        SemaphoreSlim gate,
        CancellationToken cancellationToken)
    {
        var ip = item.IpAddress?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(ip))
            return Fail(ip, "IP 为空。");

        // The existence and capacity checks run before the gate is taken. Capacity is checked
        // again inside the gate because other imports may have added terminals while this one
        // waited.
        if (FindExisting(ip, item.MacAddress) is not null)
            return Skipped(ip, "设备已存在。");

        if (_terminalService.RemainingCapacity <= 0)
            return Fail(ip, TerminalService.CapacityExceededMessage);

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_terminalService.RemainingCapacity <= 0)
                return Fail(ip, TerminalService.CapacityExceededMessage);

            // Login verification is the only network step, and a failed login becomes a Failed
            // result carrying the device's message.
            var verify = await _deviceControl.VerifyWebLoginAsync(ip, credentials, cancellationToken).ConfigureAwait(false);
            if (!verify.Success)
                return Fail(ip, verify.Message);

            var name = BuildTerminalName(item, ip);
            // The new terminal starts offline with no last-seen time, and blank optional fields
            // are stored as null after trimming.
            var terminal = new Terminal
            {
                Name = name,
                IpAddress = ip,
                Model = string.IsNullOrWhiteSpace(item.Model) ? null : item.Model.Trim(),
                MacAddress = string.IsNullOrWhiteSpace(item.MacAddress) ? null : item.MacAddress.Trim(),
                FirmwareVersion = string.IsNullOrWhiteSpace(item.FirmwareVersion) ? null : item.FirmwareVersion.Trim(),
                Username = credentials.Username,
                Password = credentials.Password,
                HttpPort = credentials.HttpPort,
                Online = false,
                LastSeenAt = null
            };

            _terminalService.AddImported(terminal);
            return new BulkImportDiscoveredResult
            {
                IpAddress = ip,
                Status = BulkImportDiscoveredStatus.Success,
                Message = "已添加"
            };
        }
        catch (Exception ex)
        {
            // Any exception after the gate is taken, cancellation included, becomes a Failed
            // result rather than propagating.
            return Fail(ip, ex.Message);
        }
        finally
        {
            gate.Release();
        }
    }

    private Terminal? FindExisting(string ip, string? macAddress)
    {
        var all = _terminalService.GetAll();
        // A match on IP (case-insensitive) is tried first; a MAC match is used only when no IP
        // matches.
        var byIp = all.FirstOrDefault(t =>
            string.Equals(t.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
        if (byIp is not null)
            return byIp;

        var macKey = NormalizeMac(macAddress);
        if (macKey is null)
            return null;

        // A stored terminal whose MAC normalizes to null never equals the non-null key, so it is
        // not matched.
        return all.FirstOrDefault(t => NormalizeMac(t.MacAddress) == macKey);
    }

    private static string? NormalizeMac(string? macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
            return null;

        // Keeps only hex digits and lowercases them. Example: "AA:BB-cc.DD:ee:FF" becomes
        // "aabbccddeeff". Input with no hex digits gives null, which matches nothing.
        var hex = new string(macAddress
            .Where(Uri.IsHexDigit)
            .ToArray())
            .ToLowerInvariant();

        return hex.Length == 0 ? null : hex;
    }

    private static string BuildTerminalName(DiscoveredImportItem item, string ip)
    {
        // The name falls back to the IP when the scan reported no model.
        if (!string.IsNullOrWhiteSpace(item.Model))
            return item.Model.Trim();

        return ip;
    }

    private static BulkImportDiscoveredResult Fail(string ip, string message) =>
        new()
        {
            IpAddress = ip,
            Status = BulkImportDiscoveredStatus.Failed,
            Message = message
        };

    private static BulkImportDiscoveredResult Skipped(string ip, string message) =>
        new()
        {
            IpAddress = ip,
            Status = BulkImportDiscoveredStatus.Skipped,
            Message = message
        };
}
