/*
 * Login result that pairs an access token, its type and expiry with the signed-in user's details.
 */
namespace AllaDor.Contracts.Auth;

public sealed class LoginResultDto
{
    public string AccessToken { get; init; } = string.Empty;

    public string TokenType { get; init; } = "Bearer";

    public DateTimeOffset ExpiresAt { get; init; }

    public CurrentUserDto User { get; init; } = new();
}
