using System.Diagnostics;
using AllaDor.Contracts.Logging;

namespace AllaDor.Media;

/// <summary>媒体路径时延探针：统计包间隔，每 intervalSec 秒写一行日志。</summary>
public sealed class MediaPathLatencyProbe(string category, string label, int intervalSec)
{
    private readonly object _sync = new();
    private long _windowStart, _last, _bytes;
    private int _packets;
    private double _sumGapMs, _maxGapMs;

    /// <summary>
    /// The first call only opens the window. Every later call adds its gap since the previous call,
    /// and because _last is never reset, the gap that crosses a window boundary counts too.
    /// </summary>
    public void RecordInterval(int byteCount)
    {
        var now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            if (_last != 0)
            {
                var gap = Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds;
                _sumGapMs += gap;
                _maxGapMs = Math.Max(_maxGapMs, gap);
            }
            else
            {
                _windowStart = now;
            }

            _last = now;
            _packets++;
            _bytes += byteCount;
            // A line is written on the first call at or after intervalSec seconds. With 20 ms
            // packets and intervalSec 2, that is about 100 packets per line.
            if (Stopwatch.GetElapsedTime(_windowStart, now).TotalSeconds < intervalSec)
                return;

            // _packets is at least 1 here, so the average never divides by zero.
            RenlelinFileLog.Detail(category,
                $"{label} packets={_packets} bytes={_bytes} avgGapMs={_sumGapMs / _packets:F1} maxGapMs={_maxGapMs:F1}");
            (_windowStart, _packets, _bytes, _sumGapMs, _maxGapMs) = (now, 0, 0, 0, 0);
        }
    }
}
