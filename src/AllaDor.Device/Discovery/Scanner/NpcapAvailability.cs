using SharpPcap;
using SharpPcap.LibPcap;

namespace AllaDor.Device.Discovery;

/// <summary>L2 发现前提：libpcap/Npcap 已安装，且本进程有抓包权限（root 或 CAP_NET_RAW）。</summary>
internal static class NpcapAvailability
{
    private static readonly Lazy<(bool Available, string? Message)> State = new(Probe);

    internal static bool IsAvailable => State.Value.Available;

    internal static string? StatusMessage => State.Value.Message;

    private static (bool Available, string? Message) Probe()
    {
        try
        {
            var device = SylaraL2CaptureDeviceResolver.Resolve(null);
            if (device is null)
            {
                return (false, "未找到可抓包的网卡，L2 发现不可用。");
            }

            device.Open(DeviceModes.None, 100);
            device.Close();
            return (true, $"L2 发现可用（{device.Name}）。");
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or EntryPointNotFoundException)
        {
            return (false, "未安装 libpcap/Npcap，L2 发现不可用。");
        }
        catch (PcapException ex)
        {
            return (false, "没有抓包权限（需 root 或 CAP_NET_RAW），L2 发现不可用：" + ex.Message);
        }
    }
}
