/*
 * Sends one device command (reboot, factory reset, password change or firmware upgrade) to a list
 * of devices, using one shared set of credentials. Each public method wraps the matching
 * control-service call in a lambda and passes it to RunAsync. RunAsync cleans the address list,
 * requires between 1 and MaxTargets entries, and calls the devices one after another, turning each
 * outcome into a result row.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Core.Services;

/// <summary>搜设备管理中心批量重启 / 恢复出厂 / 改密 / 升级（同一凭据）。</summary>
public sealed class DiscoveryBulkCommandService
{
    public const int MaxTargets = 50;

    private readonly ISylaraDeviceControlService _deviceControl;

    public DiscoveryBulkCommandService(ISylaraDeviceControlService deviceControl)
    {
        _deviceControl = deviceControl;
    }

    public Task<IReadOnlyList<DiscoveryBulkCommandResult>> RebootAsync(
        IReadOnlyList<string> ips,
        DeviceCredentials credentials,
        CancellationToken cancellationToken = default) =>
        RunAsync(ips, ip => _deviceControl.RebootAsync(ip, credentials, cancellationToken), cancellationToken);

    public Task<IReadOnlyList<DiscoveryBulkCommandResult>> FactoryResetAsync(
        IReadOnlyList<string> ips,
        DeviceCredentials credentials,
        CancellationToken cancellationToken = default) =>
        RunAsync(ips, ip => _deviceControl.FactoryResetAsync(ip, credentials, cancellationToken), cancellationToken);

    public Task<IReadOnlyList<DiscoveryBulkCommandResult>> ChangePasswordAsync(
        IReadOnlyList<string> ips,
        DeviceCredentials credentials,
        string newPassword,
        CancellationToken cancellationToken = default) =>
        RunAsync(ips, ip => _deviceControl.ChangeWebPasswordAsync(ip, credentials, newPassword, cancellationToken), cancellationToken);

    public Task<IReadOnlyList<DiscoveryBulkCommandResult>> UpgradeAsync(
        IReadOnlyList<string> ips,
        DeviceCredentials credentials,
        string firmwarePath,
        CancellationToken cancellationToken = default) =>
        RunAsync(ips, ip => _deviceControl.UpgradeFirmwareAsync(ip, credentials, firmwarePath, cancellationToken), cancellationToken);

    private static async Task<IReadOnlyList<DiscoveryBulkCommandResult>> RunAsync(
        IReadOnlyList<string> ips,
        Func<string, Task<DeviceCommandResult>> action,
        CancellationToken cancellationToken)
    {
        // The limit applies after cleaning, so 60 entries that collapse to 40 distinct addresses
        // pass.
        var normalized = NormalizeIps(ips);
        if (normalized.Count == 0)
            throw new InvalidOperationException("请选择设备。");
        if (normalized.Count > MaxTargets)
            throw new InvalidOperationException($"单次最多操作 {MaxTargets} 台设备。");

        var results = new List<DiscoveryBulkCommandResult>(normalized.Count);
        foreach (var ip in normalized)
        {
            try
            {
                // Each call is awaited before the next starts, so devices are contacted in list
                // order.
                var cmd = await action(ip).ConfigureAwait(false);
                results.Add(new DiscoveryBulkCommandResult
                {
                    IpAddress = ip,
                    Success = cmd.Success,
                    Message = cmd.Message
                });
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Only exceptions raised while the token is not cancelled become failed rows.
                // After cancellation the exception propagates, which ends the batch and drops the
                // results collected so far.
                results.Add(new DiscoveryBulkCommandResult
                {
                    IpAddress = ip,
                    Success = false,
                    Message = ex.Message
                });
            }
        }

        return results;
    }

    private static List<string> NormalizeIps(IReadOnlyList<string> ips) =>
        ips.Select(ip => ip?.Trim() ?? string.Empty)
            .Where(ip => !string.IsNullOrWhiteSpace(ip))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
