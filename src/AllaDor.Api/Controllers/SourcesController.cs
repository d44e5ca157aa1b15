/*
 * Manages audio sources under api/sources: listing them, creating one from a request, deleting
 * one, and uploading an audio file. An upload is written to Data/sources under the content root
 * with a random name. It is then registered as an AudioFile source through ConfigPersistence.Run,
 * and finally a PCM cache warm-up is scheduled for the stored path.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Core.Services;
using AllaDor.Contracts.Models;
using AllaDor.Playback;

namespace AllaDor.Api.Controllers;

/// <summary>
/// ConnectionInfo is passed to SourceService.Add unchanged; for uploads the same argument carries
/// the stored file path.
/// </summary>
public sealed record CreateSourceRequest(string Name, SourceType SourceType, string Description = "", string? ConnectionInfo = null);

[ApiController]
[Route("api/sources")]
[Authorize]
public sealed class SourcesController : ControllerBase
{
    private readonly SourceService _sources;
    private readonly ConfigPersistence _persistence;
    private readonly IWebHostEnvironment _env;

    public SourcesController(SourceService sources, ConfigPersistence persistence, IWebHostEnvironment env)
    {
        _sources = sources;
        _persistence = persistence;
        _env = env;
    }

    [HttpGet]
    public ActionResult<ApiResponse<IReadOnlyList<AudioSource>>> List() =>
        Ok(ApiResponse<IReadOnlyList<AudioSource>>.Ok(_sources.GetAll()));

    [HttpPost]
    public ActionResult<ApiResponse<AudioSource>> Create([FromBody] CreateSourceRequest request)
    {
        var s = _persistence.Run(_ => _sources.Add(request.Name, request.SourceType, request.Description, request.ConnectionInfo));
        return Ok(ApiResponse<AudioSource>.Ok(s));
    }

    [HttpDelete("{id}")]
    public ActionResult<ApiResponse<string>> Delete(string id)
    {
        var removed = _persistence.Run(_ => _sources.Remove(id));
        if (!removed)
        {
            return NotFound(ApiErrorResponse.Fail("音源不存在。"));
        }

        return Ok(ApiResponse<string>.Ok("deleted"));
    }

    [HttpPost("upload")]
    [RequestSizeLimit(200 * 1024 * 1024)]
    public async Task<ActionResult<ApiResponse<AudioSource>>> Upload(IFormFile file, [FromForm] string? name, CancellationToken cancellationToken)
    {
        if (file.Length == 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请选择音频文件。"));
        }

        // The extension is lower-cased, so "Song.MP3" passes the check as ".mp3". A file name with
        // no extension gives an empty string and is rejected.
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (ext != ".mp3" && ext != ".wav" && ext != ".wma" && ext != ".m4a" && ext != ".aac")
        {
            return BadRequest(ApiErrorResponse.Fail("仅支持 mp3 / wav / wma / m4a / aac。"));
        }

        var dir = Path.Combine(_env.ContentRootPath, "Data", "sources");
        Directory.CreateDirectory(dir);
        // The name is a GUID without hyphens plus the checked extension, so the client's file name
        // never becomes part of the stored path.
        var fileName = $"{Guid.NewGuid():N}{ext}";
        var fullPath = Path.Combine(dir, fileName);
        await using (var stream = System.IO.File.Create(fullPath))
        {
            await file.CopyToAsync(stream, cancellationToken);
        }

        // Without a name, "song.mp3" is shown as "song"; a supplied name is trimmed.
        var displayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(file.FileName) : name.Trim();
        var source = _persistence.Run(_ =>
            _sources.Add(displayName, SourceType.AudioFile, string.Empty, fullPath));

        // The warm-up is scheduled only after Add returns, so an exception from Add skips it.
        PcmAudioCache.ScheduleWarmUp(fullPath);

        return Ok(ApiResponse<AudioSource>.Ok(source));
    }
}
