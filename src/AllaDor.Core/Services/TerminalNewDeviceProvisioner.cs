/*
 * Drives setup of newly added devices from identity probing to SIP account creation and parameter
 * push. Manual creation and scan import both go through ProvisionReadyToUseAsync, which probes
 * missing identity fields, adopts SIP accounts already on the devices, saves config if that
 * changed anything, assigns accounts to the remaining devices and pushes SIP settings without
 * reboot. The edit path goes straight to the push. The Schedule methods run on a background task
 * and swallow exceptions, so failures show only as log warnings.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

/// <summary>新设备添加后的引导：MAC 补全 → SIP 账号 → 参数下发。</summary>
public sealed class TerminalNewDeviceProvisioner
{
    private readonly TerminalIdentityEnricher _identityEnricher;
    private readonly TerminalBatchOperations _batchOps;
    private readonly ISylaraDeviceControlService _deviceControl;
    private readonly TerminalService _terminalService;
    /// <summary>
    /// Invoked on each provisioning run, so the server settings current at that moment are used.
    /// </summary>
    private readonly Func<SipServerSettings> _getServer;
    private readonly Action _saveConfig;

    public TerminalNewDeviceProvisioner(
        TerminalIdentityEnricher identityEnricher,
        TerminalBatchOperations batchOps,
        ISylaraDeviceControlService deviceControl,
        TerminalService terminalService,
        Func<SipServerSettings> getServer,
        Action saveConfig)
    {
        _identityEnricher = identityEnricher;
        _batchOps = batchOps;
        _deviceControl = deviceControl;
        _terminalService = terminalService;
        _getServer = getServer;
        _saveConfig = saveConfig;
    }

    /// <summary>在线编辑保存后仅下发 SIP（异步，不阻塞 UI）。</summary>
    public void ScheduleTerminalSipProvision(Terminal terminal, int? previousLineIndexOnEdit = null)
    {
        // A terminal without an IP is ignored, since there is no address to push to.
        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            return;
        }

        var terminalId = terminal.Id;
        // Fire-and-forget: the caller returns at once and nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try
            {
                // When a previous line index is given it reaches the batch push keyed by this
                // terminal's id; otherwise the push gets null.
                IReadOnlyDictionary<string, int>? previousIndexes = previousLineIndexOnEdit.HasValue
                    ? new Dictionary<string, int> { [terminalId] = previousLineIndexOnEdit.Value }
                    : null;
                await PushSipOnlyAsync(
                    new[] { terminal },
                    terminal.ToDeviceCredentials(),
                    previousIndexes,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // 后台 SIP 下发失败不中断当前任务类型
            }
        });
    }

    /// <summary>手动新增设备：与扫描导入使用同一套配置流程。</summary>
    public async Task ProvisionManualCreateAsync(
        Terminal terminal,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            return;
        }

        await ProvisionReadyToUseAsync(new[] { terminal }, terminal.ToDeviceCredentials(), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>扫描发现后批量导入：补全 MAC、采纳设备 SIP、SIP 下发。</summary>
    public async Task ProvisionDiscoveryImportAsync(
        IReadOnlyList<Terminal> terminals,
        DeviceCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        // Terminals with a blank IP are dropped; if none remain, nothing is probed or pushed.
        var targets = terminals.Where(t => !string.IsNullOrWhiteSpace(t.IpAddress)).ToList();
        if (targets.Count == 0)
        {
            return;
        }

        await ProvisionReadyToUseAsync(targets, credentials, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>投屏页「添加并下发」：后台导入后自动完成 SIP 配置（不重复弹窗）。</summary>
    public void ScheduleDiscoveryImportProvision(
        IReadOnlyList<Terminal> terminals,
        DeviceCredentials credentials)
    {
        var snapshot = terminals.Where(t => !string.IsNullOrWhiteSpace(t.IpAddress)).ToList();
        if (snapshot.Count == 0)
        {
            return;
        }

        // Credentials and the terminal list are copied before the background task starts, so later
        // changes to the caller's objects do not reach it.
        var creds = new DeviceCredentials
        {
            Username = credentials.Username,
            Password = credentials.Password,
            HttpPort = credentials.HttpPort,
            UseTls = credentials.UseTls
        };

        _ = Task.Run(async () =>
        {
            try
            {
                await ProvisionDiscoveryImportAsync(snapshot, creds, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // 后台下发失败忽略
            }
        });
    }

    private async Task ProvisionReadyToUseAsync(
        IReadOnlyList<Terminal> terminals,
        DeviceCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Probing runs first so adoption and account creation below see any MAC, model or firmware
        // the probe found.
        await _identityEnricher.EnrichMissingAsync(terminals, cancellationToken).ConfigureAwait(false);

        var serverHost = SipServerAddressResolver.ResolveServerHost(_getServer());
        // Adoption receives all known terminals as well as this batch, and reports which terminals
        // must not be auto-pushed.
        var adopt = await TerminalSipCredentialAdopter.TryAdoptFromDevicesAsync(
            terminals,
            _deviceControl,
            _terminalService.GetAll(),
            serverHost,
            cancellationToken).ConfigureAwait(false);

        if (adopt.ChangedCount > 0)
        {
            _saveConfig();
        }

        // Terminals flagged by adoption, and those whose SIP lines are marked occupied, are left
        // out of both account creation and the push.
        var skipPush = new HashSet<string>(adopt.SkipAutoPushTerminalIds, StringComparer.Ordinal);
        var pushTargets = terminals
            .Where(t => !skipPush.Contains(t.Id) && !t.SipLinesOccupied)
            .ToList();
        if (pushTargets.Count > 0)
        {
            _batchOps.EnsureSipAccountsAndApply(pushTargets);
        }

        // When every terminal was excluded only a warning is logged; an empty input returns
        // silently.
        if (pushTargets.Count == 0)
        {
            if (terminals.Count > 0)
            {
                RenlelinFileLog.Warn(
                    "Device",
                    $"自动 SIP 下发全部跳过：{terminals.Count} 台设备 SIP1/SIP2 均被占用，请手动选线后下发");
            }

            return;
        }

        await PushSipOnlyAsync(pushTargets, credentials, null, cancellationToken).ConfigureAwait(false);
    }

    private async Task PushSipOnlyAsync(
        IReadOnlyList<Terminal> terminals,
        DeviceCredentials credentials,
        IReadOnlyDictionary<string, int>? previousLineIndexByTerminalId,
        CancellationToken cancellationToken)
    {
        // If the plan rejects the batch, its error text is logged and nothing is sent.
        var plan = _batchOps.PrepareConfigureSip(terminals);
        if (!plan.CanProceed)
        {
            RenlelinFileLog.Warn("Device", $"自动 SIP 下发跳过：{plan.ErrorMessage}");
            return;
        }

        // Pushes to the plan's targets rather than the input list, with no progress reporting and
        // no reboot afterwards.
        var result = await _batchOps.ConfigureSipAsync(
            plan.Targets,
            credentials,
            progress: null,
            rebootAfter: false,
            previousLineIndexByTerminalId: previousLineIndexByTerminalId,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Partial failure is not thrown, only logged with a pointer to the Device and
        // SIP.Registrar log sections.
        if (!result.AllSucceeded)
        {
            RenlelinFileLog.Warn(
                "Device",
                "自动 SIP 下发未全部成功，请查看 logs\\renlelin.log 中 [Device] / [SIP.Registrar]");
        }
    }
}
