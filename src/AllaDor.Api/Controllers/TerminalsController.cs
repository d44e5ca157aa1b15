/*
 * Exposes HTTP endpoints under api/terminals for listing, creating, editing and deleting
 * terminals, and for sending commands to them such as reboot, volume, ping, firmware upgrade and
 * bulk operations. Configuration changes go through ConfigPersistence.Run. SIP settings are
 * applied with ApplySettings or device provisioning is started only after Run returns. Commands
 * for a single device go straight to the device control service or through TerminalBatchOperations
 * with a one-item list. Every bulk endpoint except delete goes through RunBulkAsync, and every
 * bulk endpoint goes through ResolveTargets, which turns an ID list into known terminals and
 * throws InvalidOperationException for bad selections; the endpoints map that exception to 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/terminals")]
[Authorize]
public sealed partial class TerminalsController : ControllerBase
{
    private readonly TerminalService _terminals;
    private readonly ConfigPersistence _persistence;
    private readonly SipRegistrarCoordinator _sip;
    private readonly ZoneService _zones;
    private readonly TerminalBatchOperations _batchOps;
    private readonly ISylaraDeviceControlService _deviceControl;
    private readonly TerminalNewDeviceProvisioner _provisioner;

    /// <summary>
    /// Upper bound on distinct IDs per bulk request, enforced in ResolveTargets after trimming and
    /// de-duplication, so a list of 60 entries that collapses to 50 unique IDs is accepted.
    /// </summary>
    public const int MaxBulkTargets = 50;

    public TerminalsController(
        TerminalService terminals,
        ConfigPersistence persistence,
        SipRegistrarCoordinator sip,
        ZoneService zones,
        TerminalBatchOperations batchOps,
        ISylaraDeviceControlService deviceControl,
        TerminalNewDeviceProvisioner provisioner)
    {
        _terminals = terminals;
        _persistence = persistence;
        _sip = sip;
        _zones = zones;
        _batchOps = batchOps;
        _deviceControl = deviceControl;
        _provisioner = provisioner;
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<Terminal>>> List()
    {
        // Syncs SIP registration states into the terminal records before reading them, so the
        // returned list shows current registration status instead of the last stored value.
        _sip.SyncTerminalRegistrationStates();
        return Ok(ApiResponse<IReadOnlyList<Terminal>>.Ok(_terminals.GetAll()));
    }

    /// <summary>
    /// 对全部设备执行一次「在线」测试，并返回最新设备列表。
    /// </summary>
    [HttpPost("refresh-online")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<Terminal>>>> RefreshOnline(CancellationToken cancellationToken)
    {
        // Materialises a snapshot so the batch works on a fixed list; GetAll is called again
        // afterwards so the response carries the state written by the online check.
        var all = _terminals.GetAll().ToList();
        await _batchOps.RefreshOnlineAsync(all, cancellationToken).ConfigureAwait(false);
        return Ok(ApiResponse<IReadOnlyList<Terminal>>.Ok(_terminals.GetAll()));
    }

    [HttpPost]
    public async Task<ActionResult<ApiResponse<Terminal>>> Create(
        [FromBody] CreateTerminalRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest(ApiErrorResponse.Fail("请输入终端名称。"));
        }

        var ip = request.IpAddress?.Trim();
        // The duplicate check runs only for a non-blank IP and compares case-insensitively on the
        // trimmed value, so several terminals may exist with no IP.
        if (!string.IsNullOrWhiteSpace(ip))
        {
            var existingDup = _terminals.GetAll()
                .FirstOrDefault(t => string.Equals(t.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
            if (existingDup is not null)
            {
                return BadRequest(ApiErrorResponse.Fail($"IP {ip} 已存在设备「{existingDup.Name}」。"));
            }
        }

        Terminal terminal;
        try
        {
            // Run passes the live config (cfg) into the delegate and returns the delegate's
            // result; any InvalidOperationException thrown inside it, for example by Add or
            // AssignTerminal, becomes a 400 with its message.
            terminal = _persistence.Run(cfg =>
            {
                var t = _terminals.Add(request.Name, ip, request.Model);
                t.MacAddress = request.MacAddress?.Trim();
                t.FirmwareVersion = request.FirmwareVersion?.Trim();
                t.Username = string.IsNullOrWhiteSpace(request.Username)
                    ? "admin"
                    : request.Username.Trim();
                t.Password = request.Password;
                // Defaults follow fixed rules: a blank username becomes admin, a port of 0 or
                // below becomes 80, and any SIP line other than 2 becomes 1 (3 becomes 1).
                t.HttpPort = request.HttpPort > 0 ? request.HttpPort : 80;
                t.SipLineIndex = request.SipLineIndex == 2 ? 2 : 1;
                if (!string.IsNullOrWhiteSpace(request.ZoneId))
                {
                    _zones.AssignTerminal(request.ZoneId.Trim(), t.Id);
                }

                if (!string.IsNullOrWhiteSpace(t.IpAddress))
                {
                    // SIP credentials are only generated for terminals that have an IP, checked
                    // against all configured terminals and the SIP server settings inside the same
                    // Run so they are saved with the new terminal.
                    SipCredentialProvisioner.EnsureCredentials([t], cfg.Terminals, cfg.SipServer);
                }

                return t;
            });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }

        // ApplySettings runs in both branches after the config is saved; only a terminal with an
        // IP is then provisioned, and that provisioning is awaited before the response is sent.
        if (!string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            _sip.ApplySettings();
            await _provisioner.ProvisionManualCreateAsync(terminal, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _sip.ApplySettings();
        }

        return Ok(ApiResponse<Terminal>.Ok(terminal));
    }

    [HttpPut("{id}")]
    public ActionResult<ApiResponse<Terminal>> Update(string id, [FromBody] UpdateTerminalRequest request)
    {
        var existing = _terminals.GetAll().FirstOrDefault(t => t.Id == id);
        if (existing is null)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        var ip = request.IpAddress?.Trim();
        // The duplicate IP check excludes the terminal being edited, so saving a terminal with its
        // own unchanged IP is allowed.
        var ipDup = string.IsNullOrWhiteSpace(ip) ? null : _terminals.GetAll()
            .FirstOrDefault(t => t.Id != id && string.Equals(t.IpAddress, ip, StringComparison.OrdinalIgnoreCase));
        if (ipDup is not null)
        {
            return BadRequest(ApiErrorResponse.Fail($"IP {ip} 已存在设备「{ipDup.Name}」。"));
        }

        // The old line index and occupied flag are captured before Run changes the record, because
        // both the flag reset and the later provisioning decision compare against them.
        var previousSipLine = existing.SipLineIndex;
        var wasLinesOccupied = existing.SipLinesOccupied;
        var sipLineIndex = NormalizeSipLineIndex(request.SipLineIndex);

        // 事务内只写配置；保存成功后再 ApplySettings / ScheduleTerminalSipProvision，
        // 避免异步任务在 ConfigPersistence.Run 返回前就读到旧配置。
        var terminal = _persistence.Run(_ =>
        {
            existing.Name = request.Name.Trim();
            existing.IpAddress = request.IpAddress?.Trim();
            existing.Model = request.Model?.Trim();
            existing.MacAddress = request.MacAddress?.Trim();
            existing.FirmwareVersion = request.FirmwareVersion?.Trim();
            existing.Username = string.IsNullOrWhiteSpace(request.Username)
                ? "admin"
                : request.Username.Trim();
            existing.Password = request.Password;
            existing.HttpPort = request.HttpPort;
            existing.SipExtension = request.SipExtension?.Trim();
            existing.SipPassword = request.SipPassword;
            existing.SipLineIndex = sipLineIndex;
            // The occupied flag is cleared when the SIP line moves (1 to 2) or was already set, so
            // the device is treated as needing a fresh push.
            if (previousSipLine != sipLineIndex || wasLinesOccupied)
            {
                existing.SipLinesOccupied = false;
            }

            _terminals.Update(existing);

            // A blank ZoneId removes the terminal from its zone; otherwise the terminal is
            // assigned to the given zone.
            if (string.IsNullOrWhiteSpace(request.ZoneId))
            {
                _zones.UnassignTerminal(id);
            }
            else
            {
                _zones.AssignTerminal(request.ZoneId, id);
            }

            return existing;
        });

        _sip.ApplySettings();

        var sipSettings = _persistence.Config.SipServer;
        var sipLineChanged = previousSipLine != sipLineIndex;
        if (!string.IsNullOrWhiteSpace(terminal.IpAddress) &&
            (sipLineChanged ||
             wasLinesOccupied ||
             TerminalSipConfigFingerprint.NeedsDevicePush(terminal, sipSettings)))
        {
            _provisioner.ScheduleTerminalSipProvision(
                terminal,
                sipLineChanged ? previousSipLine : null);
        }

        return Ok(ApiResponse<Terminal>.Ok(terminal));
    }

    private static int NormalizeSipLineIndex(int lineIndex) => lineIndex == 2 ? 2 : 1;

    [HttpDelete("{id}")]
    public async Task<ActionResult<ApiResponse<string>>> Delete(string id, CancellationToken cancellationToken)
    {
        var existing = _terminals.GetAll().FirstOrDefault(t => t.Id == id);
        if (existing is null)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        // Deletion goes through the batch path with a one-item list, so single and bulk deletes
        // behave the same; a result with Removed false is reported as not found.
        var outcome = await _batchOps.DeleteAsync([existing], cancellationToken).ConfigureAwait(false);
        if (!outcome[0].Removed)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        return Ok(ApiResponse<string>.Ok("deleted", outcome[0].Message));
    }

    [HttpPost("{id}/reboot")]
    public async Task<ActionResult<ApiResponse<TerminalCommandResultDto>>> Reboot(
        string id,
        CancellationToken cancellationToken)
    {
        var terminal = _terminals.GetAll().FirstOrDefault(t => t.Id == id);
        if (terminal is null)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            return BadRequest(ApiErrorResponse.Fail("该设备没有 IP 地址。"));
        }

        // Reboot reuses the batch operation and reads the single result at index 0, which exists
        // because exactly one terminal is passed.
        var batch = await _batchOps.RebootAsync([terminal], cancellationToken).ConfigureAwait(false);
        var result = batch.Items[0].Result;
        return Ok(ApiResponse<TerminalCommandResultDto>.Ok(
            new TerminalCommandResultDto(result.Success, result.Message)));
    }

    [HttpPut("{id}/volume")]
    [HttpPost("{id}/set-volume")]
    public async Task<ActionResult<ApiResponse<Terminal>>> SetVolume(
        string id,
        [FromBody] SetTerminalVolumeRequest request,
        CancellationToken cancellationToken)
    {
        var terminal = _terminals.GetAll().FirstOrDefault(t => t.Id == id);
        if (terminal is null)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        var requested = request.Volume;
        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            // Without an IP the value is only stored. Values 1 to 9 are kept as a hands-free level
            // and anything else is clamped to 0 to 100, so 5 stays 5, 150 becomes 100 and -5
            // becomes 0.
            var stored = requested is >= 1 and <= 9 ? requested : Math.Clamp(requested, 0, 100);
            _persistence.Run(_ =>
            {
                terminal.Volume = stored;
                _terminals.Update(terminal);
            });
            return Ok(ApiResponse<Terminal>.Ok(terminal, "已保存（设备离线，稍后下发）"));
        }

        DeviceCommandResult result;
        int storedVolume;
        // The same split decides which device call is used: 1 to 9 sets the hands-free level,
        // while other values, including 0, are clamped and sent as the general volume.
        if (requested is >= 1 and <= 9)
        {
            result = await _deviceControl.SetHandFreeVolumeLevelAsync(
                    terminal.IpAddress,
                    terminal.ToDeviceCredentials(),
                    requested,
                    cancellationToken)
                .ConfigureAwait(false);
            storedVolume = requested;
        }
        else
        {
            var level = Math.Clamp(requested, 0, 100);
            result = await _deviceControl.SetVolumeAsync(
                    terminal.IpAddress,
                    terminal.ToDeviceCredentials(),
                    level,
                    cancellationToken)
                .ConfigureAwait(false);
            storedVolume = level;
        }

        // The volume is stored whether or not the device accepted it, and a failed push still
        // returns 200 with the failure message attached.
        _persistence.Run(_ =>
        {
            terminal.Volume = storedVolume;
            _terminals.Update(terminal);
        });

        if (!result.Success)
        {
            return Ok(ApiResponse<Terminal>.Ok(terminal, $"音量已保存，设备下发失败：{result.Message}"));
        }

        return Ok(ApiResponse<Terminal>.Ok(terminal, result.Message));
    }

    [HttpPut("{id}/handfree-volume")]
    [HttpPost("{id}/set-handfree-volume")]
    public async Task<ActionResult<ApiResponse<Terminal>>> SetHandFreeVolume(
        string id,
        [FromBody] SetTerminalHandFreeVolumeRequest request,
        CancellationToken cancellationToken)
    {
        var terminal = _terminals.GetAll().FirstOrDefault(t => t.Id == id);
        if (terminal is null)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        // The level is clamped to 1 to 9 (12 becomes 9, 0 becomes 1) and is not written to the
        // stored terminal; a device failure is returned as 400.
        var level = Math.Clamp(request.Level, 1, 9);
        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            return BadRequest(ApiErrorResponse.Fail("该设备没有 IP 地址。"));
        }

        var result = await _deviceControl.SetHandFreeVolumeLevelAsync(
                terminal.IpAddress,
                terminal.ToDeviceCredentials(),
                level,
                cancellationToken)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            return BadRequest(ApiErrorResponse.Fail(result.Message));
        }

        return Ok(ApiResponse<Terminal>.Ok(terminal, result.Message));
    }

    [HttpPost("{id}/ping")]
    public async Task<ActionResult<ApiResponse<TerminalPingResultDto>>> Ping(
        string id,
        CancellationToken cancellationToken)
    {
        var terminal = _terminals.GetAll().FirstOrDefault(item => item.Id == id);
        if (terminal is null)
        {
            return NotFound(ApiErrorResponse.Fail("终端不存在。"));
        }

        if (string.IsNullOrWhiteSpace(terminal.IpAddress))
        {
            return BadRequest(ApiErrorResponse.Fail("该设备没有 IP 地址。"));
        }

        // The ping result is returned as reported by the online check, with the IP that was probed
        // added.
        var result = await _deviceControl.CheckOnlineAsync(
                terminal.IpAddress,
                terminal.ToDeviceCredentials(),
                cancellationToken)
            .ConfigureAwait(false);

        return Ok(ApiResponse<TerminalPingResultDto>.Ok(new TerminalPingResultDto(
            result.Online,
            result.Method,
            result.ElapsedMilliseconds,
            result.Detail,
            terminal.IpAddress)));
    }

    /// <summary>
    /// 批量重启。请求体使用 <see cref="BulkTerminalIdsRequest"/>。
    /// 单次上限 <see cref="MaxBulkTargets"/> 台。
    /// </summary>
    [HttpPost("bulk-reboot")]
    public Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>> BulkReboot(
        [FromBody] BulkTerminalIdsRequest request,
        CancellationToken cancellationToken)
    {
        // Targets must all have an IP; an empty, oversized or unmatched ID list is turned into a
        // 400 by RunBulkAsync.
        return RunBulkAsync(
            request.Ids,
            (targets, ct) => _batchOps.RebootAsync(targets, ct),
            cancellationToken);
    }

    /// <summary>恢复出厂；单次最多 50 台。</summary>
    [HttpPost("bulk-factory-reset")]
    public Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>> BulkFactoryReset(
        [FromBody] BulkTerminalIdsRequest request,
        CancellationToken cancellationToken)
    {
        return RunBulkAsync(
            request.Ids,
            (targets, ct) => _batchOps.FactoryResetAsync(targets, ct),
            cancellationToken);
    }

    /// <summary>批量修改设备 Web 登录密码；单次最多 50 台。</summary>
    [HttpPost("bulk-change-password")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>> BulkChangePassword(
        [FromBody] BulkTerminalPasswordRequest request,
        CancellationToken cancellationToken)
    {
        // Only null or empty is rejected, so a whitespace-only password is passed to the devices
        // unchanged.
        if (string.IsNullOrEmpty(request.NewPassword))
        {
            return BadRequest(ApiErrorResponse.Fail("请填写新密码。"));
        }

        return await RunBulkAsync(
                request.Ids,
                (t, ct) => _batchOps.ChangeWebPasswordAsync(t, request.NewPassword, ct),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 批量固件升级。multipart/form-data：
    /// <c>idsJson</c>（JSON 字符串数组）+ <c>firmware</c>（bin 文件）；单次最多 50 台。
    /// </summary>
    [HttpPost("bulk-upgrade")]
    [RequestSizeLimit(536870912L)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>> BulkUpgrade(
        [FromForm] string idsJson,
        IFormFile firmware,
        CancellationToken cancellationToken)
    {
        // A missing or zero-length upload is rejected before the ID list is parsed.
        if (firmware is null || firmware.Length <= 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请选择固件文件。"));
        }

        List<string>? ids;
        try
        {
            // JSON null yields an empty list, which ResolveTargets later rejects as no selection;
            // malformed JSON becomes a 400 here.
            ids = System.Text.Json.JsonSerializer.Deserialize<List<string>>(idsJson) ?? [];
        }
        catch
        {
            return BadRequest(ApiErrorResponse.Fail("设备列表无效。"));
        }

        // A random GUID keeps concurrent uploads from sharing a temp file; the extension of the
        // uploaded file name is kept.
        var tempPath = Path.Combine(
            Path.GetTempPath(),
            $"renlelin-fw-{Guid.NewGuid():N}{Path.GetExtension(firmware.FileName)}");
        try
        {
            // The await using block closes the file before the upgrade starts, so the batch reads
            // a complete, flushed firmware image.
            await using (var fs = System.IO.File.Create(tempPath))
            {
                await firmware.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
            }

            return await RunBulkAsync(
                    ids,
                    (targets, ct) => _batchOps.UpgradeFirmwareAsync(targets, tempPath, ct),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation; errors while deleting are
            // swallowed so they do not replace the response already chosen.
            try
            {
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
            catch
            {
                // ignore cleanup failure
            }
        }
    }

    /// <summary>批量删除设备；单次最多 50 台。</summary>
    [HttpPost("bulk-delete")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>> BulkDelete(
        [FromBody] BulkTerminalIdsRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            // Delete does not require an IP, so terminals that were never given an address can
            // still be removed; DeviceCleared reports whether the device side was also reset.
            var targets = ResolveTargets(request.Ids, requireIp: false);
            var outcomes = await _batchOps.DeleteAsync(targets, cancellationToken).ConfigureAwait(false);
            var dto = outcomes
                .Select(x => new TerminalBulkCommandResultDto(
                    x.Terminal.Id,
                    x.Terminal.Name,
                    x.Terminal.IpAddress,
                    x.Removed,
                    x.Message,
                    x.DeviceCleared))
                .ToList();
            return Ok(ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>.Ok(dto));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Shared path for bulk device commands: it resolves targets requiring an IP, runs the given
    /// batch action, and maps each item to a DTO with the device-cleared field fixed to false. Any
    /// InvalidOperationException from resolution or from the action becomes a 400.
    /// </summary>
    private async Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>>
        RunBulkAsync(
            IReadOnlyList<string> ids,
            Func<IReadOnlyList<Terminal>, CancellationToken, Task<TerminalCommandBatchResult>> action,
            CancellationToken cancellationToken)
    {
        try
        {
            var targets = ResolveTargets(ids, requireIp: true);
            var batch = await action(targets, cancellationToken).ConfigureAwait(false);
            var dto = batch.Items
                .Select(x => new TerminalBulkCommandResultDto(
                    x.Terminal.Id,
                    x.Terminal.Name,
                    x.Terminal.IpAddress,
                    x.Result.Success,
                    x.Result.Message,
                    false))
                .ToList();
            return Ok(ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>.Ok(dto));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    private List<Terminal> ResolveTargets(IReadOnlyList<string> ids, bool requireIp)
    {
        // A null list is treated as empty. Blank entries are dropped and the rest are trimmed and
        // de-duplicated case-sensitively, so [" a ", "a", "", "b"] becomes {a, b}.
        var idSet = (ids ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        if (idSet.Count == 0)
        {
            throw new InvalidOperationException("请选择设备。");
        }

        // The limit is checked on distinct IDs before any lookup, so an oversized request fails
        // even if many of its IDs are unknown.
        if (idSet.Count > MaxBulkTargets)
        {
            throw new InvalidOperationException($"单次最多操作 {MaxBulkTargets} 台设备。");
        }

        // IDs with no matching terminal are silently dropped; the request fails only when none of
        // them match.
        var targets = _terminals.GetAll().Where(t => idSet.Contains(t.Id)).ToList();
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("未找到所选设备。");
        }

        // The IP rule is all or nothing: one terminal without an IP rejects the whole batch, and
        // the message gives how many lack one.
        if (requireIp)
        {
            var noIp = targets.Where(t => string.IsNullOrWhiteSpace(t.IpAddress)).ToList();
            if (noIp.Count > 0)
            {
                throw new InvalidOperationException($"有 {noIp.Count} 台设备没有 IP 地址。");
            }
        }

        return targets;
    }

    [HttpPost("bulk-dhcp-to-static")]
    public Task<ActionResult<ApiResponse<IReadOnlyList<TerminalBulkCommandResultDto>>>> BulkDhcpToStatic(
        [FromBody] BulkTerminalIdsRequest request,
        CancellationToken cancellationToken)
    {
        // The conversion goes through RunBulkAsync like the other device commands, so every
        // selected terminal must already have an IP.
        return RunBulkAsync(
            request.Ids,
            (targets, ct) => _batchOps.ConvertDhcpLeaseToStaticAsync(targets, ct),
            cancellationToken);
    }
}
