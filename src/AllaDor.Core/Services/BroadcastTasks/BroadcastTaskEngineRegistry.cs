/*
 * Maps a task record to an engine id from its Category and, for emergencies, its EmergencyType.
 * Capabilities are derived from the same mapping, so a task's engine and its capabilities always
 * agree.
 */
using AllaDor.Contracts.BroadcastTasks;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>按任务类型解析引擎（任务 × 终端 × 设备矩阵的唯一入口）。</summary>
internal static class BroadcastTaskEngineRegistry
{
    public static BroadcastTaskEngineId ResolveEngine(BroadcastTaskRecord task)
    {
        // Emergency is matched case-insensitively on the untrimmed category; EmergencyType "Shout"
        // gives EmergencyShout, and any other value, including null, gives EmergencyMusic.
        if (string.Equals(task.Category, "emergency", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(task.EmergencyType, "shout", StringComparison.OrdinalIgnoreCase)
                ? BroadcastTaskEngineId.EmergencyShout
                : BroadcastTaskEngineId.EmergencyMusic;
        }

        // Other categories are trimmed and lower-cased first, so " Scheduled " maps to Schedule;
        // any unlisted category falls back to Music.
        return task.Category.Trim().ToLowerInvariant() switch
        {
            "scheduled" => BroadcastTaskEngineId.Schedule,
            "music" => BroadcastTaskEngineId.Music,
            "shout" => BroadcastTaskEngineId.Shout,
            "local" => BroadcastTaskEngineId.Local,
            _ => BroadcastTaskEngineId.Music
        };
    }

    public static BroadcastEngineCapabilities CapabilitiesFor(BroadcastTaskRecord task)
        => BroadcastEngineCapabilities.For(ResolveEngine(task));
}
