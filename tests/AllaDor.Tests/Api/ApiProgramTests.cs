/*
 * Runs the real API program in-process against a throwaway content root seeded with a legacy JSON
 * config. The tests check login and bearer-token protection, the one-time import of that JSON into
 * the document store, an application host disposed before it loads its config, and browser PCM
 * shouted over a WebSocket into a SIP call to a loopback terminal. ApiHost is shared by every test
 * class that takes it as a class fixture. Those classes log in through LoginAsync or
 * AuthorizedClientAsync. The host is only built on the first CreateClient, Server or Services
 * access, so the constructor has to write the seed file before that.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AllaDor.Api.Hosting;
using AllaDor.Infrastructure.Persistence;
using AllaDor.Tests.Device;
using AllaDor.Tests.Sip;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SIPSorcery.Net;
using SIPSorcery.SIP;

namespace AllaDor.Tests.Api;

/// <summary>程序自身（测试宿主）：内容根为临时目录，旧版 JSON 里一台 127.0.0.1 终端，内置 SIP 服务器关闭。</summary>
public sealed class ApiHost : WebApplicationFactory<Program>
{
    private const string LegacyConfig = """
        {"terminals":[{"id":"t1","name":"门厅","ipAddress":"127.0.0.1","sipExtension":"2001","sipPassword":"pw","online":true}],
         "sipServer":{"useBuiltInServer":false}}
        """;

    /// <summary>
    /// Each fixture instance gets its own temporary directory, so separate fixtures never share a
    /// Data folder; Dispose deletes it.
    /// </summary>
    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("allador-api-").FullName;

    public ApiHost()
    {
        Directory.CreateDirectory(Path.Combine(ContentRoot, "Data"));
        // The file must exist before the host is built; the import test later expects it renamed
        // with a .migrated.bak suffix.
        File.WriteAllText(Path.Combine(ContentRoot, "Data", "renlelin.json"), LegacyConfig);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(ContentRoot);

    protected override IHost CreateHost(IHostBuilder builder) => new StoppedByItsEntryPoint(base.CreateHost(builder));

    public async Task<string> LoginAsync()
    {
        // Every call posts a new login, so each caller gets its own token. A failed login throws
        // from EnsureSuccessStatusCode instead of returning an empty token, and the token is read
        // from data.accessToken in the response envelope.
        var response = await CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "admin123" });
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return body.RootElement.GetProperty("data").GetProperty("accessToken").GetString()!;
    }

    public async Task<HttpClient> AuthorizedClientAsync()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await LoginAsync());
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The base dispose stops the host first, so the directory is only deleted once nothing is
        // still writing into it.
        base.Dispose(disposing);
        if (Directory.Exists(ContentRoot))
            Directory.Delete(ContentRoot, true);
    }

    /// <summary>
    /// 程序入口的 app.Run() 在停止请求后自己停止并释放宿主；工厂释放时若再调一次 StopAsync，托管服务会被停两次，
    /// 第二次保存配置时服务容器可能已被入口释放。故这里只请求停止，并等入口那一次停完。
    /// </summary>
    private sealed class StoppedByItsEntryPoint(IHost host) : IHost
    {
        public IServiceProvider Services => host.Services;

        public Task StartAsync(CancellationToken cancellationToken = default) => host.StartAsync(cancellationToken);

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            var stopped = new TaskCompletionSource();
            // Registering before StopApplication means the completion is not missed if the
            // application stops at once. TrySetResult keeps a second signal from throwing.
            lifetime.ApplicationStopped.Register(() => stopped.TrySetResult());
            lifetime.StopApplication();
            return stopped.Task;
        }

        public void Dispose() => host.Dispose();
    }
}

/// <summary>终端 SIP 端口 127.0.0.1:5060 与设备发现测试共用，故同属替身终端测试组（串行）。</summary>
[Collection(SylaraTerminalFixture.Collection)]
public sealed class ApiProgramTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task SeededAdminLogsIn_AndProtectedEndpointNeedsTheToken()
    {
        var client = host.CreateClient();
        // Both a missing token and a wrong password must give 401, not a 200 with a failure body.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/dashboard")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "wrong" })).StatusCode);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await host.LoginAsync());
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin", me.GetProperty("data").GetProperty("username").GetString());
    }

    [Fact]
    public async Task LegacyJsonConfig_IsImportedIntoTheDatabaseOnceAndMigrated()
    {
        var client = await host.AuthorizedClientAsync();
        var terminals = await client.GetFromJsonAsync<JsonElement>("/api/terminals");
        Assert.Equal("门厅", terminals.GetProperty("data")[0].GetProperty("name").GetString());

        // Reading the store directly proves the terminal was persisted exactly once and that
        // migration added a multicast channel with id "default".
        var stored = host.Services.GetRequiredService<IAppConfigDocumentStore>().Load();
        Assert.Equal("t1", Assert.Single(stored.Terminals).Id);
        Assert.Contains(stored.MulticastChannels, channel => channel.Id == "default");
        Assert.True(File.Exists(Path.Combine(host.ContentRoot, "Data", "renlelin.json.migrated.bak")));
    }

    [Fact]
    public void AppHostDisposedBeforeItsConfigIsLoaded_LeavesThePersistedConfigFile()
    {
        var path = Path.Combine(host.ContentRoot, "Data", "early-stop.json");
        // Writes a config at a fresh path and disposes the host right after Initialize, before any
        // load. The file must come back byte-for-byte unchanged, so an early dispose must not save
        // an empty config over it.
        File.WriteAllText(path, "{\"terminals\":[{\"id\":\"t9\"}]}");
        var appHost = new RenlelinApplicationHost();
        appHost.Initialize(path, () => { });
        appHost.Dispose();
        Assert.Equal("{\"terminals\":[{\"id\":\"t9\"}]}", File.ReadAllText(path));
        // A host that was never initialized must also dispose without throwing.
        new RenlelinApplicationHost().Dispose();
    }

    [Fact]
    public async Task WebShout_StreamsBrowserPcmIntoTheTerminalTalkCall()
    {
        var transport = new SIPTransport();
        transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 5060)));
        var packets = new ConcurrentQueue<RTPPacket>();
        var terminal = SipTestPeer.AnsweringTerminal(transport, packets);

        var socket = await host.Server.CreateWebSocketClient()
            .ConnectAsync(new Uri($"ws://localhost/api/shout/ws?access_token={await host.LoginAsync()}"), CancellationToken.None);
        // The first text frame names the target terminals and a label. The server must answer with
        // a text reply containing "started" once the call to t1 is up.
        await socket.SendAsync(Encoding.UTF8.GetBytes("""{"terminalIds":["t1"],"label":"测试喊话"}"""),
            WebSocketMessageType.Text, true, CancellationToken.None);
        var reply = new byte[1024];
        var received = await socket.ReceiveAsync(reply, CancellationToken.None);
        Assert.Contains("\"started\"", Encoding.UTF8.GetString(reply, 0, received.Count));
        Assert.True(terminal.IsCallActive);

        // 4000 samples (160 × 25) of a sine that repeats every 20 samples (i·π/10 reaches 2π at i
        // = 20), peaking at ±8000. BitConverter writes each sample as two bytes, giving 8000
        // bytes.
        var tone = Enumerable.Range(0, 160 * 25).SelectMany(i => BitConverter.GetBytes((short)(Math.Sin(i * Math.PI / 10) * 8000))).ToArray();
        await socket.SendAsync(tone, WebSocketMessageType.Binary, true, CancellationToken.None);
        // In G.711 μ-law, 0xFF and 0x7F are the two encodings of zero. Counting only packets with
        // some other byte skips silence and waits for 20 packets that carry the tone.
        await SipTestPeer.WaitUntil(() => packets.Count(p => p.Payload.Any(b => b is not (0xFF or 0x7F))) >= 20);
        // Payload type 0 is PCMU, so every packet sent to the terminal must be μ-law.
        Assert.All(packets, p => Assert.Equal(0, p.Header.PayloadType));

        // Closing the socket must end the SIP call; the test waits for that before shutting the
        // transport down.
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        await SipTestPeer.WaitUntil(() => !terminal.IsCallActive);
        transport.Shutdown();
    }
}
