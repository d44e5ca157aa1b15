/*
 * Ties the application host to the generic host lifecycle. On start it launches the background
 * services, warms up the SIP transport and schedules a push of stale SIP policy. On stop it hangs
 * up outgoing broadcast calls and inbound calls, then persists the configuration.
 */
using AllaDor.Api.Services;
using AllaDor.Contracts.Sip;
using Microsoft.Extensions.Hosting;

namespace AllaDor.Api.Hosting;

public sealed class RenlelinBackgroundHostedService : IHostedService
{
    private readonly RenlelinApplicationHost _host;
    private readonly ConfigPersistence _persistence;
    private readonly ISipBroadcastCaller _sipBroadcastCaller;
    private readonly ISipInboundCallService _inboundCallService;

    public RenlelinBackgroundHostedService(
        RenlelinApplicationHost host,
        ConfigPersistence persistence,
        ISipBroadcastCaller sipBroadcastCaller,
        ISipInboundCallService inboundCallService)
    {
        _host = host;
        _persistence = persistence;
        _sipBroadcastCaller = sipBroadcastCaller;
        _inboundCallService = inboundCallService;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Assumes the host was already initialized, since this uses the schedule runner and
        // monitors it creates.
        _host.StartBackgroundServices();
        _sipBroadcastCaller.WarmUpTransport();
        _host.TerminalBatchOperations.ScheduleStaleSipPolicyPush();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Hang-ups are awaited before saving, so the config is written only after the call
        // teardown completes or the shutdown token ends it.
        await SipShutdownHangup.RunAsync(
            _ => _sipBroadcastCaller.HangupAllAsync(),
            _ => _inboundCallService.HangupAsync(),
            cancellationToken).ConfigureAwait(false);
        _persistence.Save();
    }
}
