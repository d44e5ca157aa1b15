/*
 * Multicast channel definition with host, port, display order and a flag for system channels; new
 * channels get a generated id.
 */
namespace AllaDor.Contracts.Models;

/// <summary>组播通道；系统默认通道 Id="default" 承载未分区终端。</summary>
public sealed class MulticastChannel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string? Host { get; set; }

    public int Port { get; set; }

    public int SortNo { get; set; }

    public bool IsSystem { get; set; }
}
