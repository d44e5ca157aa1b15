/*
 * Sets LastPushedSipLineIndex to 1 for terminals that hold a fingerprint but no recorded line, and
 * returns true if any terminal changed.
 */
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>旧版只有布尔指纹时迁移线路轨迹。</summary>
public static class TerminalSipLineMigration
{
    public static bool Apply(AppConfig config)
    {
        var changed = false;
        foreach (var terminal in config.Terminals)
        {
            // Terminals without a fingerprint keep 0, so HasNeverSuccessfullyPushed still treats
            // them as never pushed.
            if (terminal.LastPushedSipLineIndex <= 0 && !string.IsNullOrEmpty(terminal.SipConfigFingerprint))
            {
                terminal.LastPushedSipLineIndex = 1;
                changed = true;
            }
        }

        return changed;
    }
}
