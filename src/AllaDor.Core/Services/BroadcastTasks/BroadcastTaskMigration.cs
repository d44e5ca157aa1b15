/*
 * Folds two legacy configuration shapes into task rows of category "scheduled", editing
 * AppState.Config in place. One method copies stand-alone schedule plans into BroadcastTasks. The
 * other re-categorises music tasks in "scheduled" mode through BroadcastTaskService.Update. Both
 * methods return true only when something changed.
 */
using AllaDor.Contracts.Logging;

namespace AllaDor.Core.Services.BroadcastTasks;

/// <summary>旧配置迁移：独立计划表与「定时模式」音乐任务并入定时任务行（category=scheduled）。</summary>
public static class BroadcastTaskMigration
{
    public static bool MigrateLegacySchedules(AppState appState)
    {
        var legacy = appState.Config.Schedules;
        // A null or empty legacy list means there is nothing to migrate, so the method returns
        // false without logging.
        if (legacy is not { Count: > 0 })
            return false;

        var tasks = appState.Config.BroadcastTasks;
        // A plan whose Id already exists as a task row is skipped, so a rerun or a partly migrated
        // config does not duplicate rows. The logged count is legacy.Count, so it includes skipped
        // plans.
        foreach (var plan in legacy.Where(p => tasks.All(t => t.Id != p.Id)))
        {
            tasks.Add(BroadcastTaskScheduleMapper.FromSchedulePlan(plan));
        }

        RenlelinFileLog.Info("Broadcast.Task", $"旧计划已迁移为定时任务 count={legacy.Count}");
        // Clearing after the copy makes the next call return false at the count check.
        legacy.Clear();
        return true;
    }

    public static bool MigrateMusicTasksToScheduled(AppState appState, BroadcastTaskService tasks)
    {
        var migrated = false;
        // Iterates a snapshot, so the loop does not depend on whether Update alters the task list.
        foreach (var task in appState.Config.BroadcastTasks.ToArray())
        {
            if (!string.Equals(task.Category, "music", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(task.Mode, "scheduled", StringComparison.OrdinalIgnoreCase))
                continue;

            // The category is changed on the live row before Update, so the service sees it as a
            // scheduled task.
            task.Category = "scheduled";
            try
            {
                // The |= keeps the result true once any single update has succeeded.
                migrated |= tasks.Update(task);
            }
            catch (ArgumentException ex)
            {
                // When Update rejects the row, the category is put back so the row stays a music
                // task rather than being left half-migrated.
                task.Category = "music";
                RenlelinFileLog.Warn("Broadcast.Task", $"音乐任务迁移失败 task={task.Id}：{ex.Message}");
            }
        }

        return migrated;
    }
}
