/*
 * Defines, as an immutable record, the username and password pair that a login request carries.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using AllaDor.Infrastructure.Options;

namespace AllaDor.Api.Controllers;

public sealed record LoginRequest(string Username, string Password);
