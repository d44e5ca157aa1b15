/*
 * Exposes authorized create, read, update and delete endpoints for schedule plans under
 * api/schedules. Reads go straight to ScheduleService. Each write runs inside
 * ConfigPersistence.Run, which passes the config to the lambda and returns the lambda's result.
 * Create and update then ask RenlelinApplicationHost to catch up the saved plan by its id, so that
 * call always follows the change. Delete does not notify the host.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Hosting;
using AllaDor.Api.Services;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

public sealed record ScheduleNotificationDto(string Id, string Kind, string Message, string CreatedAtUtc);

[ApiController]
[Route("api/schedules")]
[Authorize]
public sealed class SchedulesController : ControllerBase
{
    private readonly ScheduleService _schedules;
    private readonly ConfigPersistence _persistence;
    private readonly RenlelinApplicationHost _host;

    public SchedulesController(ScheduleService schedules, ConfigPersistence persistence, RenlelinApplicationHost host)
    {
        _schedules = schedules;
        _persistence = persistence;
        _host = host;
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<SchedulePlan>>> List() =>
        Ok(ApiResponse<IReadOnlyList<SchedulePlan>>.Ok(_schedules.GetAll()));

    [HttpPost]
    public ActionResult<ApiResponse<SchedulePlan>> Create([FromBody] SchedulePlan plan)
    {
        var created = _persistence.Run(_ => _schedules.Add(plan));
        _host.CatchUpScheduleAfterSave(created.Id);
        return Ok(ApiResponse<SchedulePlan>.Ok(created));
    }

    [HttpPut("{id}")]
    public ActionResult<ApiResponse<SchedulePlan>> Update(string id, [FromBody] SchedulePlan plan)
    {
        // The comparison is ordinal, so ids that differ only in letter case count as a mismatch
        // and are rejected before anything is written.
        if (!string.Equals(id, plan.Id, StringComparison.Ordinal))
        {
            return BadRequest(ApiErrorResponse.Fail("路径 Id 与请求体不一致。"));
        }

        // When Update returns false the result becomes null, so one Run result carries both the
        // not-found case and the plan to return.
        var updated = _persistence.Run(_ => _schedules.Update(plan) ? plan : null);
        if (updated is null)
        {
            return NotFound(ApiErrorResponse.Fail("方案不存在。"));
        }

        _host.CatchUpScheduleAfterSave(updated.Id);
        return Ok(ApiResponse<SchedulePlan>.Ok(updated));
    }

    [HttpDelete("{id}")]
    public ActionResult<ApiResponse<string>> Delete(string id)
    {
        var removed = _persistence.Run(_ => _schedules.Remove(id));
        if (!removed)
        {
            return NotFound(ApiErrorResponse.Fail("方案不存在。"));
        }

        return Ok(ApiResponse<string>.Ok("deleted"));
    }
}
