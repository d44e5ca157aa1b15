/*
 * Broadcast zone placed in a tree through ParentId, listing member terminals and referring to a
 * multicast channel by id; MulticastHost and MulticastPort are legacy fields.
 */
namespace AllaDor.Contracts.Models;

/// <summary>广播分区（目录树），绑定一个组播通道。</summary>
public sealed class Zone
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string? ParentId { get; set; }

    public List<string> TerminalIds { get; set; } = new();

    public string? MulticastChannelId { get; set; }

    /// <summary>旧版分区直配组播地址（已迁入 <see cref="MulticastChannel"/>）。</summary>
    public string? MulticastHost { get; set; }

    public int MulticastPort { get; set; }
}
