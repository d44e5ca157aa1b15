/*
 * Hashes and checks user passwords with ASP.NET Core Identity's PasswordHasher, keyed on the
 * SystemUser.
 */
using Microsoft.AspNetCore.Identity;
using AllaDor.Infrastructure.Auth.Entities;

namespace AllaDor.Infrastructure.Security;

/// <summary>
/// Реализация хеширования пароля через стандартный механизм ASP.NET Core Identity.
/// </summary>
public sealed class PasswordService : IPasswordService
{
    private readonly PasswordHasher<SystemUser> _passwordHasher = new();

    public string HashPassword(SystemUser user, string password)
    {
        return _passwordHasher.HashPassword(user, password);
    }

    public bool VerifyPassword(SystemUser user, string providedPassword)
    {
        var result = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, providedPassword);
        // A hash that needs rehashing still counts as a match, and the stored hash is not upgraded
        // here.
        return result is PasswordVerificationResult.Success or PasswordVerificationResult.SuccessRehashNeeded;
    }
}
