/*
 * Builds device login credentials from a terminal's stored account and HTTP port; TLS is on only
 * for port 443, so port 80 gives plain HTTP.
 */
using AllaDor.Contracts.Devices;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Services;

public static class TerminalDeviceExtensions
{
    public static DeviceCredentials ToDeviceCredentials(this Terminal terminal) =>
        new()
        {
            Username = terminal.Username,
            Password = terminal.Password,
            HttpPort = terminal.HttpPort,
            UseTls = terminal.HttpPort == 443
        };
}
