/*
 * Alarm broadcast setting linking one source id to a set of terminals; a new instance gets a fresh
 * 32-hex-digit id and starts enabled.
 */
namespace AllaDor.Contracts.Models;

/// <summary>告警广播配置。</summary>
public sealed class AlarmProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string SourceId { get; set; } = string.Empty;

    public List<string> TerminalIds { get; set; } = new();

    public bool Enabled { get; set; } = true;
}
