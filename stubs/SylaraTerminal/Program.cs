// Stand-in for a Sylara terminal: runs one terminal on --ip until Ctrl+C / SIGTERM.
namespace SylaraTerminal;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var options = TerminalOptions.Parse(args);
        await using var terminal = new SylaraTerminalHost(options, Console.WriteLine);
        terminal.Start();
        Console.WriteLine($"Sylara stand-in {options.Model} mac={options.EffectiveMac} on {options.Ip} " +
                          $"http={options.HttpPort} sip={options.SipPort} discovery={options.DiscoveryPort}");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }
}
