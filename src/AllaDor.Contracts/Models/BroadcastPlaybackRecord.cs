/*
 * One playback log entry: which task and source ran, on how many terminals, at what priority, how
 * it was triggered, and the outcome, with start and end times kept as strings.
 */
namespace AllaDor.Contracts.Models;

/// <summary>播出记录（最新在前）；时间为 ISO 8601 "O" 格式 UTC。</summary>
public sealed class BroadcastPlaybackRecord
{
    /// <summary>
    /// Empty by default, unlike the models that generate a Guid, so it has to be assigned by
    /// whoever creates the record.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string? TaskId { get; set; }

    public string TaskName { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    /// <summary>触发方式：manual / schedule / emergency / local / shout。</summary>
    public string Trigger { get; set; } = string.Empty;

    public string? SourceId { get; set; }

    public string? SourceName { get; set; }

    public int TerminalCount { get; set; }

    public int Priority { get; set; }

    /// <summary>running / stopped / completed / denied / failed。</summary>
    public string Result { get; set; } = string.Empty;

    public string? Message { get; set; }

    public string? StartedAt { get; set; }

    public string? EndedAt { get; set; }
}
