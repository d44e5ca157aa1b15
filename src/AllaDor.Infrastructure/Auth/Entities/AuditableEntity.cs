/*
 * Adds audit fields to entities: creation time defaulting to UTC at construction, creator, last
 * update, soft-delete flag and remark.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public abstract class AuditableEntity : EntityBase
{
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? CreatedBy { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public bool IsDeleted { get; set; }
    public string? Remark { get; set; }
}
