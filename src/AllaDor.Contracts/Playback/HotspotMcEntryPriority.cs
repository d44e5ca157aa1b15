namespace AllaDor.Contracts.Playback;

/// <summary>
/// RENLELIN 优先级 0～100（大 = 高）→ 热点 MC 入口 priority 1～15（1 = 最高）。
/// 写入 McEntry&lt;X&gt; 的 priority 字段与 addvc 的 channelpriority 参数。
/// </summary>
public static class HotspotMcEntryPriority
{
    public const int Min = 1;
    public const int Max = 15;

    /// <summary>RENLELIN 0～100 线性映射；100→1，40→10，0→15。</summary>
    public static int FromRenlelin(int renlelinPriority)
    {
        var c = Math.Clamp(renlelinPriority, 0, 100);
        // Integer division rounds the result toward 15. For example, 50 gives 15 - 700/100 = 8,
        // and 40 gives 15 - 5 = 10.
        return Math.Clamp(Max - c * (Max - Min) / 100, Min, Max);
    }
}
