/*
 * Holds schedule notifications in a bounded FIFO queue. Push adds to it and Drain empties it, both
 * under the same lock. Each entry gets a new GUID in "N" format and a round-trip UTC timestamp
 * string.
 */
namespace AllaDor.Core.Services;

/// <summary>
/// 计划通知条目。
/// </summary>
public readonly record struct ScheduleNotification(
    string Id,
    ScheduleNotificationKind Kind,
    string Message,
    string CreatedAtUtc);

/// <summary>
/// 线程安全的 FIFO 缓冲。通过 <see cref="Drain"/> 一次性取走并清空，
/// 容量上限防止长时间未取走时内存无限增长。
/// </summary>
public sealed class ScheduleNotificationBuffer
{
    /// <summary>
    /// When the queue is full, the oldest entry is dropped; the 33rd push without a drain discards
    /// the first.
    /// </summary>
    private const int MaxPending = 32;
    private readonly object _sync = new();
    private readonly Queue<ScheduleNotification> _pending = new();

    public void Push(ScheduleNotificationKind kind, string message)
    {
        // Blank messages are discarded silently and never get an Id.
        if (string.IsNullOrWhiteSpace(message))
            return;

        var item = new ScheduleNotification(
            Id: Guid.NewGuid().ToString("N"),
            Kind: kind,
            Message: message.Trim(),
            CreatedAtUtc: DateTime.UtcNow.ToString("O"));

        lock (_sync)
        {
            while (_pending.Count >= MaxPending)
                _pending.Dequeue();

            _pending.Enqueue(item);
        }
    }

    /// <summary>取出当前全部通知并清空（顺序：先到先出）。</summary>
    public IReadOnlyList<ScheduleNotification> Drain()
    {
        lock (_sync)
        {
            if (_pending.Count == 0)
                return Array.Empty<ScheduleNotification>();

            // The caller gets a copy, so later pushes do not affect the returned list.
            var snapshot = _pending.ToList();
            _pending.Clear();
            return snapshot;
        }
    }
}
