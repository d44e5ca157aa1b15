/*
 * Request bodies for creating a user, updating a user and resetting a user's password.
 * Non-nullable strings default to empty.
 */
namespace AllaDor.Contracts.Auth;

public sealed class CreatePlatformUserRequest
{
    public string Username { get; init; } = string.Empty;

    public string? DisplayName { get; init; }

    public string Password { get; init; } = string.Empty;

    public string? Email { get; init; }

    public string? Mobile { get; init; }

    /// <summary>
    /// A new user is enabled unless the request says otherwise. Role codes default to none.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    public IReadOnlyList<string> RoleCodes { get; init; } = Array.Empty<string>();
}

public sealed class UpdatePlatformUserRequest
{
    public string DisplayName { get; init; } = string.Empty;

    public string? Email { get; init; }

    public string? Mobile { get; init; }

    public bool IsEnabled { get; init; } = true;
}

public sealed class ResetPlatformUserPasswordRequest
{
    public string NewPassword { get; init; } = string.Empty;
}
