/*
 * Serves database backup status, export and restore over HTTP for authenticated callers, and each
 * operation is handed to PlatformBackupService. Export sends the service's data as a binary
 * download under the file name the service supplies. Import streams an uploaded file into the
 * service. Each action turns InvalidOperationException into a 400 response carrying its message.
 */
using AllaDor.Api.Common;
using AllaDor.Contracts.Backup;
using AllaDor.Infrastructure.Backup;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AllaDor.Api.Controllers;

/// <summary>
/// 数据库备份与恢复接口。
/// 导出返回备份文件流；导入接收备份文件后恢复。
/// </summary>
[ApiController]
[Route("api/backup")]
[Authorize]
public sealed class BackupController : ControllerBase
{
    private PlatformBackupService _backup;

    public BackupController(PlatformBackupService backup)
    {
        _backup = backup;
    }

    [HttpGet("info")]
    public ActionResult<ApiResponse<BackupInfoDto>> Info()
    {
        try
        {
            return Ok(ApiResponse<BackupInfoDto>.Ok(_backup.GetInfo()));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }

    [HttpGet("export")]
    public async Task<IActionResult> Export(CancellationToken cancellationToken)
    {
        try
        {
            var (data, fileName) = await _backup.ExportAsync(cancellationToken).ConfigureAwait(false);
            // The application/octet-stream type makes the response a generic binary download, and
            // fileName becomes the attachment name the client saves.
            return File(data, "application/octet-stream", fileName);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
        catch (System.IO.IOException ex)
        {
            // I/O failures during export are answered with a prefixed export-failure message
            // instead of propagating.
            return BadRequest(ApiErrorResponse.Fail("导出备份失败：" + ex.Message));
        }
    }

    [HttpPost("import")]
    [RequestSizeLimit(209_715_200)]
    public async Task<ActionResult<ApiResponse<BackupImportResultDto>>> Import(
        IFormFile file,
        CancellationToken cancellationToken)
    {
        // A missing or zero-length upload is rejected before any stream is opened.
        if (file == null || file.Length == 0)
            return BadRequest(ApiErrorResponse.Fail("请选择备份文件。"));

        try
        {
            // The await using statement disposes the upload stream once ImportAsync completes or
            // throws.
            await using var stream = file.OpenReadStream();
            var result = await _backup.ImportAsync(stream, cancellationToken).ConfigureAwait(false);
            return Ok(ApiResponse<BackupImportResultDto>.Ok(result, result.Message));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
    }
}
