/*
 * Auditable permission record with code, name, type, optional parent Id, optional path and method,
 * a sort number and its role links through RolePermission.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public sealed class Permission : AuditableEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public PermissionType PermissionType { get; set; }
    public long? ParentId { get; set; }
    public string? Path { get; set; }
    public string? Method { get; set; }
    public int SortNo { get; set; }
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
