/*
 * Waits for discovery replies while a probe-sending task runs, then returns that task's timing. It
 * polls every 80 ms and reads the latest successful reply time through a caller-supplied function
 * in UTC ticks, where 0 means no reply yet. Polling stops at the deadline, when the token is
 * cancelled, when the send task faults or is cancelled, or once a quiet period follows sending.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AllaDor.Device.Discovery;

internal static class DiscoveryScanIdleWait
{
    private const int IdleQuietMilliseconds = 700;
    private const int MinQuietAfterSendCompleteMilliseconds = 250;
    private const int NoDeviceGiveUpAfterSendMilliseconds = 1800;
    private const int PollIntervalMilliseconds = 80;

    internal static async Task<DiscoveryScanIdleWait.SendBatchTiming> WaitForResponsesAsync(
        Task<DiscoveryScanIdleWait.SendBatchTiming> sendTask,
        Func<long> getLastSuccessfulResponseUtcTicks,
        int maxScanMilliseconds,
        CancellationToken cancellationToken)
    {
        // The budget is forced into 6 to 20 s, so a request of 3000 ms still waits up to 6000 ms.
        var budgetMs = Math.Clamp(maxScanMilliseconds, 6000, 20000);
        var deadline = DateTime.UtcNow.AddMilliseconds(budgetMs);

        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested && !sendTask.IsFaulted && !sendTask.IsCanceled)
        {
            var sendCompletedUtcTicks = TryGetSendCompletedTicks(sendTask);
            if (sendCompletedUtcTicks > 0
                && ShouldStopWaiting(sendCompletedUtcTicks, getLastSuccessfulResponseUtcTicks()))
            {
                break;
            }

            // A cancelled token makes this delay throw OperationCanceledException, which ends the
            // wait.
            await Task.Delay(PollIntervalMilliseconds, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // Awaiting here rethrows any send fault or cancellation. If the deadline ended the
            // loop first, this still waits for sending to finish.
            return await sendTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
    }

    private static long TryGetSendCompletedTicks(Task<DiscoveryScanIdleWait.SendBatchTiming> sendTask)
    {
        if (!sendTask.IsCompletedSuccessfully)
        {
            return 0;
        }

        return sendTask.Result.SendCompletedUtcTicks;
    }

    private static bool ShouldStopWaiting(long sendCompletedUtcTicks, long lastSuccessfulResponseUtcTicks)
    {
        var nowTicks = DateTime.UtcNow.Ticks;
        var msSinceSendCompleted = (nowTicks - sendCompletedUtcTicks) / TimeSpan.TicksPerMillisecond;

        // With no reply, the wait gives up 1800 ms after sending completes. Otherwise it needs 700
        // ms of silence and at least 250 ms since sending completed.
        if (lastSuccessfulResponseUtcTicks == 0)
        {
            return msSinceSendCompleted >= NoDeviceGiveUpAfterSendMilliseconds;
        }

        var idleMs = (nowTicks - lastSuccessfulResponseUtcTicks) / TimeSpan.TicksPerMillisecond;
        return idleMs >= IdleQuietMilliseconds && msSinceSendCompleted >= MinQuietAfterSendCompleteMilliseconds;
    }

    internal sealed record SendBatchTiming(int ProbesSent, long SendCompletedUtcTicks);
}
