using AllaDor.Contracts.Auth;
using AllaDor.Infrastructure.Auth;

namespace AllaDor.Tests.Infrastructure;

public sealed class PlatformUserAdminServiceTests
{
    [Fact]
    public async Task CreateUpdateResetPasswordDelete_RoundTrip()
    {
        using var host = await InfrastructureTestHost.StartAsync();

        // The username is sent padded with spaces and comes back trimmed. An empty RoleCodes list
        // is stored as SUPER_ADMIN.
        var created = await host.RunAsync<PlatformUserAdminService, PlatformUserDto>(users => users.CreateAsync(
            new CreatePlatformUserRequest { Username = " operator ", Password = "op-pass", IsEnabled = true, RoleCodes = [] }, "admin"));
        Assert.Equal("operator", created.Username);
        Assert.Equal(["SUPER_ADMIN"], created.RoleCodes);

        // The email is trimmed on update, like the username. The display name is kept as given.
        var updated = await host.RunAsync<PlatformUserAdminService, PlatformUserDto>(users => users.UpdateAsync(
            created.Id, new UpdatePlatformUserRequest { DisplayName = "值班员", Email = " op@example.test ", IsEnabled = true }, "admin"));
        Assert.Equal(("值班员", "op@example.test"), (updated.DisplayName, updated.Email));

        await host.RunAsync<PlatformUserAdminService>(users => users.ResetPasswordAsync(created.Id, "reset-pass", "admin"));
        Assert.NotNull(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("operator", "reset-pass", null)));

        await host.RunAsync<PlatformUserAdminService>(users => users.DeleteAsync(created.Id, actorUserId: 0));
        // After the delete, only the host's seeded "admin" account is left.
        var remaining = await host.RunAsync<PlatformUserAdminService, IReadOnlyList<PlatformUserDto>>(users => users.ListUsersAsync());
        Assert.Equal(["admin"], remaining.Select(x => x.Username));
    }

    [Fact]
    public async Task Delete_RefusesBootstrapAdmin()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        var other = await host.RunAsync<PlatformUserAdminService, PlatformUserDto>(users => users.CreateAsync(
            new CreatePlatformUserRequest { Username = "operator", Password = "op-pass", IsEnabled = true, RoleCodes = [] }, "admin"));
        var admin = (await host.RunAsync<PlatformUserAdminService, IReadOnlyList<PlatformUserDto>>(users => users.ListUsersAsync()))
            .Single(x => x.Username == "admin");

        // The seeded admin cannot be deleted, even when another existing user is the actor.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.RunAsync<PlatformUserAdminService>(users => users.DeleteAsync(admin.Id, other.Id)));
        Assert.Equal("不能删除默认管理员。", ex.Message);
    }

    [Fact]
    public async Task CreateAndResetPassword_KeepSurroundingSpaces()
    {
        using var host = await InfrastructureTestHost.StartAsync();
        // Unlike usernames, passwords are kept exactly as given. Leading, trailing and inner
        // spaces must still match at login, both after create and after reset.
        var created = await host.RunAsync<PlatformUserAdminService, PlatformUserDto>(users => users.CreateAsync(
            new CreatePlatformUserRequest { Username = "operator", Password = " op pass ", IsEnabled = true, RoleCodes = [] }, "admin"));
        Assert.NotNull(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("operator", " op pass ", null)));

        await host.RunAsync<PlatformUserAdminService>(users => users.ResetPasswordAsync(created.Id, " reset pass ", "admin"));
        Assert.NotNull(await host.RunAsync<PlatformAuthService, LoginResultDto?>(auth => auth.LoginAsync("operator", " reset pass ", null)));
    }
}
