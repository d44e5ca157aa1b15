/*
 * Auditable role with code, name, description and a Status starting at 1; users and permissions
 * attach through the UserRole and RolePermission join entities.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public sealed class Role : AuditableEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int Status { get; set; } = 1;
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
