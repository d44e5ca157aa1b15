/*
 * Backs the terminal registry with TerminalService, ZoneService and the persisted configuration.
 * Reads map stored terminals to DTOs. CreateAsync normalizes an import row and records the
 * terminal, its zone membership and its SIP credentials inside one persistence.Run. It then
 * applies SIP settings, schedules device provisioning and logs the import. CreateZoneResolverAsync
 * derives the group name, device number and sequence number that a new terminal in the chosen zone
 * would receive.
 */
using AllaDor.Api.Services;
using AllaDor.Application.Interfaces;
using AllaDor.Application.Models;
using AllaDor.Contracts.Logging;
using AllaDor.Contracts.Terminals;
using AllaDor.Core.Services;
using StoredTerminal = AllaDor.Contracts.Models.Terminal;
using Zone = AllaDor.Contracts.Models.Zone;

namespace AllaDor.Application.Services;

/// <summary>终端台账：基于 TerminalService / ZoneService 与持久化配置。</summary>
public sealed class TerminalRegistryRepository(
    TerminalService terminals,
    ZoneService zones,
    ConfigPersistence persistence,
    SipRegistrarCoordinator sip,
    TerminalNewDeviceProvisioner provisioner) : ITerminalRegistryRepository
{
    public Task<IReadOnlyList<TerminalDto>> GetAllAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<TerminalDto>>(terminals.GetAll().Select(ToDto).ToList());

    public Task<TerminalDto?> GetByIdAsync(string id, CancellationToken cancellationToken) =>
        Task.FromResult(terminals.GetAll().FirstOrDefault(t => t.Id == id) is { } terminal ? ToDto(terminal) : null);

    public Task<TerminalDto> CreateAsync(
        RuntimeTerminal terminal,
        string username,
        string password,
        int httpPort,
        string? zoneId,
        int sipLineIndex,
        bool isOnline,
        string groupName,
        string deviceNo,
        int terminalSequenceNo,
        string storageLocation,
        CancellationToken cancellationToken)
    {
        // Text fields are trimmed, but the password is kept exactly as given. A blank username
        // becomes "admin" and a port of zero or less becomes 80. Any SIP line other than 2 becomes
        // 1; for example, 0 or 3 both become 1.
        var created = new StoredTerminal
        {
            Id = terminal.Id,
            Name = terminal.Name.Trim(),
            IpAddress = terminal.IpAddress.Trim(),
            Model = terminal.Model.Trim(),
            MacAddress = terminal.MacAddress.Trim(),
            FirmwareVersion = terminal.FirmwareVersion.Trim(),
            Username = string.IsNullOrWhiteSpace(username) ? "admin" : username.Trim(),
            Password = password,
            HttpPort = httpPort > 0 ? httpPort : 80,
            SipLineIndex = sipLineIndex == 2 ? 2 : 1,
            Online = isOnline
        };
        // Adding the terminal, joining its zone (using the trimmed zone id) and ensuring SIP
        // credentials all happen in one persistence callback. Credentials are only ensured when
        // the terminal has a non-blank IP.
        persistence.Run(cfg =>
        {
            terminals.AddImported(created);
            if (!string.IsNullOrWhiteSpace(zoneId))
            {
                zones.AssignTerminal(zoneId.Trim(), created.Id);
            }

            if (!string.IsNullOrWhiteSpace(created.IpAddress))
            {
                SipCredentialProvisioner.EnsureCredentials([created], cfg.Terminals, cfg.SipServer);
            }
        });
        // Called only after the persistence callback has finished. Provisioning is then scheduled
        // with the new terminal's credentials.
        sip.ApplySettings();
        provisioner.ScheduleDiscoveryImportProvision([created], created.ToDeviceCredentials());
        // The group name, device number, sequence number and storage location are only logged
        // here; they are not stored on the terminal.
        RenlelinFileLog.Info("Terminals", $"Imported {created.Name} {created.IpAddress} group={groupName} no={deviceNo} seq={terminalSequenceNo} storage={storageLocation}");
        return Task.FromResult(ToDto(created));
    }

    public Task<IReadOnlyList<Zone>> GetZoneOptionsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(zones.GetAll());

    public Task<TerminalZoneResolver?> CreateZoneResolverAsync(string purpose, string zoneId, CancellationToken cancellationToken)
    {
        var all = zones.GetAll();
        // The requested id is trimmed and compared ordinally. No match yields null.
        var zone = all.FirstOrDefault(z => string.Equals(z.Id, zoneId?.Trim(), StringComparison.Ordinal));
        if (zone is null)
        {
            return Task.FromResult<TerminalZoneResolver?>(null);
        }

        // The sequence number is the zone's current member count plus one. The device number is
        // the zone's 1-based list position as two digits followed by the sequence number as four
        // digits. For example, the third zone with 4 members gives 030005.
        var sequenceNo = zone.TerminalIds.Count + 1;
        var group = string.IsNullOrWhiteSpace(zone.Name) ? zone.Id : zone.Name.Trim();
        // The directory name is the group name with invalid file-name characters removed and the
        // remaining pieces joined by '_'; for example, "A/B" becomes "A_B". TerminalDirectoryPath
        // takes the purpose unchanged.
        return Task.FromResult<TerminalZoneResolver?>(new TerminalZoneResolver
        {
            ZoneIds = all.Select(z => z.Id).ToList(),
            FallbackZoneId = zone.Id,
            GroupName = group,
            DeviceNo = $"{all.ToList().IndexOf(zone) + 1:00}{sequenceNo:0000}",
            TerminalSequenceNo = sequenceNo,
            DeviceDirectoryPath = string.Join('_', group.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)),
            TerminalDirectoryPath = purpose
        });
    }

    /// <summary>
    /// Null device fields become empty strings. The zone is the first zone whose member list
    /// contains the id, or null if no zone does.
    /// </summary>
    private TerminalDto ToDto(StoredTerminal t) => new(
        t.Id,
        t.Name,
        t.IpAddress ?? string.Empty,
        t.Model ?? string.Empty,
        t.MacAddress ?? string.Empty,
        t.FirmwareVersion ?? string.Empty,
        zones.GetAll().FirstOrDefault(z => z.TerminalIds.Contains(t.Id))?.Id,
        t.Online);
}
