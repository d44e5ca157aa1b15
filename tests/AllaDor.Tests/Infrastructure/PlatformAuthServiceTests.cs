using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using AllaDor.Contracts.Auth;
using AllaDor.Infrastructure.Auth;
using AllaDor.Infrastructure.Options;
using AllaDor.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace AllaDor.Tests.Infrastructure;

public sealed class PlatformAuthServiceTests
{
    [Fact]
    public async Task SeededAdmin_LogsIn_WithTokenValidUnderDefaultJwtOptions()
    {
        using var host = await InfrastructureTestHost.StartAsync();

        var login = await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "admin123", "127.0.0.1"));

        Assert.NotNull(login);
        Assert.Equal(["Admin"], login.User.Roles);
        var jwt = new JwtOptions();
        var principal = new JwtSecurityTokenHandler().ValidateToken(login.AccessToken, new TokenValidationParameters
        {
            ValidIssuer = jwt.Issuer,
            ValidAudience = jwt.Audience,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.SigningKey)),
        }, out _);
        Assert.Equal(login.User.Id.ToString(), principal.FindFirstValue(ClaimTypes.NameIdentifier));
        var renewed = await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.RenewAsync(login.User.Id));
        Assert.Equal("admin", renewed?.User.Username);
    }

    [Fact]
    public async Task Login_RefusesWrongPasswordAndDisabledUser()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var user = await host.RunAsync<PlatformUserAdminService, PlatformUserDto>(users => users.CreateAsync(
            new CreatePlatformUserRequest { Username = "operator", Password = "op-pass", IsEnabled = false, RoleCodes = [] }, "admin"));

        Assert.Null(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "wrong", null)));
        Assert.Null(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("operator", "op-pass", null)));
        Assert.Null(await host.RunAsync<PlatformAuthService, CurrentUserDto?>(auth => auth.GetCurrentUserAsync(user.Id)));
    }

    [Fact]
    public async Task ChangeMyPassword_RefusesWrongCurrent_ThenNewPasswordLogsIn()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var adminId = (await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "admin123", null)))!.User.Id;

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.RunAsync<PlatformAuthService>(auth => auth.ChangeMyPasswordAsync(adminId, "wrong", "new-pass")));
        await host.RunAsync<PlatformAuthService>(auth => auth.ChangeMyPasswordAsync(adminId, "admin123", "new-pass"));

        Assert.Null(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "admin123", null)));
        Assert.NotNull(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "new-pass", null)));
    }

    [Fact]
    public async Task ChangeMyPassword_KeepsSurroundingSpaces()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var adminId = (await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "admin123", null)))!.User.Id;

        await host.RunAsync<PlatformAuthService>(auth => auth.ChangeMyPasswordAsync(adminId, "admin123", " new pass "));

        Assert.NotNull(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", " new pass ", null)));
    }

    [Fact]
    public async Task Login_AfterRoleSoftDeleted_TokenCarriesNoRoleClaim()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        await host.RunAsync<RenlelinAuthDbContext>(db => db.Roles.ExecuteUpdateAsync(s => s.SetProperty(r => r.IsDeleted, true)));

        var login = await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("admin", "admin123", null));

        Assert.DoesNotContain(new JwtSecurityTokenHandler().ReadJwtToken(login!.AccessToken).Claims, c => c.Type == ClaimTypes.Role);
    }
}
