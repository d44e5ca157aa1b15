/*
 * Named music library holding track ids in play order, with a generated id.
 */
namespace AllaDor.Contracts.Models;

/// <summary>音乐库（有序曲目列表）。</summary>
public sealed class MusicFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public List<string> TrackIds { get; set; } = new();
}
