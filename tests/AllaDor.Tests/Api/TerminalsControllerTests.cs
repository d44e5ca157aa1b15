/*
 * Adds a terminal at an address where no device answers and checks three outcomes. Creation still
 * succeeds and stores it offline. A volume change is saved, but the message reports that sending
 * it to the device failed. The hand-free volume call fails outright with 400 and a
 * connection-failure message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AllaDor.Api.Services;
using AllaDor.Tests.Device;
using Microsoft.Extensions.DependencyInjection;

namespace AllaDor.Tests.Api;

/// <summary>终端台账（TerminalsController 配置部分）：不应答的设备。</summary>
[Collection(SylaraTerminalFixture.Collection)]
public sealed class TerminalsControllerTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task Create_OfADeviceThatDoesNotAnswer_SavesIt_AndVolumeReportsTheDeviceFailure()
    {
        var client = await host.AuthorizedClientAsync();

        var created = await client.PostAsJsonAsync("/api/terminals", new { name = "关机终端", ipAddress = "127.0.0.60" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetString();
        var listed = host.Services.GetRequiredService<ConfigPersistence>().Config.Terminals.Single(t => t.Id == id);
        Assert.False(listed.Online);

        var volume = await client.PutAsJsonAsync($"/api/terminals/{id}/volume", new { volume = 50 });
        Assert.Equal(HttpStatusCode.OK, volume.StatusCode);
        Assert.StartsWith("音量已保存，设备下发失败：", (await volume.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // listed is the live object held by ConfigPersistence, so its Volume of 50 proves the
        // in-memory config changed even though the device call failed.
        Assert.Equal(50, listed.Volume);

        var handFree = await client.PutAsJsonAsync($"/api/terminals/{id}/handfree-volume", new { level = 5 });
        Assert.Equal(HttpStatusCode.BadRequest, handFree.StatusCode);
        Assert.StartsWith("设备连接失败：", (await handFree.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }
}
