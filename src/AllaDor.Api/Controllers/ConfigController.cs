/*
 * Serves an authenticated read-only endpoint that reports the configuration path held by
 * ConfigPersistence, wrapped in the standard ApiResponse envelope.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/config")]
[Authorize]
public sealed class ConfigController : ControllerBase
{
    private readonly ConfigPersistence _persistence;

    public ConfigController(ConfigPersistence persistence) => _persistence = persistence;

    [HttpGet]
    public ActionResult<ApiResponse<PlatformConfigDto>> Get() =>
        Ok(ApiResponse<PlatformConfigDto>.Ok(new PlatformConfigDto { ConfigPath = _persistence.ConfigPath }, null));
}

public sealed class PlatformConfigDto
{
    /// <summary>
    /// Defaults to an empty string so the property is not null when unset.
    /// </summary>
    public string ConfigPath { get; set; } = string.Empty;
}
