/*
 * User record with identity, contact details, enabled flag, last login as text, and role names and
 * codes. The role lists default to empty rather than null.
 */
namespace AllaDor.Contracts.Auth;

public sealed class PlatformUserDto
{
    public long Id { get; init; }

    public string Username { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string? Email { get; init; }

    public string? Mobile { get; init; }

    public bool IsEnabled { get; init; }

    public string? LastLoginAt { get; init; }

    public IReadOnlyList<string> RoleNames { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RoleCodes { get; init; } = Array.Empty<string>();
}
