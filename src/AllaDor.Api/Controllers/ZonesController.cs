/*
 * Defines the request bodies and an authorized api/zones controller that lists zone display rows
 * and creates, renames, assigns terminals to, and sets multicast values for zones through
 * ZoneService. Every change runs inside ConfigPersistence.Run, and terminal ids are checked
 * against the terminals held in its Config. Rename, AssignTerminals and UpdateMulticast answer 404
 * for an unknown zone. Every write action except AssignTerminals catches all exceptions and
 * returns 400 with the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers
{
    /// <summary>
    /// 新增分区请求。
    /// </summary>
    public sealed record CreateZoneRequest(string Name, string? ParentId);

    /// <summary>
    /// 批量新增分区请求。
    /// </summary>
    public sealed record BatchCreateZonesRequest(IReadOnlyList<string> Names, string? ParentId);

    /// <summary>
    /// 分区重命名请求。
    /// </summary>
    public sealed record RenameZoneRequest(string Name);

    /// <summary>
    /// 分配终端节点请求。
    /// </summary>
    public sealed record AssignTerminalsRequest(IReadOnlyList<string> TerminalIds);

    /// <summary>
    /// 更新广播分区组请求。
    /// </summary>
    public sealed record UpdateZoneMulticastRequest(string MulticastHost, int MulticastPort);

    /// <summary>
    /// The controller keeps no zone state itself: zones come from ZoneService and the terminal list
    /// from the persistence Config.
    /// </summary>
    [ApiController]
    [Route("api/zones")]
    [Authorize]
    public sealed class ZonesController : ControllerBase
    {
        private readonly ZoneService _zones;
        private readonly ConfigPersistence _persistence;

        public ZonesController(ZoneService zones, ConfigPersistence persistence)
        {
            _zones = zones;
            _persistence = persistence;
        }

        [HttpGet]
        public ActionResult<ApiResponse<IReadOnlyList<ZoneDisplayRow>>> List()
            => Ok(ApiResponse<IReadOnlyList<ZoneDisplayRow>>.Ok(_zones.GetDisplayRows()));

        [HttpPost]
        public ActionResult<ApiResponse<Zone>> Create([FromBody] CreateZoneRequest request)
        {
            try
            {
                // Create goes through Run like the other changes, and any exception, including
                // validation in ZoneService, becomes a 400.
                var zone = _persistence.Run(_ => _zones.Create(request.Name, request.ParentId));
                return Ok(ApiResponse<Zone>.Ok(zone));
            }
            catch (Exception ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        [HttpPost("batch")]
        public ActionResult<ApiResponse<IReadOnlyList<Zone>>> BatchCreate([FromBody] BatchCreateZonesRequest request)
        {
            // A null list counts as empty and blank names are dropped without trimming, so ["A", "
            // "] creates only "A", and a 400 comes back only when none remain.
            var names = (request.Names ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            if (names.Count == 0)
            {
                return BadRequest(ApiErrorResponse.Fail("请输入分区名称。"));
            }

            try
            {
                // ToList forces every Create to run inside the Run call rather than lazily during
                // serialization, and one failing name turns the whole response into a 400 with no
                // list.
                IReadOnlyList<Zone> created = _persistence.Run(_ => names.Select(n => _zones.Create(n, request.ParentId)).ToList());
                return Ok(ApiResponse<IReadOnlyList<Zone>>.Ok(created));
            }
            catch (Exception ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        [HttpPut("{id}/rename")]
        public ActionResult<ApiResponse<Zone>> Rename(string id, [FromBody] RenameZoneRequest request)
        {
            try
            {
                // The zone is looked up first so an unknown id gives 404; the response returns
                // this same object after the rename.
                var target = _zones.GetById(id);
                if (target is null)
                {
                    return NotFound(ApiErrorResponse.Fail("分区不存在。"));
                }

                _persistence.Run(_ => _zones.Rename(id, request.Name));
                return Ok(ApiResponse<Zone>.Ok(target));
            }
            catch (Exception ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }

        [HttpPost("{id}/terminals")]
        public ActionResult<ApiResponse<Zone>> AssignTerminals(string id, [FromBody] AssignTerminalsRequest request)
        {
            var target = _zones.GetById(id);
            if (target is null)
            {
                return NotFound(ApiErrorResponse.Fail("分区不存在。"));
            }

            // Ids are trimmed and blanks removed, but duplicates stay, so the same terminal id is
            // assigned once per occurrence.
            var ids = (request.TerminalIds ?? []).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToList();
            // Every id is checked before any assignment, so with ids ["t1","tx"] and only t1
            // configured the reply is 400 naming "tx" and nothing is assigned.
            var unknown = ids.FirstOrDefault(t => _persistence.Config.Terminals.All(x => x.Id != t));
            if (unknown is not null)
            {
                return BadRequest(ApiErrorResponse.Fail($"终端不存在：{unknown}"));
            }

            // This action has no try/catch, so an exception from AssignTerminal is not turned into
            // a 400 here.
            _persistence.Run(_ => ids.ForEach(t => _zones.AssignTerminal(id, t)));
            return Ok(ApiResponse<Zone>.Ok(target));
        }

        [HttpPut("{id}/multicast")]
        public ActionResult<ApiResponse<MulticastChannel>> UpdateMulticast(string id, [FromBody] UpdateZoneMulticastRequest request)
        {
            try
            {
                // Host and port are passed on unchecked, and a null channel is taken to mean the
                // zone does not exist.
                var channel = _persistence.Run(_ => _zones.UpdateMulticast(id, request.MulticastHost, request.MulticastPort));
                if (channel is null)
                {
                    return NotFound(ApiErrorResponse.Fail("分区不存在。"));
                }

                return Ok(ApiResponse<MulticastChannel>.Ok(channel));
            }
            catch (Exception ex)
            {
                return BadRequest(ApiErrorResponse.Fail(ex.Message));
            }
        }
    }
}
