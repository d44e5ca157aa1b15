/*
 * Auditable user account holding login name, password hash, contact details and last-login data;
 * new instances start with Status 1 and enabled, and roles attach through UserRole entries.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public sealed class SystemUser : AuditableEntity
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public int Status { get; set; } = 1;
    public bool IsEnabled { get; set; } = true;
    public DateTimeOffset? LastLoginAt { get; set; }
    public string? LastLoginIp { get; set; }
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}
