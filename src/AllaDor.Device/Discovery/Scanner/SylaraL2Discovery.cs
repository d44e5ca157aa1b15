using System.Net.NetworkInformation;
using SharpPcap;
using SharpPcap.LibPcap;

namespace AllaDor.Device.Discovery;

/// <summary>
/// L2 发现：在发现网卡上广播以太类型 0xF2F3 的帧（载荷同 UDP 8002 探测 JSON），
/// 设备回单播 0xF2F3 帧（载荷同 UDP 8002 应答）。libpcap 不可用时返回空结果，不影响其它通道。
/// </summary>
internal static class SylaraL2Discovery
{
    internal const ushort EtherType = 0xF2F3;
    internal const string Source = "L2";
    private const int EthernetHeaderLength = 14;
    private const int MinFrameLength = 60;

    internal static async Task<(IReadOnlyList<DiscoveryProbeResult> Devices, L2ScanStats Stats)> ScanAsync(
        int timeoutMs,
        string? bindLocalIp,
        CancellationToken cancellationToken)
    {
        if (!NpcapAvailability.IsAvailable)
        {
            return ([], new L2ScanStats(0, 0, 0, null));
        }

        LibPcapLiveDevice? device;
        try
        {
            device = SylaraL2CaptureDeviceResolver.Resolve(bindLocalIp);
        }
        catch (PcapException ex)
        {
            DeviceDiscoveryLog.Warn($"l2 device resolve failed: {ex.Message}");
            return ([], new L2ScanStats(0, 0, 0, null));
        }

        if (device is null)
        {
            return ([], new L2ScanStats(0, 0, 0, null));
        }

        var sourceMac = SylaraL2CaptureDeviceResolver.ResolveSourceMac(device, bindLocalIp);
        var ownMac = sourceMac.GetAddressBytes();
        var found = new Dictionary<string, DiscoveryProbeResult>(StringComparer.OrdinalIgnoreCase);
        int raw = 0, failures = 0, sent = 0;

        void OnArrival(object sender, PacketCapture capture)
        {
            var data = capture.GetPacket().Data;
            if (data.Length < EthernetHeaderLength
                || (data[12] << 8 | data[13]) != EtherType
                || data.AsSpan(6, 6).SequenceEqual(ownMac))
            {
                return;
            }

            Interlocked.Increment(ref raw);
            var payload = data.AsSpan(EthernetHeaderLength).TrimEnd((byte)0);
            if (!SylaraUdpDiscovery.TryParseReply(payload, Source, null, out var probe))
            {
                Interlocked.Increment(ref failures);
                return;
            }

            probe = probe with
            {
                MacAddress = probe.MacAddress ?? DiscoveryNetworkExtensions.NormalizeMac(Convert.ToHexString(data, 6, 6))
            };
            lock (found)
            {
                found[probe.MacAddress ?? probe.IpAddress!] = probe;
            }

            DeviceDiscoveryLog.DeviceFound(Source, probe);
        }

        try
        {
            device.Open(DeviceModes.None, 100);
            device.Filter = $"ether proto 0x{EtherType:x4}";
            device.OnPacketArrival += OnArrival;
            device.StartCapture();
            device.SendPacket(BuildProbeFrame(sourceMac));
            sent = 1;
            await Task.Delay(Math.Max(500, timeoutMs), cancellationToken).ConfigureAwait(false);
        }
        catch (PcapException ex)
        {
            DeviceDiscoveryLog.Warn($"l2 scan on {device.Name} failed: {ex.Message}");
        }
        finally
        {
            device.OnPacketArrival -= OnArrival;
            try
            {
                if (device.Started)
                {
                    device.StopCapture();
                }
            }
            catch (PcapException)
            {
            }

            device.Close();
        }

        lock (found)
        {
            return (found.Values.ToArray(), new L2ScanStats(sent, raw, failures, device.Name));
        }
    }

    private static byte[] BuildProbeFrame(PhysicalAddress sourceMac)
    {
        var payload = SylaraUdpDiscovery.ProbePayload;
        var frame = new byte[Math.Max(MinFrameLength, EthernetHeaderLength + payload.Length)];
        frame.AsSpan(0, 6).Fill(0xFF);
        sourceMac.GetAddressBytes().CopyTo(frame, 6);
        frame[12] = EtherType >> 8;
        frame[13] = EtherType & 0xFF;
        payload.CopyTo(frame, EthernetHeaderLength);
        return frame;
    }

    internal sealed record L2ScanStats(int RequestsSent, int RawResponses, int ParseFailures, string? InterfaceName);
}
