/*
 * Runs a batch IP change from imported rows. Preview requires between 1 and MaxRows rows and hands
 * the checking to DiscoveryBatchIpChangePreviewBuilder. ApplyAsync reruns that preview on the rows
 * it is given, refuses the whole batch if any row failed, then sends the rows one at a time, in
 * file order, to the device control service. After a device accepts its new settings,
 * TryUpdateLedgerIp moves the matching terminal in TerminalService from the old address to the new
 * one, so the terminal list read during preview is also written here.
 */
using AllaDor.Contracts.Devices;

namespace AllaDor.Core.Services;

/// <summary>搜设备批量改 IP（导入文件 + 预览 + 下发并更新台账）。</summary>
public sealed class DiscoveryBatchIpChangeService
{
    public const int MaxRows = 50;

    private readonly ISylaraDeviceControlService _deviceControl;
    private readonly TerminalService _terminals;

    public DiscoveryBatchIpChangeService(ISylaraDeviceControlService deviceControl, TerminalService terminals)
    {
        _deviceControl = deviceControl;
        _terminals = terminals;
    }

    public DiscoveryBatchIpChangePreviewResult Preview(IReadOnlyList<DiscoveryBatchIpChangeRow> rows)
    {
        if (rows.Count == 0)
            throw new InvalidOperationException("文件中无数据行，请填写原 IP、新 IP 及网络参数。");
        if (rows.Count > MaxRows)
            throw new InvalidOperationException($"单次最多导入 {MaxRows} 行，请分批操作。");

        return DiscoveryBatchIpChangePreviewBuilder.Build(rows, _terminals);
    }

    public async Task<DiscoveryBatchIpChangeApplyResult> ApplyAsync(
        IReadOnlyList<DiscoveryBatchIpChangeRow> rows,
        int httpPort = 80,
        CancellationToken cancellationToken = default)
    {
        // Validating again means the batch is checked against the rows and the ledger as they are
        // now, not against an earlier preview shown to the user.
        var preview = Preview(rows);
        if (preview.ErrorCount > 0)
            throw new InvalidOperationException("存在校验未通过的行，请修正后重新导入。");
        if (preview.ValidCount == 0 && preview.SkippedCount == 0)
            throw new InvalidOperationException("没有可执行的行。");

        var items = new List<DiscoveryBatchIpChangeApplyItem>(preview.Items.Count);
        // Rows run one after another, and cancellation is checked between rows. Rows already sent
        // stay applied. An exception from the device call is not caught here, so it ends the
        // batch.
        foreach (var row in preview.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(await ApplyPreviewItemAsync(row, httpPort, cancellationToken).ConfigureAwait(false));
        }

        return new DiscoveryBatchIpChangeApplyResult
        {
            Items = items,
            SuccessCount = items.Count(x => x.Success),
            FailureCount = items.Count(x => !x.Success && !x.Skipped),
            SkippedCount = items.Count(x => x.Skipped)
        };
    }

    private async Task<DiscoveryBatchIpChangeApplyItem> ApplyPreviewItemAsync(
        DiscoveryBatchIpChangePreviewItem item,
        int httpPort,
        CancellationToken cancellationToken)
    {
        if (item.Skipped)
        {
            return new DiscoveryBatchIpChangeApplyItem
            {
                LineNumber = item.LineNumber,
                OldIpAddress = item.OldIpAddress,
                NewIpAddress = item.NewIpAddress,
                Skipped = true,
                Message = "原 IP 与新 IP 相同，已跳过。"
            };
        }

        if (!item.Valid)
            return Failed(item, item.ErrorMessage ?? "校验未通过。");

        // A port of zero or below falls back to 80.
        var credentials = new DeviceCredentials
        {
            Username = item.Username.Trim(),
            Password = item.Password,
            HttpPort = httpPort <= 0 ? 80 : httpPort
        };

        // The device is reached at its old address and told to take the new static settings.
        var cmd = await _deviceControl.ApplyStaticNetworkAsync(
                item.OldIpAddress,
                credentials,
                item.NewIpAddress,
                item.SubnetMask,
                item.Gateway,
                item.PrimaryDns,
                item.SecondaryDns,
                cancellationToken)
            .ConfigureAwait(false);

        if (!cmd.Success)
            return Failed(item, "设备网络配置失败：" + cmd.Message);

        // A ledger error turns the row into a failure even though the device has already changed.
        // Finding no terminal at the old address is not an error: the row still succeeds, with
        // LedgerUpdated false.
        var ledgerUpdated = TryUpdateLedgerIp(item.OldIpAddress, item.NewIpAddress, out var ledgerError);
        if (ledgerError != null)
        {
            return new DiscoveryBatchIpChangeApplyItem
            {
                LineNumber = item.LineNumber,
                OldIpAddress = item.OldIpAddress,
                NewIpAddress = item.NewIpAddress,
                Success = false,
                Message = "改 IP 已下发，但台账更新失败：" + ledgerError
            };
        }

        return new DiscoveryBatchIpChangeApplyItem
        {
            LineNumber = item.LineNumber,
            OldIpAddress = item.OldIpAddress,
            NewIpAddress = item.NewIpAddress,
            Success = true,
            LedgerUpdated = ledgerUpdated,
            Message = ledgerUpdated ? "改 IP 已下发，台账已更新。" : "改 IP 已下发。"
        };
    }

    /// <summary>
    /// Returns true only when a terminal was changed. The error stays null in the no-op cases (same
    /// addresses, or no terminal at the old address). It is set only when the new address is held
    /// by a different terminal, told apart by Id.
    /// </summary>
    private bool TryUpdateLedgerIp(string oldIp, string newIp, out string? error)
    {
        error = null;
        if (string.Equals(oldIp, newIp, StringComparison.OrdinalIgnoreCase))
            return false;

        var terminal = _terminals.GetAll().FirstOrDefault(t =>
            string.Equals(t.IpAddress, oldIp, StringComparison.OrdinalIgnoreCase));
        if (terminal == null)
            return false;

        var conflict = _terminals.GetAll().FirstOrDefault(t =>
            t.Id != terminal.Id && string.Equals(t.IpAddress, newIp, StringComparison.OrdinalIgnoreCase));
        if (conflict != null)
        {
            error = $"新 IP 已被设备「{conflict.Name}」占用。";
            return false;
        }

        // Assigns the new address on the terminal object that GetAll returned.
        terminal.IpAddress = newIp;
        return true;
    }

    private static DiscoveryBatchIpChangeApplyItem Failed(DiscoveryBatchIpChangePreviewItem item, string message) =>
        new()
        {
            LineNumber = item.LineNumber,
            OldIpAddress = item.OldIpAddress,
            NewIpAddress = item.NewIpAddress,
            Success = false,
            Message = message
        };
}
