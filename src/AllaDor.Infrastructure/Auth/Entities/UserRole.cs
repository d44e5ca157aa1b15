/*
 * Join entity linking one user to one role by Ids and navigations.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public sealed class UserRole : AuditableEntity
{
    public long UserId { get; set; }
    public long RoleId { get; set; }
    public SystemUser? User { get; set; }
    public Role? Role { get; set; }
}
