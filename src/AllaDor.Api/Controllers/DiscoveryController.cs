/*
 * Serves the authorized api/discovery endpoints: scanning the network for devices, importing found
 * devices as terminals, bulk device commands (reboot, factory reset, password change, firmware
 * upgrade) and a batch IP change driven by an Excel sheet. Each action checks its input, builds
 * DeviceCredentials with a default HTTP port of 80 where needed, and hands the work to an injected
 * service. An InvalidOperationException from those services becomes a 400 response carrying its
 * message. The batch IP change runs in two calls: preview parses the uploaded sheet, and apply
 * takes back the rows the client sends, saving configuration afterwards only when some row updated
 * the ledger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Devices;
using AllaDor.Core.Services;
using AllaDor.Contracts;
using AllaDor.Contracts.Logging;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/discovery")]
[Authorize]
public sealed class DiscoveryController : ControllerBase
{
    private readonly IDeviceDiscoveryService _discovery;
    private readonly TerminalService _terminals;
    private readonly DiscoveredTerminalImporter _importer;
    private readonly DiscoveryBulkCommandService _bulkCommands;
    private readonly DiscoveryBatchIpChangeService _batchIpChange;
    private readonly ConfigPersistence _persistence;

    [HttpGet("batch-ip-change/template")]
    public IActionResult DownloadBatchIpChangeTemplate()
    {
        // The parser builds both the workbook bytes and the download name, and the result is
        // served with the .xlsx MIME type.
        var (bytes, fileName) = DiscoveryBatchIpChangeFileParser.BuildTemplate();
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
    }

    /// <summary>
    /// Uploads are capped at 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    [HttpPost("batch-ip-change/preview")]
    [RequestSizeLimit(4 * 1024 * 1024)]
    public ActionResult<ApiResponse<DiscoveryBatchIpChangePreviewResult>> PreviewBatchIpChange(IFormFile? file)
    {
        // A missing or zero-length upload is rejected before the parser ever sees a stream.
        if (file == null || file.Length == 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请上传 Excel（.xlsx）文件。"));
        }

        try
        {
            using var stream = file.OpenReadStream();
            // The file name goes to the parser along with the stream. Only
            // InvalidOperationException from parsing or previewing is turned into a 400; other
            // exceptions propagate.
            var rows = DiscoveryBatchIpChangeFileParser.Parse(stream, file.FileName);
            var preview = _batchIpChange.Preview(rows);
            return Ok(ApiResponse<DiscoveryBatchIpChangePreviewResult>.Ok(preview));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    [HttpPost("batch-ip-change/apply")]
    public async Task<ActionResult<ApiResponse<DiscoveryBatchIpChangeApplyResult>>> ApplyBatchIpChange(
        [FromBody] DiscoveryBatchIpChangeApplyRequest request,
        CancellationToken cancellationToken)
    {
        if (request.Rows == null || request.Rows.Count == 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请提供预览通过的行后再执行。"));
        }

        try
        {
            var result = await _batchIpChange
                .ApplyAsync(request.Rows, request.HttpPort, cancellationToken)
                .ConfigureAwait(false);
            // Config is written only when at least one item reports LedgerUpdated, so a run that
            // changed no ledger entry writes nothing. If ApplyAsync throws or is cancelled, Save
            // is skipped.
            if (result.Items.Any(x => x.LedgerUpdated))
            {
                _persistence.Save();
            }

            return Ok(ApiResponse<DiscoveryBatchIpChangeApplyResult>.Ok(result));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Reboot and factory reset share RunBulkAsync and differ only in the service method passed as
    /// the lambda.
    /// </summary>
    [HttpPost("bulk-reboot")]
    public Task<ActionResult<ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>>> BulkReboot(
        [FromBody] DiscoveryBulkCommandRequest request,
        CancellationToken cancellationToken) =>
        RunBulkAsync(request, (ips, creds, ct) => _bulkCommands.RebootAsync(ips, creds, ct), cancellationToken);

    [HttpPost("bulk-factory-reset")]
    public Task<ActionResult<ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>>> BulkFactoryReset(
        [FromBody] DiscoveryBulkCommandRequest request,
        CancellationToken cancellationToken) =>
        RunBulkAsync(request, (ips, creds, ct) => _bulkCommands.FactoryResetAsync(ips, creds, ct), cancellationToken);

    [HttpPost("bulk-change-password")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>>> BulkChangePassword(
        [FromBody] DiscoveryBulkPasswordChangeRequest request,
        CancellationToken cancellationToken)
    {
        // The username needs a non-whitespace character, while the passwords only need to be
        // non-empty, so a password made of spaces passes. Passwords are never trimmed.
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.OldPassword) || string.IsNullOrEmpty(request.NewPassword))
        {
            return BadRequest(ApiErrorResponse.Fail("请填写用户名、原密码和新密码。"));
        }

        // The comparison is ordinal, so "Abc" to "abc" counts as a change and is allowed.
        if (string.Equals(request.OldPassword, request.NewPassword, StringComparison.Ordinal))
        {
            return BadRequest(ApiErrorResponse.Fail("新密码不能与原密码相同。"));
        }

        try
        {
            // The credentials carry the old password, and the new one is passed separately. A port
            // of 0 or -1 becomes 80, while 8080 is kept.
            var creds = new DeviceCredentials
            {
                Username = request.Username.Trim(),
                Password = request.OldPassword,
                HttpPort = request.HttpPort <= 0 ? 80 : request.HttpPort
            };
            var results = await _bulkCommands.ChangePasswordAsync(
                    request.Ips,
                    creds,
                    request.NewPassword,
                    cancellationToken)
                .ConfigureAwait(false);
            return Ok(ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>.Ok(results));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    /// <summary>
    /// Form fields arrive as multipart data, with the IP list as a JSON array string. The body
    /// limit is 512 * 1024 * 1024 = 536,870,912 bytes.
    /// </summary>
    [HttpPost("bulk-upgrade")]
    [RequestSizeLimit(512 * 1024 * 1024)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>>> BulkUpgrade(
        [FromForm] string ipsJson,
        [FromForm] string username,
        [FromForm] string password,
        [FromForm] int httpPort,
        IFormFile firmware,
        CancellationToken cancellationToken)
    {
        if (firmware == null || firmware.Length <= 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请选择固件文件。"));
        }

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return BadRequest(ApiErrorResponse.Fail("请填写设备用户名和密码。"));
        }

        IReadOnlyList<string> ips;
        try
        {
            // A JSON null literal yields an empty list. Any exception from malformed JSON is
            // caught and returned as a 400.
            ips = JsonSerializer.Deserialize<List<string>>(ipsJson) ?? new List<string>();
        }
        catch
        {
            return BadRequest(ApiErrorResponse.Fail("设备列表无效。"));
        }

        var tempDir = Path.Combine(Path.GetTempPath(), "RENLELIN", "firmware");
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // request is harmless.
        Directory.CreateDirectory(tempDir);
        // Path.GetFileName drops any directory part of the client-supplied name. The 32-hex-digit
        // GUID prefix keeps uploads with the same name apart, so "fw.bin" becomes something like
        // "3f2a…c1_fw.bin".
        var tempPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}_{Path.GetFileName(firmware.FileName)}");
        try
        {
            // The stream is disposed before UpgradeAsync runs, so the firmware file is fully
            // written and closed when the service opens it.
            await using (var stream = System.IO.File.Create(tempPath))
            {
                await firmware.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
            }

            var creds = new DeviceCredentials
            {
                Username = username.Trim(),
                Password = password,
                HttpPort = httpPort <= 0 ? 80 : httpPort
            };
            var results = await _bulkCommands.UpgradeAsync(ips, creds, tempPath, cancellationToken).ConfigureAwait(false);
            return Ok(ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>.Ok(results));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
        finally
        {
            // The finally block removes the temporary firmware after success, a service error or
            // cancellation. Delete failures are swallowed so they cannot replace the response
            // already chosen.
            try
            {
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
            catch
            {
                // 忽略临时文件清理失败
            }
        }
    }

    /// <summary>
    /// Holds the credential checks and error mapping for commands that need only an IP list and
    /// credentials. The caller supplies the service call as the action.
    /// </summary>
    private async Task<ActionResult<ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>>> RunBulkAsync(
        DiscoveryBulkCommandRequest request,
        Func<IReadOnlyList<string>, DeviceCredentials, CancellationToken, Task<IReadOnlyList<DiscoveryBulkCommandResult>>> action,
        CancellationToken cancellationToken)
    {
        // This uses the same rule as the upgrade endpoint: the username needs a non-whitespace
        // character and the password only needs to be non-empty.
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
        {
            return BadRequest(ApiErrorResponse.Fail("请填写设备用户名和密码。"));
        }

        try
        {
            // The username is trimmed and the password is kept verbatim. A port that is zero or
            // negative falls back to 80.
            var creds = new DeviceCredentials
            {
                Username = request.Username.Trim(),
                Password = request.Password,
                HttpPort = request.HttpPort <= 0 ? 80 : request.HttpPort
            };
            // request.Ips is passed through unchanged, so any filtering or validation of addresses
            // happens inside the service.
            var results = await action(request.Ips, creds, cancellationToken).ConfigureAwait(false);
            return Ok(ApiResponse<IReadOnlyList<DiscoveryBulkCommandResult>>.Ok(results));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    /// <summary>
    /// All collaborators come from dependency injection and are stored unchanged for the actions
    /// above.
    /// </summary>
    public DiscoveryController(
        IDeviceDiscoveryService discovery,
        TerminalService terminals,
        DiscoveredTerminalImporter importer,
        DiscoveryBulkCommandService bulkCommands,
        DiscoveryBatchIpChangeService batchIpChange,
        ConfigPersistence persistence)
    {
        _discovery = discovery;
        _terminals = terminals;
        _importer = importer;
        _bulkCommands = bulkCommands;
        _batchIpChange = batchIpChange;
        _persistence = persistence;
    }

    /// <summary>列出服务端可绑定的网络接口。</summary>
    [HttpGet("interfaces")]
    public ActionResult<ApiResponse<IReadOnlyList<DeviceDiscoveryInterface>>> Interfaces()
    {
        return Ok(ApiResponse<IReadOnlyList<DeviceDiscoveryInterface>>.Ok(_discovery.GetInterfaces()));
    }

    /// <summary>当前服务端功能边界。</summary>
    [HttpGet("capabilities")]
    public ActionResult<ApiResponse<DeviceDiscoveryCapabilities>> Capabilities()
    {
        return Ok(ApiResponse<DeviceDiscoveryCapabilities>.Ok(_discovery.GetCapabilities()));
    }

    [HttpPost("scan")]
    public async Task<ActionResult<ApiResponse<DiscoveryScanResultDto>>> Scan(
        [FromBody] DeviceDiscoveryRequest request,
        CancellationToken cancellationToken)
    {
        // A null body is replaced by a default request, so the log line and the scan still get
        // option values.
        var opts = request ?? new DeviceDiscoveryRequest();
           RenlelinFileLog.Info(
            "Discovery",
            $"api POST /scan mode={opts.Mode} bind={opts.BindLocalIp ?? "(auto)"} " +
            $"timeoutMs={opts.TimeoutMilliseconds?.ToString() ?? "-"}");

        var scan = await _discovery.DiscoverAsync(opts, cancellationToken).ConfigureAwait(false);
        // The set of known terminal IPs is trimmed and compared case-insensitively, and terminals
        // without an address are left out.
        var existingIps = _terminals.GetAll()
            .Where(t => !string.IsNullOrWhiteSpace(t.IpAddress))
            .Select(t => t.IpAddress.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The service result is copied into a DTO that adds an AlreadyExists flag per device.
        var dto = new DiscoveryScanResultDto
        {
            DetailMessage = scan.DetailMessage,
            Devices = scan.Devices.Select(d => new DiscoveredDeviceDto
            {
                IpAddress = d.IpAddress,
                MacAddress = d.MacAddress,
                Model = d.Model,
                FirmwareVersion = d.FirmwareVersion,
                IsBroadcastTerminal = d.IsBroadcastTerminal,
                AlreadyExists = existingIps.Contains(d.IpAddress)
            }).ToList()
        };
        return Ok(ApiResponse<DiscoveryScanResultDto>.Ok(dto));
    }

    [HttpPost("import")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BulkImportDiscoveredResult>>>> Import(
        [FromBody] ImportDiscoveredRequest request,
        CancellationToken cancellationToken)
    {
        // An empty selection is rejected here. Username, password and HttpPort go to the importer
        // as received, without the default of 80 that the bulk actions apply.
        if (request.Items.Count == 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请选择要导入的设备。"));
        }

        var results = await _importer.ImportAsync(
                request.Items,
                request.Username,
                request.Password,
                request.HttpPort,
                cancellationToken);
        // The importer returns one result per device, which is passed back without a Save call in
        // this action.
        return Ok(ApiResponse<IReadOnlyList<BulkImportDiscoveredResult>>.Ok(results));
    }
}
