/*
 * Maps multicast skip reason codes to Chinese display messages and defines the two media route
 * names. Any code not listed comes back unchanged as its own message.
 */
namespace AllaDor.Contracts.Playback;

/// <summary>广播/多码流文件任务跳过原因的中文说明。</summary>
public static class BroadcastFileMediaRouting
{
    public const string MediaMulticast = "multicast";
    public const string MediaSipUnicast = "sip_unicast";

    /// <summary>
    /// Example: "no_zones" gives 未配置分区, while an unlisted code such as "foo" is returned as "foo".
    /// </summary>
    public static string DescribeSkipReason(string? reasonCode) => reasonCode switch
    {
        "disabled" => "组播播放已关闭",
        "no_channels" => "未配置组播通道",
        "no_zones" => "未配置分区",
        "terminal_no_zone" => "终端未划入分区",
        "channel_missing" => "组播通道不存在",
        "mixed_channels" => "所选终端跨多个组播通道（单路解析）",
        "mixed_zones" => "所选终端跨多个分区（单路解析）",
        "zone_missing" => "分区不存在",
        "no_multicast_address" => "组播通道未配置地址",
        "invalid_multicast_address" => "组播地址无效",
        _ => reasonCode!
    };
}
