using System.Diagnostics;
using System.Text;
using AllaDor.Contracts.Logging;

namespace AllaDor.Playback;

/// <summary>本机播放启停分段计时：<see cref="Mark"/> 记录各步耗时，<see cref="End"/> 写一行诊断日志。</summary>
internal sealed class LoopbackStartDiag
{
    private readonly string _label;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly StringBuilder _marks = new();
    private TimeSpan _last;

    public LoopbackStartDiag(string label) => _label = label;

    public void Mark(string step)
    {
        var now = _clock.Elapsed;
        // Each entry is the time since the previous mark, and the first counts from construction,
        // e.g. " open=+12ms".
        _marks.Append($" {step}=+{(now - _last).TotalMilliseconds:0}ms");
        _last = now;
    }

    /// <summary>
    /// The total runs from construction, so it includes any time after the last mark.
    /// </summary>
    public void End() =>
        RenlelinFileLog.Info("Playback.Loopback", $"{_label}{_marks} total={_clock.Elapsed.TotalMilliseconds:0}ms");
}
