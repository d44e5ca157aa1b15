/*
 * Immutable description of the signed-in user; its strings and lists default to empty rather than
 * null.
 */
namespace AllaDor.Contracts.Auth;

public sealed class CurrentUserDto
{
    public long Id { get; init; }

    public string Username { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> PermissionCodes { get; init; } = Array.Empty<string>();
}
