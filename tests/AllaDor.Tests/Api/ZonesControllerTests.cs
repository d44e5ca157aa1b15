/*
 * Builds a small zone tree through the API: a root, two children from one batch call, and t1
 * assigned to the first child, which is then renamed. It checks the flattened list and then gives
 * that child a multicast group. The second test checks that a missing parent is refused with 400.
 * DataAsync asserts success, putting the body in the failure message, and unwraps the data
 * envelope.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AllaDor.Api.Services;
using AllaDor.Tests.Device;
using Microsoft.Extensions.DependencyInjection;

namespace AllaDor.Tests.Api;

/// <summary>分区管理（ZonesController）：目录树、终端归属、分区组播组。</summary>
[Collection(SylaraTerminalFixture.Collection)]
public sealed class ZonesControllerTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task CreateZoneAndChildren_AssignTerminal_ListShowsTheTree_AndMulticastGoesToTheZoneChannel()
    {
        var client = await host.AuthorizedClientAsync();
        // An empty parentId creates a top-level zone.
        var rootId = (await DataAsync(await client.PostAsJsonAsync("/api/zones", new { name = "教学楼", parentId = "" }))).GetProperty("id").GetString();
        var floors = await DataAsync(await client.PostAsJsonAsync("/api/zones/batch", new { names = new[] { "一层", "二层" }, parentId = rootId }));
        var floorId = floors[0].GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/api/zones/{floorId}/terminals", new { terminalIds = new[] { "t1" } })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/zones/{floorId}/rename", new { name = "首层" })).StatusCode);

        var rows = (await client.GetFromJsonAsync<JsonElement>("/api/zones")).GetProperty("data").EnumerateArray()
            .Select(r => (r.GetProperty("name").GetString(), r.GetProperty("depth").GetInt32(), r.GetProperty("countText").GetString()));
        // The list is flattened parent first with depth, and children keep their creation order.
        // The root reports 0 terminals because only directly assigned terminals are counted; its
        // children appear only as a count of 2.
        Assert.Equal([("教学楼", 0, "0 台 · 2 个子区"), ("首层", 1, "1 台"), ("二层", 1, "0 台")], rows);

        var channel = await DataAsync(await client.PutAsJsonAsync($"/api/zones/{floorId}/multicast", new { multicastHost = "239.5.5.5", multicastPort = 6000 }));
        var zone = host.Services.GetRequiredService<ConfigPersistence>().Config.Zones.Single(z => z.Id == floorId);
        // The returned channel id must equal the zone's MulticastChannelId, so one PUT both stores
        // the group and links it to the zone.
        Assert.Equal((zone.MulticastChannelId, "239.5.5.5", 6000), (channel.GetProperty("id").GetString(), channel.GetProperty("host").GetString(), channel.GetProperty("port").GetInt32()));
    }

    [Fact]
    public async Task CreateUnderUnknownParent_IsRefused()
    {
        var client = await host.AuthorizedClientAsync();
        var reply = await client.PostAsJsonAsync("/api/zones", new { name = "操场", parentId = "missing" });
        Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
        Assert.Equal("上级分区不存在。", (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
    }

    private static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(response.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("data");
    }
}
