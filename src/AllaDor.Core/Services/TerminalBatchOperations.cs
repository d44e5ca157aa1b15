/*
 * Runs device actions over many terminals at once and then updates the terminal records. Every
 * batch goes through RunAsync, which caps concurrency at Parallelism, keeps input order and turns
 * exceptions other than cancellation into failed results. RunCommandAsync adds a blank-IP check,
 * an on-success hook and one config save. SIP provisioning is split into PrepareConfigureSip,
 * which filters pushable terminals, and ConfigureSipAsync, which pushes lines, saves, and polls
 * the embedded registrar for REGISTER. Scheduled background re-pushes share one semaphore so they
 * run one at a time, and deletion clears pushed lines before removing terminals and resyncing
 * registrar accounts.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Models;
using AllaDor.Sip;

namespace AllaDor.Core.Services;

/// <summary>终端批量设备操作：远程命令、删除、在线检测、SIP 账号与下发。</summary>
public sealed class TerminalBatchOperations
{
    /// <summary>单批并发上限。</summary>
    public const int Parallelism = 12;

    /// <summary>
    /// Limit on how long ConfigureSipAsync polls for REGISTER after pushing; it is also printed in
    /// the timeout lines, as "20".
    /// </summary>
    private static readonly TimeSpan RegisterWaitTimeout = TimeSpan.FromSeconds(20);

    private readonly ISylaraDeviceControlService _deviceControl;
    private readonly TerminalService _terminals;
    private readonly SipRegistrarCoordinator _sip;
    /// <summary>
    /// Called on every operation rather than cached, so each batch sees the current server
    /// settings.
    /// </summary>
    private readonly Func<SipServerSettings> _getServer;
    private readonly Action _saveConfig;
    /// <summary>
    /// Lets only one scheduled background push run at a time; a second one waits for the first to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim _scheduledPushGate = new(1, 1);

    public TerminalBatchOperations(
        ISylaraDeviceControlService deviceControl,
        TerminalService terminals,
        SipRegistrarCoordinator sip,
        Func<SipServerSettings> getServer,
        Action saveConfig)
    {
        _deviceControl = deviceControl;
        _terminals = terminals;
        _sip = sip;
        _getServer = getServer;
        _saveConfig = saveConfig;
    }

    /// <summary>
    /// The IP is non-null here because RunCommandAsync fails blank-IP terminals before the command
    /// runs.
    /// </summary>
    public Task<TerminalCommandBatchResult> RebootAsync(IReadOnlyList<Terminal> targets, CancellationToken cancellationToken = default) =>
        RunCommandAsync(targets, (t, ct) => _deviceControl.RebootAsync(t.IpAddress!, t.ToDeviceCredentials(), ct), null, cancellationToken);

    /// <summary>恢复出厂后设备已无平台 SIP 配置，清除下发指纹。</summary>
    public Task<TerminalCommandBatchResult> FactoryResetAsync(IReadOnlyList<Terminal> targets, CancellationToken cancellationToken = default) =>
        RunCommandAsync(
            targets,
            (t, ct) => _deviceControl.FactoryResetAsync(t.IpAddress!, t.ToDeviceCredentials(), ct),
            t =>
            {
                // Runs only for terminals whose reset succeeded; RunCommandAsync saves these
                // cleared values once after the batch.
                t.SipConfigFingerprint = null;
                t.LastPushedSipLineIndex = 0;
            },
            cancellationToken);

    /// <summary>改密成功后同步台账中的 Web 登录密码。</summary>
    public Task<TerminalCommandBatchResult> ChangeWebPasswordAsync(
        IReadOnlyList<Terminal> targets,
        string newPassword,
        CancellationToken cancellationToken = default) =>
        RunCommandAsync(
            targets,
            (t, ct) => _deviceControl.ChangeWebPasswordAsync(t.IpAddress!, t.ToDeviceCredentials(), newPassword, ct),
            t => t.Password = newPassword,
            cancellationToken);

    public Task<TerminalCommandBatchResult> UpgradeFirmwareAsync(
        IReadOnlyList<Terminal> targets,
        string firmwarePath,
        CancellationToken cancellationToken = default) =>
        RunCommandAsync(
            targets,
            (t, ct) => _deviceControl.UpgradeFirmwareAsync(t.IpAddress!, t.ToDeviceCredentials(), firmwarePath, ct),
            null,
            cancellationToken);

    public Task<TerminalCommandBatchResult> ConvertDhcpLeaseToStaticAsync(
        IReadOnlyList<Terminal> targets,
        CancellationToken cancellationToken = default) =>
        RunCommandAsync(
            targets,
            (t, ct) => _deviceControl.ConvertDhcpLeaseToStaticAsync(t.IpAddress!, t.ToDeviceCredentials(), ct),
            null,
            cancellationToken);

    /// <summary>删除设备：先清除设备上平台下发过的 SIP 线路，再从台账移除并同步注册账号。</summary>
    public async Task<IReadOnlyList<TerminalDeleteOutcome>> DeleteAsync(
        IReadOnlyList<Terminal> targets,
        CancellationToken cancellationToken = default)
    {
        // ClearDeviceSipAsync returns null for terminals it skips, which gives those the plain
        // "deleted" message below.
        var cleared = await RunAsync(targets, ClearDeviceSipAsync, cancellationToken).ConfigureAwait(false);
        var outcomes = new List<TerminalDeleteOutcome>(cleared.Count);
        foreach (var (terminal, result) in cleared)
        {
            // The terminal is removed whether or not clearing the device worked; a failed clear
            // only changes the message.
            var removed = _terminals.Remove(terminal.Id);
            var deviceCleared = result?.Success == true;
            outcomes.Add(new TerminalDeleteOutcome
            {
                Terminal = terminal,
                Removed = removed,
                DeviceCleared = deviceCleared,
                Message = !removed ? "终端不存在。"
                    : deviceCleared ? "已删除，设备 SIP 线路已清除。"
                    : result is null ? "已删除。"
                    : $"已删除，设备 SIP 线路未清除：{result.Message}"
            });
        }

        // Config is saved and registrar accounts resynced only if at least one terminal was
        // actually removed.
        if (outcomes.Any(o => o.Removed))
        {
            _saveConfig();
            _sip.ApplySettings();
        }

        return outcomes;
    }

    /// <summary>手动在线检测：内置服务器运行时按 SIP 注册（心跳），否则做网络探测。</summary>
    public async Task<TerminalOnlineCheckResult> RefreshOnlineAsync(
        IReadOnlyList<Terminal> terminals,
        CancellationToken cancellationToken = default)
    {
        // Expired registrations are pruned first, so the sync that follows does not treat stale
        // ones as online.
        _sip.PruneExpiredRegistrations();
        _sip.SyncTerminalRegistrationStates();
        // While the registrar runs, the sync above has already set Online from registrations, so
        // the probe list is empty.
        var probes = _sip.Registrar.IsRunning ? [] : terminals.ToList();
        await RunAsync(probes, async (t, ct) =>
        {
            if (string.IsNullOrWhiteSpace(t.IpAddress))
            {
                // Terminals without an IP are marked offline without a probe; the lambda returns
                // null because these results are not used.
                t.Online = false;
                return null;
            }

            var check = await _deviceControl.CheckOnlineAsync(t.IpAddress, t.ToDeviceCredentials(), ct).ConfigureAwait(false);
            t.Online = check.Online;
            if (check.Online)
                t.LastSeenAt = DateTimeOffset.UtcNow;
            return null;
        }, cancellationToken).ConfigureAwait(false);

        // Saved in every case, since the sync or the probes may have changed online flags; the
        // counts come from the list passed in.
        _saveConfig();
        return new TerminalOnlineCheckResult
        {
            OnlineCount = terminals.Count(t => t.Online),
            TotalCount = terminals.Count
        };
    }

    /// <summary>为终端补齐 SIP 账号并同步到内置服务器。</summary>
    public void EnsureSipAccountsAndApply(IReadOnlyList<Terminal> targets)
    {
        // Provisioning checks all terminals so extensions are not reused, but fills only targets;
        // config is saved only if something changed, while ApplySettings runs every time so the
        // registrar receives the accounts.
        if (SipCredentialProvisioner.EnsureCredentials(targets, _terminals.GetAll(), _getServer()) > 0)
            _saveConfig();
        _sip.ApplySettings();
    }

    public SipConfigurePlan PrepareConfigureSip(IReadOnlyList<Terminal> terminals)
    {
        var server = _getServer();
        var host = SipServerAddressResolver.ResolveServerHost(server);
        var port = SipServerAddressResolver.ResolveServerPort(server);
        var targets = new List<Terminal>();
        string? error = null;
        foreach (var terminal in terminals)
        {
            // Only the first problem is kept; with one terminal lacking an IP and a later one
            // failing registration, the IP message is shown and skipped counts both.
            if (string.IsNullOrWhiteSpace(terminal.IpAddress))
                error ??= $"终端「{terminal.Name}」没有 IP 地址。";
            else if (terminal.TryBuildSipRegistration(server, out _, out var reason))
                targets.Add(terminal);
            else
                error ??= reason;
        }

        var skipped = terminals.Count - targets.Count;
        return new SipConfigurePlan
        {
            CanProceed = targets.Count > 0,
            ErrorMessage = error ?? (targets.Count == 0 ? "请选择设备。" : string.Empty),
            EffectiveHost = host,
            EffectivePort = port,
            ProvisionedCount = targets.Count,
            Targets = targets,
            ConfirmMessage = $"将向 {targets.Count} 台设备下发 SIP 注册（服务器 {host}:{port}）。"
                             + (skipped > 0 ? $"\n另有 {skipped} 台无法下发：{error}" : string.Empty)
        };
    }

    /// <summary>下发 SIP 线路；<paramref name="credentials"/> 为空时用各终端自身的登录凭据。之后等待终端 REGISTER。</summary>
    public async Task<SipConfigureBatchResult> ConfigureSipAsync(
        IReadOnlyList<Terminal> targets,
        DeviceCredentials? credentials,
        IProgress<string>? progress,
        bool rebootAfter,
        IReadOnlyDictionary<string, int>? previousLineIndexByTerminalId,
        CancellationToken cancellationToken)
    {
        var server = _getServer();
        var done = 0;
        var items = await RunAsync(targets, async (t, ct) =>
        {
            // Explicit credentials replace each terminal's own for all targets; the previous line
            // index is looked up by terminal id and is null when absent.
            var result = await PushSipAsync(t, credentials ?? t.ToDeviceCredentials(), server, rebootAfter,
                previousLineIndexByTerminalId?.GetValueOrDefault(t.Id), ct).ConfigureAwait(false);
            // done is incremented atomically because up to Parallelism pushes report at once; a
            // line reads like "3/10 name：成功".
            progress?.Report($"{Interlocked.Increment(ref done)}/{targets.Count} {t.Name}：{(result.Success ? "成功" : result.Message)}");
            return result;
        }, cancellationToken).ConfigureAwait(false);

        // Result is non-null because PushSipAsync always returns one and RunAsync turns exceptions
        // into failures.
        var batch = new TerminalCommandBatchResult { Items = items.Select(i => (i.Terminal, i.Result!)).ToList() };
        var pushed = batch.Items.Where(i => i.Result.Success).Select(i => i.Terminal).ToList();
        if (pushed.Count > 0)
            _saveConfig();

        // Waiting happens only with the embedded registrar running; cancellation during the wait
        // surfaces from Task.Delay.
        var waitLines = server.UseBuiltInServer && _sip.Registrar.IsRunning
            ? await WaitForRegisterAsync(pushed, cancellationToken).ConfigureAwait(false)
            : Array.Empty<string>();
        return new SipConfigureBatchResult
        {
            CommandResult = batch,
            RegisterWaitLines = waitLines,
            AllSucceeded = batch.AllSucceeded
        };
    }

    /// <summary>本机业务网卡地址变化后，重推曾下发过且指纹已失效的终端。</summary>
    public void ScheduleSipPushAfterLocalAddressChanged() =>
        ScheduleTrackedSipPush("本机业务网卡地址变更");

    /// <summary>
    /// A push is scheduled only when device-relevant server parameters or the project default
    /// password differ; any other edit returns early.
    /// </summary>
    public void ScheduleSipPushAfterServerSettingsChanged(SipServerSettings previous, SipServerSettings current)
    {
        if (!TerminalSipConfigFingerprint.ServerDeviceParamsChanged(previous, current)
            && string.Equals(previous.DefaultSipPassword, current.DefaultSipPassword, StringComparison.Ordinal))
            return;

        ScheduleTrackedSipPush("SIP 服务器设置变更");
    }

    /// <summary>启动时重推按旧下发策略（指纹版本）配置的终端。</summary>
    public void ScheduleStaleSipPolicyPush() =>
        ScheduleTrackedSipPush("SIP 下发策略更新");

    private void ScheduleTrackedSipPush(string reason)
    {
        // Fire-and-forget: the caller returns at once and failures only reach the log.
        _ = Task.Run(async () =>
        {
            await _scheduledPushGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var server = _getServer();
                // Targets are chosen after the gate is acquired, so a push queued behind another
                // sees fingerprints that push already updated; terminals marked SipLinesOccupied
                // are left out.
                var targets = _terminals.GetAll()
                    .Where(t => !string.IsNullOrWhiteSpace(t.IpAddress)
                                && !t.SipLinesOccupied
                                && TerminalSipConfigFingerprint.NeedsDevicePushWhenTracked(t, server))
                    .ToList();
                if (targets.Count == 0)
                    return;

                RenlelinFileLog.Info("Device", $"{reason}：重新下发 SIP {targets.Count} 台");
                // Null credentials make each terminal use its own login; there is no progress, no
                // reboot, no previous line index and no cancellation.
                var result = await ConfigureSipAsync(targets, null, null, false, null, CancellationToken.None)
                    .ConfigureAwait(false);
                if (!result.AllSucceeded)
                    RenlelinFileLog.Warn("Device", $"{reason}：SIP 重新下发未全部成功\n{result.Summary}");
            }
            catch (Exception ex)
            {
                RenlelinFileLog.Warn("Device", $"{reason}：SIP 重新下发失败 {ex.Message}");
            }
            finally
            {
                _scheduledPushGate.Release();
            }
        });
    }

    private async Task<DeviceCommandResult> PushSipAsync(
        Terminal terminal,
        DeviceCredentials credentials,
        SipServerSettings server,
        bool rebootAfter,
        int? previousLineIndex,
        CancellationToken cancellationToken)
    {
        if (!terminal.TryBuildSipRegistration(server, out var registration, out var error))
            return DeviceCommandResult.Fail(error);

        // Lines to disable are worked out from the terminal, the new line index and any previous
        // index the caller passed in.
        registration!.LinesToDisable = TerminalSipLinePushPlan.GetLinesToDisable(terminal, registration.LineIndex, previousLineIndex);
        var result = await _deviceControl.ConfigureSipAsync(terminal.IpAddress!, credentials, registration, cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
            return result;

        // Fingerprint and occupied flag are updated before the optional reboot, so a failed reboot
        // still leaves the push recorded even though the result reports failure.
        TerminalSipConfigFingerprint.MarkDevicePushSucceeded(terminal, server);
        terminal.SipLinesOccupied = false;
        if (!rebootAfter)
            return result;

        var reboot = await _deviceControl.RebootAsync(terminal.IpAddress!, credentials, cancellationToken).ConfigureAwait(false);
        return reboot.Success ? result : DeviceCommandResult.Fail($"SIP 已下发，但重启失败：{reboot.Message}");
    }

    private async Task<DeviceCommandResult?> ClearDeviceSipAsync(Terminal terminal, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(terminal.IpAddress) || TerminalSipCredentialAdopter.HasNeverSuccessfullyPushed(terminal))
            return null;

        // Uses the line recorded at the last push, or the configured line when none was recorded
        // (0).
        var line = terminal.LastPushedSipLineIndex > 0 ? terminal.LastPushedSipLineIndex : terminal.SipLineIndex;
        return await _deviceControl.ClearSipLinesAsync(terminal.IpAddress, terminal.ToDeviceCredentials(), [line], cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<string>> WaitForRegisterAsync(IReadOnlyList<Terminal> pushed, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + RegisterWaitTimeout;
        var pending = pushed.ToList();
        // Polls every 500 ms until every pushed terminal has an active registration or 20 seconds
        // pass, which is about 40 checks at most.
        while (pending.Count > 0 && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            // Terminals drop out as soon as the registrar reports an active registration for their
            // extension.
            pending.RemoveAll(t => _sip.Registrar.FindActiveRegistration(t.SipExtension!) != null);
        }

        // Syncing after the wait writes the registrations just seen onto the terminals.
        _sip.SyncTerminalRegistrationStates();
        return pushed
            .Select(t => pending.Contains(t)
                ? $"• {t.Name}（{t.SipExtension}）：{RegisterWaitTimeout.TotalSeconds:0} 秒内未收到 REGISTER"
                : $"• {t.Name}（{t.SipExtension}）：已注册")
            .ToList();
    }

    private async Task<TerminalCommandBatchResult> RunCommandAsync(
        IReadOnlyList<Terminal> targets,
        Func<Terminal, CancellationToken, Task<DeviceCommandResult>> command,
        Action<Terminal>? onSuccess,
        CancellationToken cancellationToken)
    {
        // Blank-IP terminals get a failed result without calling the command.
        var items = await RunAsync(targets, async (t, ct) => string.IsNullOrWhiteSpace(t.IpAddress)
                ? DeviceCommandResult.Fail("该设备没有 IP 地址。")
                : await command(t, ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var batch = new TerminalCommandBatchResult { Items = items.Select(i => (i.Terminal, i.Result!)).ToList() };
        // onSuccess runs one terminal at a time after the whole batch, for successful ones only,
        // and the config is saved once.
        if (onSuccess != null && batch.SuccessCount > 0)
        {
            foreach (var item in batch.Items.Where(i => i.Result.Success))
                onSuccess(item.Terminal);
            _saveConfig();
        }

        return batch;
    }

    /// <summary>按 <see cref="Parallelism"/> 并发执行，异常记为失败；结果顺序与输入一致。</summary>
    private static async Task<IReadOnlyList<(Terminal Terminal, DeviceCommandResult? Result)>> RunAsync(
        IReadOnlyList<Terminal> targets,
        Func<Terminal, CancellationToken, Task<DeviceCommandResult?>> action,
        CancellationToken cancellationToken)
    {
        // The semaphore is created per call, so the limit of 12 holds within one batch, not across
        // concurrent batches.
        using var gate = new SemaphoreSlim(Parallelism, Parallelism);
        return await Task.WhenAll(targets.Select(async terminal =>
        {
            // Waiting on the gate honours cancellation; a cancellation exception from here or from
            // the action is not caught and fails the whole WhenAll.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return (terminal, await action(terminal, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other exception becomes a failed result carrying its message, so one
                // device's error does not stop the rest of the batch.
                return (terminal, DeviceCommandResult.Fail(ex.Message));
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }
}
