/*
 * Hashes and checks passwords; both calls also receive the user.
 */
using AllaDor.Infrastructure.Auth.Entities;

namespace AllaDor.Infrastructure.Security;

public interface IPasswordService
{
    string HashPassword(SystemUser user, string password);
    bool VerifyPassword(SystemUser user, string providedPassword);
}
