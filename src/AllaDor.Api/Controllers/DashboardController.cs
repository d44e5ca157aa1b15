/*
 * Builds one dashboard snapshot for authenticated clients from several sources: terminal counts
 * from TerminalService, the number of enabled schedules, the coordinator's current broadcast kind
 * and label, and the host's startup warnings. Every request recomputes these values from the
 * services.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Hosting;
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Playback;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/dashboard")]
[Authorize]
public sealed class DashboardController : ControllerBase
{
    private readonly TerminalService _terminals;
    private readonly ScheduleService _schedules;
    private readonly IBroadcastTaskCoordinator _coordinator;
    private readonly RenlelinApplicationHost _host;

    public DashboardController(
        TerminalService terminals,
        ScheduleService schedules,
        IBroadcastTaskCoordinator coordinator,
        RenlelinApplicationHost host)
    {
        _terminals = terminals;
        _schedules = schedules;
        _coordinator = coordinator;
        _host = host;
    }

    [HttpGet]
    public ActionResult<ApiResponse<DashboardDto>> Get()
    {
        var terminals = _terminals.GetAll();
        // The online and SIP-registered counts are separate filters over the same terminal list,
        // so one terminal can count toward both. CurrentBroadcastKind is null when the coordinator
        // has no current kind, and the warnings are copied into an array.
        var dto = new DashboardDto
        {
            TerminalCount = terminals.Count,
            OnlineCount = terminals.Count(t => t.Online),
            SipRegisteredCount = terminals.Count(t => t.SipRegistered),
            EnabledScheduleCount = _schedules.GetAll().Count(p => p.Enabled),
            CurrentBroadcastKind = _coordinator.CurrentKind?.ToString(),
            CurrentBroadcastLabel = _coordinator.CurrentLabel,
            StartupWarnings = _host.StartupWarnings.ToArray()
        };
        return Ok(ApiResponse<DashboardDto>.Ok(dto, null));
    }
}

public sealed class DashboardDto
{
    public int TerminalCount { get; set; }
    public int OnlineCount { get; set; }
    public int SipRegisteredCount { get; set; }
    public int EnabledScheduleCount { get; set; }
    /// <summary>
    /// Kind and label are nullable because the coordinator may report no current broadcast.
    /// </summary>
    public string? CurrentBroadcastKind { get; set; }
    public string? CurrentBroadcastLabel { get; set; }
    public string[] StartupWarnings { get; set; } = [];
}
