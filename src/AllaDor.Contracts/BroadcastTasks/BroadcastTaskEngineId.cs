/*
 * Identifies which engine runs a broadcast task.
 */
namespace AllaDor.Contracts.BroadcastTasks;

/// <summary>任务执行引擎。</summary>
public enum BroadcastTaskEngineId
{
    Schedule,
    Music,
    Shout,
    Local,
    EmergencyShout,
    EmergencyMusic
}
