/*
 * Fills in a terminal's missing MAC address, model or firmware version by probing the device at
 * its IP address. EnrichMissingAsync picks terminals with any of those fields blank and a
 * non-blank IP, probes at most four at once, and copies probe values into blank fields only. The
 * optional persist callback runs once at the end, and only if at least one terminal gained a
 * value.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

/// <summary>手动添加设备后探测 IEEE-MAC，避免 SIP 账号生成 FP0000000000。</summary>
public sealed class TerminalIdentityEnricher
{
    private readonly IDeviceDiscoveryService _discovery;
    private readonly TerminalService _terminalService;
    private readonly Action? _persist;

    public TerminalIdentityEnricher(
        IDeviceDiscoveryService discovery,
        TerminalService terminalService,
        Action? persist = null)
    {
        _discovery = discovery;
        _terminalService = terminalService;
        _persist = persist;
    }

    public async Task<int> EnrichMissingAsync(
        IEnumerable<Terminal>? targets = null,
        CancellationToken cancellationToken = default)
    {
        // A null target list means every known terminal; the sequence is materialized once before
        // filtering.
        var list = targets?.ToList() ?? _terminalService.GetAll().ToList();
        var needing = list
            .Where(NeedsEnrichment)
            .Where(t => !string.IsNullOrWhiteSpace(t.IpAddress))
            .ToList();
        if (needing.Count == 0)
        {
            return 0;
        }

        // The finally block frees the slot even when a probe throws, and such an exception then
        // propagates out of Task.WhenAll.
        using var gate = new SemaphoreSlim(4, 4);
        var counts = await Task.WhenAll(needing.Select(async terminal =>
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var probe = await _discovery.ProbeIdentityAsync(terminal.IpAddress!, cancellationToken).ConfigureAwait(false);
                if (probe == null || !Apply(terminal, probe))
                {
                    return 0;
                }
                return 1;
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);

        // Each terminal adds 1 only if Apply changed a field, so probing five terminals where two
        // gain a MAC returns 2.
        var enriched = counts.Sum();
        if (enriched > 0)
        {
            _persist?.Invoke();
        }

        return enriched;
    }

    private static bool NeedsEnrichment(Terminal t)
    {
        return string.IsNullOrWhiteSpace(t.MacAddress)
               || string.IsNullOrWhiteSpace(t.Model)
               || string.IsNullOrWhiteSpace(t.FirmwareVersion);
    }

    /// <summary>
    /// Never overwrites a value: a field is set, trimmed, only when the terminal's copy is blank
    /// and the probe's is not; returns true if any of the three fields changed.
    /// </summary>
    private static bool Apply(Terminal terminal, DiscoveredDevice probe)
    {
        var changed = false;
        if (string.IsNullOrWhiteSpace(terminal.MacAddress) && !string.IsNullOrWhiteSpace(probe.MacAddress))
        {
            terminal.MacAddress = probe.MacAddress.Trim();
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(terminal.Model) && !string.IsNullOrWhiteSpace(probe.Model))
        {
            terminal.Model = probe.Model.Trim();
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(terminal.FirmwareVersion) && !string.IsNullOrWhiteSpace(probe.FirmwareVersion))
        {
            terminal.FirmwareVersion = probe.FirmwareVersion.Trim();
            changed = true;
        }

        return changed;
    }
}
