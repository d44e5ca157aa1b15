/*
 * Appends timestamped lines to one log file per local calendar day and optionally echoes them to
 * the console. Configure sets the directory and switches under the same lock Write uses, so each
 * line is checked and written as one step. Before Configure runs, lines are dropped, because
 * console output is off and no directory is set. IO and access errors while appending are
 * swallowed, so those failures never reach callers.
 */
namespace AllaDor.Contracts.Logging;

/// <summary>
/// 应用文件日志：按天写入 <c>renlelin-yyyyMMdd.log</c>，可同时输出到控制台。
/// Detail 为诊断级（includeTrace 时写文件；控制台精简模式下不输出）。
/// </summary>
public static class RenlelinFileLog
{
    private static readonly object Sync = new();
    private static string? _directory;
    private static bool _enableConsole;
    /// <summary>
    /// Trace lines go to file by default; Configure can turn them off.
    /// </summary>
    private static bool _includeTrace = true;
    private static bool _consoleSummaryMode;

    /// <summary>当前日志文件完整路径；未配置时为空串。</summary>
    public static string LogPath =>
        _directory is null ? string.Empty : Path.Combine(_directory, $"renlelin-{DateTime.Now:yyyyMMdd}.log");

    public static void Configure(
        string logDirectory,
        bool enableConsole = true,
        bool includeTrace = true,
        bool consoleSummaryMode = false)
    {
        // Resolved and created outside the lock; a bad path or failed create throws here before
        // any setting changes.
        var full = Path.GetFullPath(logDirectory);
        Directory.CreateDirectory(full);
        lock (Sync)
        {
            _directory = full;
            _enableConsole = enableConsole;
            _includeTrace = includeTrace;
            _consoleSummaryMode = consoleSummaryMode;
        }
    }

    public static void Info(string category, string message) => Write("INFO", category, message, trace: false);

    public static void Warn(string category, string message) => Write("WARN", category, message, trace: false);

    public static void Detail(string category, string message) => Write("DETAIL", category, message, trace: true);

    private static void Write(string level, string category, string message, bool trace)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}";
        lock (Sync)
        {
            // Console gets every line unless summary mode is on, which drops Detail lines; for
            // example a Detail line with consoleSummaryMode and includeTrace both true goes to
            // file only.
            if (_enableConsole && !(trace && _consoleSummaryMode))
                Console.WriteLine(line);

            // File output needs a configured directory, and Detail lines also need includeTrace.
            if (_directory is null || (trace && !_includeTrace))
                return;

            try
            {
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
