/*
 * Lists broadcast playback records for authenticated callers by passing the optional category,
 * result and keyword filters and the limit straight to BroadcastRecordService.List, then wrapping
 * the list in ApiResponse.
 */
using AllaDor.Api.Common;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/broadcast-records")]
[Authorize]
public sealed class BroadcastRecordsController : ControllerBase
{
    private BroadcastRecordService _records;

    public BroadcastRecordsController(BroadcastRecordService records)
    {
        _records = records;
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<BroadcastPlaybackRecord>>> List(
        [FromQuery] string? category,
        [FromQuery] string? result,
        [FromQuery] string? keyword,
        [FromQuery] int limit = 200)
    {
        return Ok(
            ApiResponse<IReadOnlyList<BroadcastPlaybackRecord>>.Ok(
                _records.List(category, result, keyword, limit)));
    }
}
