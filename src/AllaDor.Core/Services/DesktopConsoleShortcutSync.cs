/*
 * Rewrites the host part of URL= lines in desktop .url files matching the pattern, in both the
 * current user's and the all-users desktop, to the given IP. It returns true if at least one file
 * was rewritten. A failure while listing folders aborts with false. A failure on a single file is
 * logged and skipped.
 */
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Network;

namespace AllaDor.Core.Services;

/// <summary>把桌面上 RENLELIN 控制台 Internet 快捷方式（*.url）的主机改为业务网卡地址。</summary>
public sealed class DesktopConsoleShortcutSync : IDesktopConsoleShortcutSync
{
    private const string ShortcutPattern = "RENLELIN*.url";

    public bool TrySyncToLocalIp(string ip)
    {
        var updated = false;
        // GetFolderPath returns an empty string for an unavailable folder, so such entries are
        // filtered out. The case-insensitive Distinct avoids scanning the same folder twice.
        var folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            }
            .Where(f => f.Length > 0 && Directory.Exists(f))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        string[] files;
        try
        {
            files = folders.SelectMany(f => Directory.EnumerateFiles(f, ShortcutPattern)).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RenlelinFileLog.Warn("Network", $"Desktop shortcut sync failed: {ex.Message}");
            return false;
        }

        foreach (var file in files)
        {
            try
            {
                var lines = File.ReadAllLines(file);
                var changed = false;
                for (var i = 0; i < lines.Length; i++)
                {
                    // Lines are left alone when they are not URL= lines, do not parse as an
                    // absolute URI, or already point at the IP.
                    if (!lines[i].StartsWith("URL=", StringComparison.OrdinalIgnoreCase)
                        || !Uri.TryCreate(lines[i][4..].Trim(), UriKind.Absolute, out var uri)
                        || string.Equals(uri.Host, ip, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // UriBuilder keeps scheme, port, path and query and swaps only the host. The
                    // line is written in Uri's normalised form, so a bare host gains a trailing
                    // slash.
                    lines[i] = "URL=" + new UriBuilder(uri) { Host = ip }.Uri;
                    changed = true;
                }

                // Unchanged files are not rewritten, so their timestamps stay as they were.
                if (!changed)
                    continue;
                File.WriteAllLines(file, lines);
                updated = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                RenlelinFileLog.Warn("Network", $"Desktop shortcut sync failed {file}: {ex.Message}");
            }
        }

        return updated;
    }
}
