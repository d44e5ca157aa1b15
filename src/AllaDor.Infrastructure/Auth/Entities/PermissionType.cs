/*
 * Kinds of permission, numbered from 1; default 0 names none.
 */
namespace AllaDor.Infrastructure.Auth.Entities;

public enum PermissionType
{
    Menu = 1,
    Button = 2,
    Api = 3,
    Data = 4
}
