/*
 * Serves the diagnostic bundle built by LogsExportService as a zip download at api/logs/export for
 * authenticated callers. InvalidOperationException and IOException from the export become 400
 * responses, and any other exception propagates.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/logs")]
[Authorize]
public sealed class LogsController : ControllerBase
{
    private readonly LogsExportService _logs;

    public LogsController(LogsExportService logs)
    {
        _logs = logs;
    }

    /// <summary>打包当前诊断包并以 zip 文件返回。</summary>
    [HttpGet("export")]
    public IActionResult Export()
    {
        try
        {
            var (bytes, downloadName) = _logs.Export();
            return File(bytes, "application/zip", downloadName);
        }
        catch (InvalidOperationException ex)
        {
            // The InvalidOperationException message is returned as it is, while IO errors get an
            // export-failed prefix.
            return BadRequest(ApiErrorResponse.Fail(ex.Message));
        }
        catch (IOException ex)
        {
            return BadRequest(ApiErrorResponse.Fail($"导出日志失败：{ex.Message}"));
        }
    }
}
