/*
 * Console notice kinds for a schedule slot: started, blocked, or failed.
 */
namespace AllaDor.Core.Services;

/// <summary>计划通知类型（控制台提示）。</summary>
public enum ScheduleNotificationKind
{
    Triggered,
    Skipped,
    Failed
}
