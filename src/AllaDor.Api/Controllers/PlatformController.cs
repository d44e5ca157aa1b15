/*
 * Returns the version of the running assembly to signed-in callers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/platform")]
[Authorize]
public sealed class PlatformController : ControllerBase
{
    [HttpGet("about")]
    public ActionResult<ApiResponse<PlatformAboutDto>> About()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var version = asm.GetName().Version?.ToString(3) ?? "1.0.0";
        return Ok(ApiResponse<PlatformAboutDto>.Ok(new PlatformAboutDto(version)));
    }
}

public sealed record PlatformAboutDto(string AppVersion);
