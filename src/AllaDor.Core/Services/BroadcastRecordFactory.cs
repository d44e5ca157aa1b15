/*
 * Builds playback history rows and the short trigger and result codes stored in them. Tasks,
 * schedule plans and shouts each copy their own fields. Plan rows are always category "scheduled"
 * with trigger "schedule" and the default priority, and shout rows carry no source.
 */
using AllaDor.Contracts.Models;
using AllaDor.Contracts.Playback;

namespace AllaDor.Core.Services;

public static class BroadcastRecordFactory
{
    public static string TriggerForTask(BroadcastTaskRecord task, bool scheduled = false)
    {
        // The scheduled flag overrides the category, so an emergency task started by the schedule
        // is logged as "schedule".
        if (scheduled)
            return "schedule";

        // Category is matched case-insensitively, so "Emergency" gives "emergency"; any unlisted
        // value is logged as "manual".
        return task.Category.ToLowerInvariant() switch
        {
            "emergency" => "emergency",
            "local" => "local",
            "shout" => "shout",
            _ => "manual"
        };
    }

    public static string ResultOf(BroadcastStartResult result)
    {
        if (result.Started)
            return "running";
        // A start that did not begin is "denied" when it was rejected, otherwise "failed".
        return result.Rejected ? "denied" : "failed";
    }

    public static BroadcastPlaybackRecord FromTask(
        BroadcastTaskRecord task,
        string trigger,
        string result,
        string? sourceName = null,
        string? message = null)
    {
        // The row stores only the number of target terminals, not their ids.
        return new BroadcastPlaybackRecord
        {
            TaskId = task.Id,
            TaskName = task.Name,
            Category = task.Category,
            Trigger = trigger,
            SourceId = task.SourceId,
            SourceName = sourceName,
            TerminalCount = task.TerminalIds.Count,
            Priority = task.Priority,
            Result = result,
            Message = message
        };
    }

    public static BroadcastPlaybackRecord FromPlan(
        SchedulePlan plan,
        string result,
        string sourceName,
        string message)
    {
        return new BroadcastPlaybackRecord
        {
            TaskId = plan.Id,
            TaskName = plan.Name,
            Category = "scheduled",
            Trigger = "schedule",
            SourceId = plan.SourceId,
            SourceName = sourceName,
            TerminalCount = plan.TerminalIds.Count,
            Priority = BroadcastPriorityPolicy.Default,
            Result = result,
            Message = message
        };
    }

    public static BroadcastPlaybackRecord FromShout(
        string taskId,
        string taskName,
        string category,
        string trigger,
        int terminalCount,
        int priority,
        string result,
        string? message = null)
    {
        // Blank shout names and categories fall back to defaults, while the trigger is passed
        // through unchanged.
        return new BroadcastPlaybackRecord
        {
            TaskId = taskId,
            TaskName = string.IsNullOrWhiteSpace(taskName) ? "实时喊话" : taskName,
            Category = string.IsNullOrWhiteSpace(category) ? "shout" : category,
            Trigger = trigger,
            TerminalCount = terminalCount,
            Priority = priority,
            Result = result,
            Message = message
        };
    }
}
