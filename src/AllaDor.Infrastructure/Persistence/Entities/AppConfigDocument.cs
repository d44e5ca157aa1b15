namespace AllaDor.Infrastructure.Persistence.Entities;

/// <summary>整份 AppConfig 的 JSON 文档（单行，Id 固定为 1）。</summary>
public sealed class AppConfigDocument
{
    public int Id { get; set; }
    public string Json { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
