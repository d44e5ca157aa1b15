namespace AllaDor.Infrastructure.Options;

/// <summary>无任何账号时自动创建的默认管理员（配置节 "BootstrapAdmin"）。</summary>
public sealed class BootstrapAdminOptions
{
    public string Username { get; set; } = "admin";
    public string Password { get; set; } = "admin123";
    public string? DisplayName { get; set; } = "系统管理员";
}
