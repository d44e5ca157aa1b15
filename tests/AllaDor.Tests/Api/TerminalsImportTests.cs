/*
 * Uploads CSV and XLSX files to the terminal import endpoint and checks which rows are imported
 * and which are reported, then checks where imported terminals appear. That covers the first zone,
 * audio bindings, typed accounts, the export and the audit log. The constructor makes sure a zone
 * exists before each test. The XLSX test also points t1 at a terminal started by
 * SylaraTerminalFixture and checks that stop-task, stop-all-tasks and sync-time reach it and are
 * listed. ImportAsync posts the bytes as a multipart form with one field named file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using AllaDor.Api.Services;
using AllaDor.Contracts.Models;
using AllaDor.Infrastructure.Persistence;
using AllaDor.Tests.Device;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;

namespace AllaDor.Tests.Api;

/// <summary>终端台账（TerminalsController 仓储部分）：导入、导出、停止任务、校时与指令记录。</summary>
[Collection(SylaraTerminalFixture.Collection)]
public sealed class TerminalsImportTests : IClassFixture<ApiHost>
{
    /// <summary>
    /// Chinese column headings. The last four columns, audio name, trigger key, volume and account
    /// number, are what produce audio bindings and typed accounts.
    /// </summary>
    private const string Header = "设备ID,设备名称,设备IP,设备型号,MAC地址,固件版本,是否启用,账户名,密码,访问端口,音频名称,触发键,音量,账户编号";
    private readonly ApiHost _host;

    public TerminalsImportTests(ApiHost host)
    {
        _host = host;
        // xUnit builds this class once per test while the ApiHost fixture is shared, so the Count
        // check keeps the zones to a single added entry rather than one per test.
        host.Services.GetRequiredService<ConfigPersistence>().Run(cfg =>
        {
            if (cfg.Zones.Count == 0)
                cfg.Zones.Add(new Zone { Name = "一楼" });
        });
    }

    [Fact]
    public async Task ImportCsv_AddsNewTerminals_ReportsDuplicatesAndTemplateRow_AndExportListsThem()
    {
        var client = await _host.AuthorizedClientAsync();
        var csv = string.Join('\n', Header,
            "id,name,ipAddress,model,macAddress,firmwareVersion,isEnabled,username,password,httpPort,,,,",
            "T9,门厅二,127.0.0.1,A201,,,1,admin,admin,80,,,,",
            "C1,教室1,127.0.0.21,A201,,,1,admin,admin,80,上课铃,1,15,A5",
            "C2,教室3,127.0.0.21,A201,,,1,admin,admin,80,,,,",
            "C3,教室4,127.0.0.23,A201,,,1,admin,admin,80,,,,A7");

        var result = await ImportAsync(client, Encoding.UTF8.GetBytes(csv), "terminals.csv");

        Assert.Equal(HttpStatusCode.OK, result.Status);
        Assert.Equal(2, result.Body.GetProperty("importedCount").GetInt32());
        var errors = result.Body.GetProperty("errors").EnumerateArray().Select(e => e.GetString()).ToList();
        Assert.Equal(3, errors.Count);
        Assert.Contains(errors, e => e!.StartsWith("示例行"));
        Assert.Contains("IP 地址已存在: 127.0.0.1", errors);
        Assert.Contains("导入文件中 IP 地址重复: 127.0.0.21", errors);

        var stored = _host.Services.GetRequiredService<IAppConfigDocumentStore>().Load();
        var imported = stored.Terminals.Single(t => t.IpAddress == "127.0.0.21");
        // An imported terminal is expected in the first zone's TerminalIds.
        Assert.Contains(stored.Zones[0].TerminalIds, id => id == imported.Id);
        // Only C1 fills the audio columns, so exactly one binding is expected: audio name, volume
        // 15, account A5.
        Assert.Equal(("上课铃", 15, "A5"), stored.TerminalAudioBindings.Select(b => (b.AudioAssetId, b.Volume, b.AccountId)).Single());
        // Typed accounts come out in file order, each tied to the terminal of its row.
        Assert.Equal([("A5", imported.Id), ("A7", stored.Terminals.Single(t => t.IpAddress == "127.0.0.23").Id)],
            stored.TerminalTypedAccounts.Select(typed => (typed.Id, typed.TerminalId)));

        var export = await client.GetStringAsync("/api/terminals/export");
        Assert.Contains($"{imported.Id},教室1,127.0.0.21,A201", export);
        Assert.Contains("127.0.0.23", export);
        // The newest audit entries come first, so the export must precede the import.
        Assert.Equal(["Export", "Import"], _host.Services.GetRequiredService<IAppConfigDocumentStore>().Load().AuditLogs.Select(a => a.Action).Take(2));
    }

    [Fact]
    public async Task ImportXlsx_AddsTerminals_AndStopTaskStopAllSyncTimeReachTheTerminalAndAreListed()
    {
        var client = await _host.AuthorizedClientAsync();
        using var xlsx = new MemoryStream();
        xlsx.SaveAs(new[] { "X1|广场1|127.0.0.31", "X2|广场2|127.0.0.32" }.Select(row => row.Split('|')).Select(f => new Dictionary<string, object>
        {
            ["id"] = f[0], ["name"] = f[1], ["ipAddress"] = f[2], ["model"] = "A201", ["macAddress"] = "", ["firmwareVersion"] = "",
            ["isEnabled"] = "1", ["username"] = "admin", ["password"] = "admin", ["httpPort"] = "80"
        }));
        var import = await ImportAsync(client, xlsx.ToArray(), "terminals.xlsx");
        Assert.Equal(2, import.Body.GetProperty("importedCount").GetInt32());

        var (terminal, credentials) = SylaraTerminalFixture.Start("127.0.0.1", discoveryPorts: false);
        await using var _ = terminal;
        _host.Services.GetRequiredService<ConfigPersistence>().Run(cfg =>
        {
            var t1 = cfg.Terminals.Single(t => t.Id == "t1");
            (t1.HttpPort, t1.Password) = (credentials.HttpPort, "admin");
        });
        Assert.Equal("127.0.0.1", (await client.GetFromJsonAsync<JsonElement>("/api/terminals/t1")).GetProperty("ipAddress").GetString());
        foreach (var action in new[] { "stop-task", "stop-all-tasks", "sync-time" })
        {
            var reply = await client.PostAsync($"/api/terminals/t1/{action}", null);
            Assert.True((await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        }

        // The device must have received stoptask, stopalltask and then a synctime command whose
        // value starts with today's date.
        Assert.Equal(["stoptask", "stopalltask"], terminal.TaskCommands.Take(2));
        Assert.StartsWith($"synctime={DateTimeOffset.Now:yyyy-MM-dd}", terminal.TaskCommands[2]);
        var commands = await client.GetFromJsonAsync<JsonElement>("/api/terminals/t1/commands");
        // The command history lists the newest first, the reverse of the order sent.
        Assert.Equal(["synctime", "stopalltask", "stoptask"], commands.EnumerateArray().Select(c => c.GetProperty("command").GetString()));
        Assert.All(commands.EnumerateArray(), c => Assert.True(c.GetProperty("success").GetBoolean()));
    }

    [Fact]
    public async Task Import_RefusesUnsupportedType_CountOutside1To1000_DuplicateIds_AndFilesWithoutNewTerminals()
    {
        var client = await _host.AuthorizedClientAsync();
        // A .txt name is refused on its extension alone.
        Assert.Equal("仅支持 CSV 或 Excel 文件", (await ImportAsync(client, "a"u8.ToArray(), "terminals.txt")).Body.GetProperty("message").GetString());

        // 1002 rows, two over the limit, with distinct addresses: i / 250 gives the third octet
        // 0–4 and i % 250 + 1 gives 1–250. For example, i = 1001 becomes 127.1.4.2.
        var tooMany = string.Join('\n', Enumerable.Range(0, 1002).Select(i => $"N{i},n,127.1.{i / 250}.{i % 250 + 1}"));
        var refused = await ImportAsync(client, Encoding.UTF8.GetBytes("id,name,ipAddress\n" + tooMany), "many.csv");
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Equal("导入数量需在 1 到 1000 条之间", refused.Body.GetProperty("message").GetString());

        // When no row is new the request fails with 400, and the clash is still listed in errors.
        var onlyDuplicates = await ImportAsync(client, Encoding.UTF8.GetBytes("id,name,ipAddress\nD1,d,127.0.0.1"), "dup.csv");
        Assert.Equal(HttpStatusCode.BadRequest, onlyDuplicates.Status);
        Assert.Equal("IP 地址已存在: 127.0.0.1", onlyDuplicates.Body.GetProperty("errors")[0].GetString());

        // With a repeated id the first row is kept and the second is reported, so only e1 exists
        // at 127.0.0.41.
        var sameId = await ImportAsync(client, Encoding.UTF8.GetBytes("id,name,ipAddress\nE1,e1,127.0.0.41\nE1,e2,127.0.0.42"), "same-id.csv");
        Assert.Equal("终端编码已存在: E1", Assert.Single(sameId.Body.GetProperty("errors").EnumerateArray()).GetString());
        Assert.Equal(["e1"], _host.Services.GetRequiredService<ConfigPersistence>().Config.Terminals.Where(t => t.IpAddress == "127.0.0.41").Select(t => t.Name));

        // A fully repeated row still leaves only the first copy.
        var sameRow = await ImportAsync(client, Encoding.UTF8.GetBytes("id,name,ipAddress\nF1,f1,127.0.0.43\nF1,f2,127.0.0.43"), "same-row.csv");
        Assert.Equal(["f1"], _host.Services.GetRequiredService<ConfigPersistence>().Config.Terminals.Where(t => t.IpAddress == "127.0.0.43").Select(t => t.Name));
    }

    private static async Task<(HttpStatusCode Status, JsonElement Body)> ImportAsync(HttpClient client, byte[] content, string fileName)
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
        var response = await client.PostAsync("/api/terminals/import", form);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }
}
