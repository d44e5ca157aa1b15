/*
 * Sends one hands-free volume level to every resolved target concurrently. A single semaphore
 * shared by all per-target tasks caps in-flight requests at Parallelism. A failure on one target,
 * whether reported in the result or thrown, is logged and swallowed, so one bad device does not
 * fail the batch.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Device.Http;

namespace AllaDor.Core.Services;

/// <summary>
/// 任务音量下发：默认 12 并发；缺 IP 的终端已在解析阶段跳过。
/// </summary>
internal static class BroadcastTaskVolumePush
{
    /// <summary>单次下发并发上限。</summary>
    public const int Parallelism = 12;

    public static async Task PushHandFreeLevelAsync(
        ISylaraDeviceControlService deviceControl,
        IReadOnlyList<BroadcastTaskTargetTerminals.VolumePushTarget> targets,
        int level,
        CancellationToken cancellationToken)
    {
        if (targets.Count == 0)
            return;

        // The semaphore is disposed only when the method returns, which happens after WhenAll has
        // finished every per-target task.
        using var gate = new SemaphoreSlim(Parallelism, Parallelism);
        await Task.WhenAll(targets.Select(target => PushOneAsync(
                deviceControl,
                target,
                level,
                gate,
                cancellationToken)))
            .ConfigureAwait(false);
    }

    private static async Task PushOneAsync(
        ISylaraDeviceControlService deviceControl,
        BroadcastTaskTargetTerminals.VolumePushTarget target,
        int level,
        SemaphoreSlim gate,
        CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws out of this task without
        // releasing a slot it never took, and that exception surfaces through WhenAll.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await deviceControl.SetHandFreeVolumeLevelAsync(
                    target.IpAddress,
                    target.Terminal.ToDeviceCredentials(),
                    level,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                SylaraDeviceWebLogger.Warn(
                    $"PushTaskVolume fail ip={target.IpAddress} ext={target.Terminal.SipExtension}: {result.Message}");
            }
        }
        catch (Exception ex)
        {
            // Exceptions raised during the device call, including cancellation after the slot was
            // taken, are logged here instead of being rethrown.
            SylaraDeviceWebLogger.Warn(
                $"PushTaskVolume fail ip={target.IpAddress} ext={target.Terminal.SipExtension}: {ex.Message}");
        }
        finally
        {
            gate.Release();
        }
    }
}
