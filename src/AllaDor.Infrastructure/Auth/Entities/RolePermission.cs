/*
 * Join entity linking one role to one permission by both Ids and navigations.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public sealed class RolePermission : AuditableEntity
{
    public long RoleId { get; set; }
    public long PermissionId { get; set; }
    public Role? Role { get; set; }
    public Permission? Permission { get; set; }
}
