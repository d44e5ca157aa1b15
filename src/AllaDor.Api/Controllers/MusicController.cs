/*
 * Provides authenticated endpoints for uploaded music tracks and for named folders that group
 * track ids. Tracks are audio sources held by SourceService, while folders are read from the
 * config object that ConfigPersistence gives to its Run lambdas. Each action returns whatever its
 * lambda returns, and a null result means the folder is missing. An upload writes the file under
 * the content root's Data/music directory before it registers the source. Deleting a track removes
 * its id from every folder and removes the source in one Run, then deletes the file.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Api.Common;
using AllaDor.Api.Services;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;

namespace AllaDor.Api.Controllers;

[ApiController]
[Route("api/music")]
[Authorize]
public sealed class MusicController : ControllerBase
{
    private SourceService _sources;
    private ConfigPersistence _persistence;
    private IWebHostEnvironment _environment;

    public MusicController(
        SourceService sources,
        ConfigPersistence persistence,
        IWebHostEnvironment environment)
    {
        _sources = sources;
        _persistence = persistence;
        _environment = environment;
    }

    [HttpGet("list")]
    public ActionResult<ApiResponse<IReadOnlyList<AudioSource>>> List()
        => Ok(ApiResponse<IReadOnlyList<AudioSource>>.Ok(_sources.GetAll().Where(source => source.SourceType is SourceType.Music or SourceType.File)
            .Where(source => !string.Equals(source.MusicScope, "library", StringComparison.OrdinalIgnoreCase))
            .ToList()));

    [HttpPost("list/upload")]
    [RequestSizeLimit(200L * 1024 * 1024)]
    public async Task<ActionResult<ApiResponse<AudioSource>>> Upload(IFormFile file, [FromForm] string? name, CancellationToken cancellationToken)
    {
        if (file.Length == 0)
        {
            return BadRequest(ApiErrorResponse.Fail("请选择音频文件。"));
        }

        // Lower-casing makes the check case-insensitive, so "Song.MP3" gives ".mp3" and passes.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (extension is not ".mp3" and not ".wav" and not ".wma" and not ".m4a" and not ".aac")
        {
            return BadRequest(ApiErrorResponse.Fail("仅支持 mp3 / wav / wma / m4a / aac。"));
        }

        var directory = Path.Combine(_environment.ContentRootPath, "Data", "music");
        Directory.CreateDirectory(directory);
        // The stored name is a 32-hex-digit GUID plus the extension. The client's file name never
        // becomes part of the path, and two uploads with the same name get separate files.
        var fullPath = Path.Combine(directory, $"{Guid.NewGuid():N}{extension}");

        await using (var stream = System.IO.File.Create(fullPath))
        {
            await file.CopyToAsync(stream, cancellationToken);
        }

        // A blank name falls back to the upload's file name without its extension, so "Intro.mp3"
        // becomes "Intro".
        var displayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(file.FileName) : name.Trim();
        var durationSeconds = AllaDor.Playback.AudioDurationReader.TryGetDurationSeconds(fullPath);
        var result = _persistence.Run(config =>
        {
            var source = _sources.Add(displayName, SourceType.Music, string.Empty, fullPath);
            // The "list" scope keeps the track in List's results, which leave out only the
            // "library" scope.
            source.MusicScope = "list";
            source.DurationSeconds = durationSeconds;
            return source;
        });

        // Warm-up is scheduled only after the source has been registered.
        AllaDor.Playback.PcmAudioCache.ScheduleWarmUp(fullPath);

        return Ok(ApiResponse<AudioSource>.Ok(result));
    }

    [HttpDelete("list/{id}")]
    public ActionResult<ApiResponse<string>> DeleteTrack(string id)
    {
        // Builtin ids are refused before any lookup happens.
        if (BuiltinMusicListSeeder.IsBuiltinTrackId(id))
        {
            return BadRequest(ApiErrorResponse.Fail("内置音乐不可删除。"));
        }

        var track = _sources.GetById(id);
        // Only Music sources can be deleted here. A File source, although List shows it, gets a
        // 404.
        if (track is null || track.SourceType != SourceType.Music)
        {
            return NotFound(ApiErrorResponse.Fail("音乐不存在。"));
        }

        _persistence.Run(config =>
        {
            // The id is removed from every folder in the same Run as the source removal, so no
            // folder is left pointing at a removed source.
            foreach (var list in config.MusicFolders)
            {
                list.TrackIds.RemoveAll(trackId => trackId == id);
            }

            _sources.Remove(id);
        });

        // The track was fetched before Remove, so its ConnectionInfo can still be read for the
        // file cleanup.
        TryDeleteManagedFile(track.ConnectionInfo);

        return Ok(ApiResponse<string>.Ok("deleted"));
    }

    [HttpGet("folders")]
    public ActionResult<ApiResponse<IReadOnlyList<MusicFolder>>> Folders()
        => Ok(ApiResponse<IReadOnlyList<MusicFolder>>.Ok(_persistence.Config.MusicFolders));

    [HttpPost("folders")]
    public ActionResult<ApiResponse<MusicFolder>> CreateFolder([FromBody] CreateMusicFolderRequest request)
    {
        // Null, empty or whitespace-only names are rejected, and accepted names are stored
        // trimmed.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return BadRequest(ApiErrorResponse.Fail("音乐库名称不能为空。"));
        }

        var folder = _persistence.Run(config =>
        {
            var item = new MusicFolder { Name = request.Name.Trim() };
            config.MusicFolders.Add(item);
            return item;
        });

        return Ok(ApiResponse<MusicFolder>.Ok(folder));
    }

    [HttpDelete("folders/{id}")]
    public ActionResult<ApiResponse<string>> DeleteFolder(string id)
    {
        // RemoveAll deletes every folder with this id. A count of zero becomes false and a 404.
        var removed = _persistence.Run(config => config.MusicFolders.RemoveAll(folder => folder.Id == id) > 0);
        if (!removed)
        {
            return NotFound(ApiErrorResponse.Fail("音乐库不存在。"));
        }

        return Ok(ApiResponse<string>.Ok("deleted"));
    }

    [HttpPost("folders/{id}/tracks")]
    public ActionResult<ApiResponse<MusicFolder>> AddTracks(string id, [FromBody] MusicFolderTracksRequest request)
    {
        var updated = _persistence.Run(config =>
        {
            var folder = config.MusicFolders.FirstOrDefault(item => item.Id == id);
            if (folder is null)
            {
                // Returning null from the lambda tells the code below to answer 404.
                return null;
            }

            // The valid ids are rebuilt from the current sources on each call.
            var validIds = _sources.GetAll().Where(source => source.SourceType is SourceType.Music or SourceType.File)
                .Select(item => item.Id)
                .ToHashSet();

            // Existing ids are filtered too, and the order is kept. For example, existing [a,b]
            // plus a request of [b,c,x] with valid ids {a,b,c} gives [a,b,c].
            folder.TrackIds = folder.TrackIds
                .Concat(request.TrackIds ?? [])
                .Where(validIds.Contains)
                .Distinct()
                .ToList();
            return folder;
        });

        return updated is null
            ? NotFound(ApiErrorResponse.Fail("音乐库不存在。"))
            : Ok(ApiResponse<MusicFolder>.Ok(updated));
    }

    [HttpDelete("folders/{id}/tracks/{trackId}")]
    public ActionResult<ApiResponse<MusicFolder>> RemoveTrack(string id, string trackId)
        => RemoveFolderTracks(id, [trackId]);

    [HttpPost("folders/{id}/tracks/remove")]
    public ActionResult<ApiResponse<MusicFolder>> RemoveTracks(string id, [FromBody] MusicFolderTracksRequest request)
        => RemoveFolderTracks(id, request.TrackIds ?? []);

    private ActionResult<ApiResponse<MusicFolder>> RemoveFolderTracks(string id, IReadOnlyList<string> trackIds)
    {
        var updated = _persistence.Run(config =>
        {
            var folder = config.MusicFolders.FirstOrDefault(item => item.Id == id);
            if (folder is null)
            {
                return null;
            }

            // Ids that are not in the folder are ignored, so removing an unknown track still
            // returns 200 with the folder unchanged.
            folder.TrackIds.RemoveAll(item => trackIds.Contains(item));
            return folder;
        });

        return updated is null
            ? NotFound(ApiErrorResponse.Fail("音乐库不存在。"))
            : Ok(ApiResponse<MusicFolder>.Ok(updated));
    }

    /// <summary>
    /// Deletes only an existing file whose full path starts with the content root's Data directory,
    /// compared without regard to case. Blank paths and any exception are ignored, so a failed
    /// cleanup never fails the request.
    /// </summary>
    private void TryDeleteManagedFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var dataRoot = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, "Data"));
            if (fullPath.StartsWith(dataRoot, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(fullPath))
            {
                System.IO.File.Delete(fullPath);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// A null TrackIds in these bodies is treated as an empty list by the actions above.
/// </summary>
public sealed record CreateMusicFolderRequest(string Name);
public sealed record MusicFolderTracksRequest(IReadOnlyList<string> TrackIds);
