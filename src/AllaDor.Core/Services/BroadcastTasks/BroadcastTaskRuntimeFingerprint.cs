/*
 * Builds a stable text key for which tasks are live. It keeps only tasks whose resolved status is
 * running or preempted, sorts them by id with ordinal order, and joins them with a bar. For
 * example, b:running, a:preempted and c:idle give "a:preempted|b:running".
 */
namespace AllaDor.Core.Services.BroadcastTasks;

using AllaDor.Contracts.Models;

internal static class BroadcastTaskRuntimeFingerprint
{
    public static string Build(IEnumerable<BroadcastTaskRecord> tasks, Func<string, string, string> resolveStatus) =>
        string.Join(
            "|",
            tasks
                .Select(task => (task.Id, Status: resolveStatus(task.Id, task.Status)))
                .Where(pair => pair.Status is "running" or "preempted")
                .OrderBy(pair => pair.Id, StringComparer.Ordinal)
                .Select(pair => $"{pair.Id}:{pair.Status}"));
}
