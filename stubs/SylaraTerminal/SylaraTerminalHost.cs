// Stand-in for a Sylara terminal: the HTTP JSON API (POST /api/device incl. stoptask/stopalltask/synctime, /api/config, /api/device_info, /api/upgrade;
// with and without trailing slash; HTTP Basic auth) and the stored config values.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SylaraTerminal;

public sealed partial class SylaraTerminalHost : IAsyncDisposable
{
    private readonly TerminalOptions _options;
    private readonly Action<string> _log;
    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _loops = [];
    private readonly Dictionary<string, string> _config = new(StringComparer.Ordinal);
    private string _user;
    private string _password;

    public SylaraTerminalHost(TerminalOptions options, Action<string>? log = null)
    {
        _options = options;
        _log = log ?? (_ => { });
        _user = options.User;
        _password = options.Password;
        ResetConfig();
        _http.Prefixes.Add($"http://{options.Ip}:{options.HttpPort}/");
    }

    public int RebootCount { get; private set; }

    /// <summary>收到的停止任务/校时指令（stoptask、stopalltask、synctime=时间）。</summary>
    public IReadOnlyList<string> TaskCommands
    {
        get { lock (_taskCommands) return _taskCommands.ToList(); }
    }

    private readonly List<string> _taskCommands = [];

    /// <summary>当前保存的配置值（快照）。</summary>
    public IReadOnlyDictionary<string, string> Config
    {
        get { lock (_config) return new Dictionary<string, string>(_config); }
    }

    public void Start()
    {
        _http.Start();
        _loops.Add(Task.Run(HttpLoopAsync));
        StartDiscovery();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _http.Close();
        CloseDiscovery();
        await Task.WhenAll(_loops.Select(t => t.ContinueWith(_ => { }))).ConfigureAwait(false);
    }

    private void ResetConfig()
    {
        lock (_config)
        {
            _config.Clear();
            _config["net.dhcp.Enabled"] = "1";
            _config["phone.volume.HandFreeVol"] = "5";
        }
    }

    private async Task HttpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested || !_http.IsListening)
            {
                return;
            }

            _ = Task.Run(() => HandleHttpAsync(context));
        }
    }

    private async Task HandleHttpAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = (context.Request.Url?.AbsolutePath ?? "/").TrimEnd('/');
            if (!IsAuthorized(context.Request.Headers["Authorization"]))
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"Sylara\"");
                await WriteAsync(response, 401, "{\"code\":\"401\",\"msg\":\"unauthorized\"}").ConfigureAwait(false);
                return;
            }

            if (path == "/api/upgrade")
            {
                var size = await DrainAsync(context.Request.InputStream).ConfigureAwait(false);
                _log($"upgrade image received bytes={size}");
                await WriteAsync(response, 200, Reply("upgrade", "set").ToJsonString()).ConfigureAwait(false);
                return;
            }

            JsonNode? request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                request = JsonNode.Parse(await reader.ReadToEndAsync().ConfigureAwait(false));
            }

            var cmd = request?["type"]?["cmd"]?.GetValue<string>() ?? string.Empty;
            JsonObject? reply = path switch
            {
                "/api/device" => HandleDevice(cmd, request?["time"]?.ToString()),
                "/api/config" => HandleConfig(cmd, request?["config"] as JsonObject),
                "/api/device_info" => Reply("device_info", cmd, "info", Info(request?["info"] as JsonObject)),
                _ => null
            };
            await WriteAsync(response, reply is null ? 404 : 200, reply?.ToJsonString() ?? "{\"code\":\"404\"}").ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            await WriteAsync(response, 400, "{\"code\":\"400\"}").ConfigureAwait(false);
        }
        catch (HttpListenerException)
        {
        }
    }

    private bool IsAuthorized(string? header)
    {
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            return pair == $"{_user}:{_password}";
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private JsonObject? HandleDevice(string cmd, string? time)
    {
        switch (cmd)
        {
            case "stoptask" or "stopalltask" or "synctime":
                lock (_taskCommands) _taskCommands.Add(cmd == "synctime" ? $"synctime={time}" : cmd);
                _log($"{cmd} requested {time}");
                break;
            case "reboot":
                RebootCount++;
                _log("reboot requested");
                break;
            case "reset":
                ResetConfig();
                _user = _options.User;
                _password = _options.Password;
                _log("factory reset requested");
                break;
            default:
                return new JsonObject { ["code"] = "400", ["type"] = new JsonObject { ["item"] = cmd } };
        }

        return Reply(cmd, null);
    }

    private JsonObject? HandleConfig(string cmd, JsonObject? items)
    {
        items ??= new JsonObject();
        if (cmd == "set")
        {
            lock (_config)
            {
                foreach (var (key, value) in items)
                {
                    var text = value?.ToString() ?? string.Empty;
                    if (key == "web.account.Password")
                    {
                        _password = text;
                    }
                    else if (key == "web.account.UserName")
                    {
                        _user = text.Length > 0 ? text : _user;
                    }
                    else
                    {
                        _config[key] = text;
                    }
                }
            }

            _log("config set " + string.Join(", ", items.Select(p => p.Key)));
            return Reply("config", "set");
        }

        if (cmd != "get")
        {
            return null;
        }

        var data = new JsonObject();
        lock (_config)
        {
            foreach (var (key, value) in _config)
            {
                if (items.Any(p => p.Key.EndsWith('.') ? key.StartsWith(p.Key, StringComparison.Ordinal) : key == p.Key))
                {
                    data[key] = value;
                }
            }
        }

        return Reply("config", "get", "data", data);
    }

    /// <summary>device_info / 发现应答共用的 info 字段；requested 为空时返回全部。</summary>
    private JsonObject Info(JsonObject? requested)
    {
        string Cfg(string key, string fallback)
        {
            lock (_config) return _config.TryGetValue(key, out var v) && v.Length > 0 ? v : fallback;
        }

        var isStatic = Cfg("net.dhcp.Enabled", "1") == "0";
        var all = new Dictionary<string, string>
        {
            ["info.net.NetworkType"] = isStatic ? "Static" : "DHCP",
            ["info.net.IPAddress"] = isStatic ? Cfg("net.static.IP", _options.Ip) : _options.Ip,
            ["info.net.SubnetMask"] = Cfg("net.static.SubnetMask", "255.255.255.0"),
            ["info.net.Gateway"] = Cfg("net.static.Gateway", string.Empty),
            ["info.net.DNS1"] = Cfg("net.static.PrimaryDNS", string.Empty),
            ["info.net.DNS2"] = Cfg("net.static.SecondaryDNS", string.Empty),
            ["info.net.MAC"] = _options.EffectiveMac,
            ["info.sys.Model"] = _options.Model,
            ["info.sys.Version"] = _options.Version
        };
        var info = new JsonObject();
        foreach (var (key, value) in all)
        {
            if (requested is null || requested.Count == 0 || requested.ContainsKey(key))
            {
                info[key] = value;
            }
        }

        return info;
    }

    private static JsonObject Reply(string item, string? cmd, string? bodyName = null, JsonNode? body = null)
    {
        var type = new JsonObject { ["item"] = item };
        if (cmd is not null)
        {
            type["cmd"] = cmd;
        }

        var reply = new JsonObject { ["code"] = "200", ["type"] = type };
        if (bodyName is not null)
        {
            reply[bodyName] = body;
        }

        return reply;
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, string json)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
        }
    }

    private static async Task<long> DrainAsync(Stream stream)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            total += read;
        }

        return total;
    }
}
