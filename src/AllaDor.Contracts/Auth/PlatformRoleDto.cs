/*
 * Role record with a numeric id, a code and a name.
 */
namespace AllaDor.Contracts.Auth;

public sealed class PlatformRoleDto
{
    public long Id { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;
}
