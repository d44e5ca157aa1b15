// Stand-in for the MediaMTX server process: serves the control API and WHEP on one port until Ctrl+C.
// Usage: dotnet run --project stubs/MediaMtx -- [port]   (default 8889; point both TerminalLivePreview URLs at it)
using MediaMtx.StandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8889;
using var server = new MediaMtxStandIn(port);
Console.WriteLine($"MediaMTX stand-in listening on {server.BaseUrl}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
