/*
 * Hangs up the inbound call first and the outbound calls second, passing both the same token.
 */
namespace AllaDor.Contracts.Sip;

public static class SipShutdownHangup
{
    public static async Task RunAsync(
        Func<CancellationToken, Task> hangupOutboundCalls,
        Func<CancellationToken, Task>? hangupInboundCall = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hangupOutboundCalls);
        // Any exception from the inbound hangup, cancellation included, is swallowed so the
        // outbound hangup still runs.
        if (hangupInboundCall is not null)
        {
            try
            {
                await hangupInboundCall(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // Exceptions from the outbound hangup reach the caller.
        await hangupOutboundCalls(cancellationToken).ConfigureAwait(false);
    }
}
