/*
 * Implements the terminal endpoints for reading one terminal, sending stop and time-sync commands,
 * listing command history, and importing or exporting terminals as CSV or Excel. Command endpoints
 * go through TryLoadTerminalAsync, which turns a stored IP into an HTTP base URL before the
 * control service is called. Import writes the upload to a temporary file, parses it through
 * ParseCsv or ParseExcel into the shared ParseRows step, filters duplicates, then creates the
 * first terminal with the batch zone resolver, writes an audit entry, and creates the rest with
 * their own resolvers. Export builds CSV text with BuildCsv and EscapeCsv.
 */
using MiniExcelLibs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using AllaDor.Application.Interfaces;
using AllaDor.Application.Models;
using AllaDor.Contracts;
using AllaDor.Contracts.Terminals;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AllaDor.Api.Controllers;

public sealed partial class TerminalsController
{
    /// <summary>
    /// Each of these properties asks the request's service provider again on every access;
    /// GetRequiredService throws if the service is not registered, so a missing registration only
    /// shows up when an endpoint first touches that property.
    /// </summary>
    private ITerminalRegistryRepository terminalRepository => HttpContext.RequestServices.GetRequiredService<ITerminalRegistryRepository>();
    private ICommandExecutionRepository commandRepository => HttpContext.RequestServices.GetRequiredService<ICommandExecutionRepository>();
    private ITerminalControlService terminalControlService => HttpContext.RequestServices.GetRequiredService<ITerminalControlService>();
    private IDeviceClient deviceClient => HttpContext.RequestServices.GetRequiredService<IDeviceClient>();
    private IAuditLogRepository auditLogRepository => HttpContext.RequestServices.GetRequiredService<IAuditLogRepository>();
    private IAudioAssetRepository audioAssetRepository => HttpContext.RequestServices.GetRequiredService<IAudioAssetRepository>();

    /// <summary>
    /// Returns 404 when the repository yields null; otherwise the DTO is returned unchanged.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<TerminalDto>> GetById(string id, CancellationToken cancellationToken)
    {
        var result = await terminalRepository.GetByIdAsync(id, cancellationToken);
        return result is null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// The admin-only command endpoints share one shape: load and validate the terminal, return the
    /// prepared 404 or 400 result if that fails, and skip the device call when the control service
    /// reports the terminal as not enabled.
    /// </summary>
    [HttpPost("{id}/stop-task")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<TerminalCommandResultDto>> StopTask(string id, CancellationToken cancellationToken)
    {
        var (terminal, baseUrl, result) = await TryLoadTerminalAsync(id, cancellationToken);
        if (terminal is null || baseUrl is null)
        {
            // TryLoadTerminalAsync sets Result whenever Terminal or BaseUrl is null, so the
            // null-forgiving operator holds here.
            return result!;
        }

        // A disabled terminal still gets HTTP 200 with Success set to true; only the message tells
        // the caller that nothing was sent.
        if (!terminalControlService.IsEnabled(terminal))
        {
            return Ok(BuildResult(true, $"终端 {terminal.Id} 当前设备型号未启用向界面直接停止任务请求。"));
        }

        await terminalControlService.StopTaskAsync(terminal, baseUrl, cancellationToken);
        return Ok(BuildResult(true, $"已向终端 {terminal.Id} 发送单一停止场景指令。"));
    }

    /// <summary>
    /// Same flow as StopTask, but calls StopAllTasksAsync instead.
    /// </summary>
    [HttpPost("{id}/stop-all-tasks")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<TerminalCommandResultDto>> StopAllTasks(string id, CancellationToken cancellationToken)
    {
        var (terminal, baseUrl, result) = await TryLoadTerminalAsync(id, cancellationToken);
        if (terminal is null || baseUrl is null)
        {
            return result!;
        }

        if (!terminalControlService.IsEnabled(terminal))
        {
            return Ok(BuildResult(true, $"终端 {terminal.Id} 当前设备型号未启用向界面停止全部场景请求。"));
        }

        await terminalControlService.StopAllTasksAsync(terminal, baseUrl, cancellationToken);
        return Ok(BuildResult(true, $"已向终端 {terminal.Id} 发送停止全部场景指令。"));
    }

    /// <summary>
    /// Same flow as StopTask, but calls SyncTimeAsync instead.
    /// </summary>
    [HttpPost("{id}/sync-time")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<TerminalCommandResultDto>> SyncTime(string id, CancellationToken cancellationToken)
    {
        var (terminal, baseUrl, result) = await TryLoadTerminalAsync(id, cancellationToken);
        if (terminal is null || baseUrl is null)
        {
            return result!;
        }

        if (!terminalControlService.IsEnabled(terminal))
        {
            return Ok(BuildResult(true, $"终端 {terminal.Id} 当前型号未启用校准时间接口"));
        }

        await terminalControlService.SyncTimeAsync(terminal, baseUrl, cancellationToken);
        return Ok(BuildResult(true, $"已向终端 {terminal.Id} 发送校准时间指令"));
    }

    /// <summary>
    /// No lookup of the terminal is done first, so an unknown id yields whatever the repository
    /// returns for it rather than a 404.
    /// </summary>
    [HttpGet("{id}/commands")]
    public Task<IReadOnlyList<CommandExecutionDto>> GetCommands(string id, CancellationToken cancellationToken)
        => commandRepository.GetByTerminalIdAsync(id, cancellationToken);

    /// <summary>
    /// Both the request size limit and the multipart body limit are 128 * 1024 * 1024 = 134,217,728
    /// bytes, so a file above that size is rejected before this method runs.
    /// </summary>
    [HttpPost("import")]
    [Authorize(Roles = "Admin")]
    [Consumes("multipart/form-data")]
    [RequestSizeLimit(128 * 1024 * 1024)]
    [RequestFormLimits(MultipartBodyLengthLimit = 128 * 1024 * 1024)]
    public async Task<ActionResult<TerminalBatchImportResultDto>> Import(IFormFile file, CancellationToken cancellationToken)
    {
        // An upload of zero bytes is rejected before anything is written to disk.
        if (file.Length == 0)
        {
            return BadRequest(new { message = "导入文件不能为空" });
        }

        // The extension is lowercased, so "Terminals.XLSX" passes the check and is later routed to
        // ParseExcel.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        if (extension is not ".csv" and not ".xlsx" and not ".xlsm")
        {
            return BadRequest(new { message = "仅支持 CSV 或 Excel 文件" });
        }

        // The temporary copy gets a random GUID name inside the AudioAssets folder, so the
        // client's file name never becomes part of a disk path.
        var fileName = $"{Guid.NewGuid():N}{extension}";
        var audioRootPath = Path.Combine(AppContext.BaseDirectory, "AudioAssets");
        Directory.CreateDirectory(audioRootPath);
        var filePath = Path.Combine(audioRootPath, fileName);
        await using (var stream = System.IO.File.Create(filePath))
        {
            await file.CopyToAsync(stream, cancellationToken);
        }

        IReadOnlyList<TerminalBatchImportItem> items;
        try
        {
            // Parse failures that throw InvalidOperationException, such as a file with no usable
            // header or data rows, become a 400; other exceptions propagate. The finally block
            // deletes the temporary file on every path, including those exceptions.
            items = extension == ".csv" ? ParseCsv(filePath) : ParseExcel(filePath);
        }
        catch (InvalidOperationException)
        {
            return BadRequest(new { message = "导入文件格式无效" });
        }
        finally
        {
            System.IO.File.Delete(filePath);
        }

        // The limit counts parsed terminal rows before duplicate filtering, inclusive at both
        // ends: 1000 rows is accepted and 1001 is rejected.
        if (items.Count == 0 || items.Count > 1000)
        {
            return BadRequest(new { message = "导入数量需在 1 到 1000 条之间" });
        }

        var existingTerminals = await terminalRepository.GetAllAsync(cancellationToken);
        // IP addresses and ids of stored terminals are trimmed and compared case-insensitively,
        // and blank values are left out so they never count as a match.
        var existingIpAddresses = existingTerminals
            .Select(item => item.IpAddress.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingTerminalIds = existingTerminals
            .Select(item => item.Id.Trim())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var duplicateMessages = new List<string>();
        var importedIpAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var importedTerminalIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The default zone is the zone of the first stored terminal; when there are no terminals,
        // it is the first zone option. With neither available, the import stops before any row is
        // checked.
        var defaultZoneId = existingTerminals.FirstOrDefault()?.ZoneId ?? (await terminalRepository.GetZoneOptionsAsync(cancellationToken)).FirstOrDefault()?.Id;
        if (string.IsNullOrWhiteSpace(defaultZoneId))
        {
            return BadRequest(new { message = "请先创建可用广播分区后再导入" });
        }

        // Reference equality keeps two file rows with identical field values as separate keys, so
        // each row is accepted or rejected on its own.
        var terminalIpMap = new Dictionary<TerminalBatchImportItem, string>(ReferenceEqualityComparer.Instance);
        // Checks run in a fixed order and the first one that hits rejects the row with one
        // message: template sample row, IP already stored, IP repeated earlier in the file, then
        // id already stored or already imported. Because a row's IP is recorded before its id
        // check, a row rejected for its id still blocks later rows with the same IP.
        foreach (var item in items)
        {
            var trimmedIpAddress = item.IpAddress.Trim();
            if (string.Equals(trimmedIpAddress, "ipAddress", StringComparison.OrdinalIgnoreCase))
            {
                duplicateMessages.Add("示例行 IP 地址为 ipAddress，请删除模板示例行后重新导入");
                continue;
            }

            if (existingIpAddresses.Contains(trimmedIpAddress))
            {
                duplicateMessages.Add($"IP 地址已存在: {trimmedIpAddress}");
                continue;
            }

            if (!importedIpAddresses.Add(trimmedIpAddress))
            {
                duplicateMessages.Add($"导入文件中 IP 地址重复: {trimmedIpAddress}");
                continue;
            }

            // The id check is skipped for blank ids, and the id is compared untrimmed, unlike the
            // IP.
            if (!string.IsNullOrWhiteSpace(item.Id) && (existingTerminalIds.Contains(item.Id) || importedTerminalIds.Contains(item.Id)))
            {
                duplicateMessages.Add($"终端编码已存在: {item.Id}");
                continue;
            }

            terminalIpMap[item] = trimmedIpAddress;
            // Blank ids are added to the set as well; they cause no rejection because the check
            // above ignores blank ids.
            _ = importedTerminalIds.Add(item.Id);
        }

        // Filtering the original list keeps file order. Each new terminal gets a fresh
        // 32-hex-digit id and starts Offline; the file's id is used only for the duplicate checks
        // and messages.
        var validItems = items
            .Where(terminalIpMap.ContainsKey)
            .Select(item => new
            {
                Item = item,
                runtime = new RuntimeTerminal(Guid.NewGuid().ToString("N"), item.Name.Trim(), terminalIpMap[item], item.Model.Trim(), item.MacAddress.Trim(), item.FirmwareVersion.Trim(), TerminalStatus.Offline)
            })
            .ToList();
        if (validItems.Count == 0)
        {
            return BadRequest(new { message = "未找到可导入的有效终端数据", errors = duplicateMessages });
        }

        // This resolver supplies group, device number, sequence number and directory names for the
        // first terminal only; each later terminal gets its own resolver from
        // resolveItemZoneContextAsync.
        var batchZoneResolver = await terminalRepository.CreateZoneResolverAsync("import_terminal", defaultZoneId, cancellationToken);
        if (batchZoneResolver is null)
        {
            return BadRequest(new { message = "导入分区无效" });
        }

        var firstValidItem = validItems[0];
        var firstAccountId = typedAccountId(firstValidItem.Item);
        var firstZoneId = ResolveItemZoneId(firstValidItem.Item, batchZoneResolver);
        // Without an account id, the folder is AudioAssets/<device dir>/<terminal dir>-<sequence>,
        // where sequence 12 becomes "0012". With one, the same runtime id is passed for both id
        // arguments, so typedStorageLocation always chooses the shared-typed folder for the first
        // terminal.
        var firstStorageLocation = string.IsNullOrWhiteSpace(firstAccountId)
            ? Path.Combine(audioRootPath, batchZoneResolver.DeviceDirectoryPath, $"{batchZoneResolver.TerminalDirectoryPath}-{batchZoneResolver.TerminalSequenceNo:0000}")
            : typedStorageLocation(audioRootPath, firstValidItem.runtime.Id, firstValidItem.runtime.Id, firstAccountId, batchZoneResolver.TerminalSequenceNo);
        Directory.CreateDirectory(firstStorageLocation);
        var firstCreated = await terminalRepository.CreateAsync(
            firstValidItem.runtime,
            firstValidItem.Item.Username.Trim(),
            firstValidItem.Item.Password,
            firstValidItem.Item.HttpPort,
            firstZoneId,
            firstValidItem.Item.SipLineIndex,
            isOnline: false,
            batchZoneResolver.GroupName,
            batchZoneResolver.DeviceNo,
            batchZoneResolver.TerminalSequenceNo,
            firstStorageLocation,
            cancellationToken);
        // A typed account record is created only when the row has a non-blank account id; its
        // folder name is the last segment of the storage path.
        if (!string.IsNullOrWhiteSpace(firstAccountId))
        {
            await audioAssetRepository.CreateTypedAccountAsync(
                new TerminalTypedAccountDto(firstAccountId, firstCreated.Id, "normal", firstValidItem.Item.Username.Trim(), batchZoneResolver.TerminalSequenceNo, batchZoneResolver.DeviceDirectoryPath, Path.GetFileName(firstStorageLocation), DateTimeOffset.UtcNow),
                cancellationToken);
        }
        // Each recording attached to this row's IP becomes a binding, with its volume clamped to
        // 0..20.
        foreach (var recording in firstValidItem.Item.AssociatedRecordings)
        {
            await audioAssetRepository.CreateBindingAsync(
                new TerminalAudioBindingDto(
                    Guid.NewGuid().ToString("N"),
                    firstCreated.Id,
                    recording.AudioAssetId.Trim(),
                    recording.TriggerKey.Trim(),
                    normalizedVolume(recording.Volume),
                    DateTimeOffset.UtcNow,
                    firstAccountId),
                cancellationToken);
        }

        // Characters that are not allowed in file names are replaced by underscores, so "a/b.csv"
        // is logged as "a_b.csv".
        var sanitizedFileName = string.Join('_', file.FileName.Split(Path.GetInvalidFileNameChars()));
        // The audit entry is written after the first terminal is created and before the others, so
        // its counts show the valid-row total and only the messages gathered up to this point.
        await auditLogRepository.CreateAsync(
            new AuditLogDto(
                Guid.NewGuid().ToString("N"),
                "Import",
                sanitizedFileName,
                "Success",
                $"按{(extension == ".csv" ? "CSV" : "Excel")}批量导入并上线 {validItems.Count} 条记录",
                items.Count,
                duplicateMessages.Count,
                0,
                DateTimeOffset.UtcNow,
                "批量终端导入"),
            cancellationToken);
        // Later terminals resolve their zone one by one; a null resolver skips that row with a
        // message instead of failing the whole batch, so terminals created before it stay created.
        foreach (var validItem in validItems.Skip(1))
        {
            var itemAccountId = typedAccountId(validItem.Item);
            var (zoneId, resolver) = await resolveItemZoneContextAsync(validItem.Item, defaultZoneId, cancellationToken);
            if (resolver is null)
            {
                duplicateMessages.Add($"{validItem.Item.Id}: 导入分区无效");
                continue;
            }

            // For typed accounts, the storage folder depends on whether firstCreated.Id equals
            // this row's runtime id: shared-typed when they match, typed/<terminal id> when they
            // differ.
            var terminalStorageLocation = string.IsNullOrWhiteSpace(itemAccountId)
                ? Path.Combine(audioRootPath, resolver.DeviceDirectoryPath, $"{resolver.TerminalDirectoryPath}-{resolver.TerminalSequenceNo:0000}")
                : typedStorageLocation(audioRootPath, firstCreated.Id, validItem.runtime.Id, itemAccountId, resolver.TerminalSequenceNo);
            Directory.CreateDirectory(terminalStorageLocation);
            var created = await terminalRepository.CreateAsync(
                validItem.runtime,
                validItem.Item.Username.Trim(),
                validItem.Item.Password,
                validItem.Item.HttpPort,
                zoneId,
                validItem.Item.SipLineIndex,
                isOnline: false,
                resolver.GroupName,
                resolver.DeviceNo,
                resolver.TerminalSequenceNo,
                terminalStorageLocation,
                cancellationToken);
            if (!string.IsNullOrWhiteSpace(itemAccountId))
            {
                await audioAssetRepository.CreateTypedAccountAsync(
                    new TerminalTypedAccountDto(itemAccountId, created.Id, "normal", validItem.Item.Username.Trim(), resolver.TerminalSequenceNo, resolver.DeviceDirectoryPath, Path.GetFileName(terminalStorageLocation), DateTimeOffset.UtcNow),
                    cancellationToken);
            }
            foreach (var recording in validItem.Item.AssociatedRecordings)
            {
                await audioAssetRepository.CreateBindingAsync(
                    new TerminalAudioBindingDto(
                        Guid.NewGuid().ToString("N"),
                        created.Id,
                        recording.AudioAssetId.Trim(),
                        recording.TriggerKey.Trim(),
                        normalizedVolume(recording.Volume),
                        DateTimeOffset.UtcNow,
                        itemAccountId),
                    cancellationToken);
            }
        }

        // The response reports validItems.Count as imported and includes every message, including
        // the zone failures added in the loop above.
        return Ok(new TerminalBatchImportResultDto(
            "Import",
            file.FileName,
            items.Count,
            validItems.Count,
            duplicateMessages.Count,
            0,
            duplicateMessages,
            $"按{(extension == ".csv" ? "CSV" : "Excel")}批量导入并上线 {validItems.Count} 条记录"));
    }

    /// <summary>
    /// Exports every stored terminal with six columns, and records an audit entry with the row
    /// count.
    /// </summary>
    [HttpGet("export")]
    [Authorize(Roles = "Admin")]
    [Produces("text/csv")]
    public async Task<IActionResult> Export(CancellationToken cancellationToken)
    {
        var terminals = await terminalRepository.GetAllAsync(cancellationToken);
        var content = BuildCsv(["id", "name", "ipAddress", "model", "macAddress", "firmwareVersion"], terminals.Select(terminal => new[]
        {
            terminal.Id,
            terminal.Name,
            terminal.IpAddress,
            terminal.Model,
            terminal.MacAddress,
            terminal.FirmwareVersion
        }));

        await auditLogRepository.CreateAsync(
            new AuditLogDto(Guid.NewGuid().ToString("N"), "Export", "terminals.csv", "Success", $"导出 {terminals.Count} 条终端记录", terminals.Count, 0, 0, DateTimeOffset.UtcNow),
            cancellationToken);

        // The UTF-8 byte order mark is put before the text so that readers which look for it
        // detect the encoding of non-ASCII names.
        return File(System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(content)).ToArray(), "text/csv", "terminals.csv");
    }

    /// <summary>
    /// Blank lines are dropped first, so the first non-blank line is taken as the header. Known
    /// header spellings are mapped through the alias table and unknown ones are kept trimmed as
    /// they are. The header line stays in the list and ParseRows skips it.
    /// </summary>
    private static IReadOnlyList<TerminalBatchImportItem> ParseCsv(string filePath)
    {
        var lines = System.IO.File.ReadAllLines(filePath)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
        if (lines.Count == 0)
        {
            return [];
        }

        var aliasMap = buildAliasMap();
        var headers = ParseCsvLine(lines[0]).Select(header => normalizeHeader(header, aliasMap) ?? header.Trim()).ToArray();
        return ParseRows(lines
            .Select(line =>
            {
                var fields = ParseCsvLine(line);
                var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                // Missing trailing fields become null and extra fields past the header count are
                // ignored; if two headers map to the same key, the later column wins.
                for (var i = 0; i < headers.Length; i++)
                {
                    row[headers[i]] = fields.Length > i ? fields[i] : null;
                }

                return row;
            })
            .ToList());
    }

    private static IReadOnlyList<TerminalBatchImportItem> ParseExcel(string filePath)
    {
        // Repeats the extension check so the method throws the same exception type Import turns
        // into a 400 if called with another file.
        if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) && !filePath.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("仅支持 xlsx 或 xlsm 格式");
        }

        // Only the first worksheet is read, and a workbook with no sheets throws.
        var sheetNames = MiniExcel.GetSheetNames(filePath);
        var sheetName = sheetNames.FirstOrDefault()
            ?? throw new InvalidOperationException("Excel 文件未包含工作表");

        // With useHeaderRow false, cells are keyed by column letter (A, B, …) and the header row
        // comes back as an ordinary row, which ParseRows later skips. Cell values become strings
        // through ToString, and rows whose mapped values are all blank are dropped.
        return ParseRows(
            MiniExcel.Query(filePath, sheetName: sheetName, useHeaderRow: false)
                .Cast<IDictionary<string, object?>>()
                .Select(static row => row.ToDictionary(pair => pair.Key, pair => pair.Value?.ToString(), StringComparer.OrdinalIgnoreCase))
                .Select(BuildExcelRow)
                .Where(static row => row.Values.Any(value => !string.IsNullOrWhiteSpace(value)))
                .ToList());
    }

    /// <summary>
    /// The first row is always treated as the header and skipped, whatever it contains. Rows
    /// without an IP address produce no terminal, and an InvalidOperationException is thrown when
    /// no row has one.
    /// </summary>
    private static IReadOnlyList<TerminalBatchImportItem> ParseRows(IReadOnlyList<Dictionary<string, string?>> rows)
    {
        if (rows.Count == 0)
        {
            return [];
        }

        // The rows are copied into case-insensitive dictionaries so that lookups such as
        // "ipaddress" and "ipAddress" both match.
        var normalizedRows = rows.Skip(1).Select(values => new Dictionary<string, string?>(values, StringComparer.OrdinalIgnoreCase)).ToList();
        var terminalRows = normalizedRows
            .Select(values =>
            {
                var id = GetStringValue(values, "id");
                var ipAddress = GetStringValue(values, "ipAddress");
                if (string.IsNullOrWhiteSpace(ipAddress))
                {
                    return (id, ipAddress, row: (Dictionary<string, string?>?)null);
                }

                var row = new Dictionary<string, string?>
                {
                    ["name"] = GetStringValue(values, "name"),
                    ["model"] = GetStringValue(values, "model"),
                    ["macAddress"] = GetStringValue(values, "macAddress"),
                    ["firmwareVersion"] = GetStringValue(values, "firmwareVersion"),
                    ["isEnabled"] = GetStringValue(values, "isEnabled"),
                    ["username"] = GetStringValue(values, "username"),
                    ["password"] = GetStringValue(values, "password"),
                    ["httpPort"] = GetStringValue(values, "httpPort"),
                    ["accountId"] = GetStringValue(values, "accountId")
                };

                return (id, ipAddress, row);
            })
            .Where(item => item.row is not null && !string.IsNullOrWhiteSpace(item.ipAddress))
            .ToList();

        if (terminalRows.Count == 0)
        {
            throw new InvalidOperationException("文件未包含有效表头或数据行");
        }

        // Any row with an IP, an audio asset and a trigger key adds one recording to that IP, and
        // a missing or unreadable volume becomes 20. Grouping ignores case, so "AB::1" and "ab::1"
        // share one list.
        var audioGroups = normalizedRows
            .Select(values =>
            {
                var id = GetStringValue(values, "id");
                var ipAddress = GetStringValue(values, "ipAddress");
                var assetName = GetStringValue(values, "audioAsset");
                var triggerKey = GetStringValue(values, "triggerKey");
                var volumeText = GetStringValue(values, "volume");
                return (id, ipAddress, assetName, triggerKey, volumeText);
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.ipAddress) && !string.IsNullOrWhiteSpace(item.assetName) && !string.IsNullOrWhiteSpace(item.triggerKey))
            .GroupBy(item => item.ipAddress, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => new TerminalBatchImportAudioItem(item.assetName, item.triggerKey, ParseInteger(item.volumeText, 20))).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Every row with an IP becomes an item, so a second row that repeats an IP only to add
        // another recording also yields a terminal item, which Import then reports as a duplicate
        // within the file. isEnabled defaults to true and httpPort to 80.
        return terminalRows
            .Select(item => new TerminalBatchImportItem(
                item.id ?? string.Empty,
                item.ipAddress!,
                item.row!.GetValueOrDefault("name") ?? string.Empty,
                item.row.GetValueOrDefault("model") ?? string.Empty,
                item.row.GetValueOrDefault("macAddress") ?? string.Empty,
                item.row.GetValueOrDefault("firmwareVersion") ?? string.Empty,
                ParseBoolean(item.row.GetValueOrDefault("isEnabled"), true),
                item.row.GetValueOrDefault("username") ?? string.Empty,
                item.row.GetValueOrDefault("password") ?? string.Empty,
                ParseInteger(item.row.GetValueOrDefault("httpPort"), 80),
                1000,
                GetStringValue(item.row, "accountId") ?? string.Empty,
                1,
                audioGroups.GetValueOrDefault(item.ipAddress!, [])))
            .ToList();
    }

    /// <summary>
    /// Columns are mapped by position: A is id, B is name, C is ipAddress, and so on up to J for
    /// httpPort. No column is mapped to accountId, audioAsset, triggerKey or volume, so Excel rows
    /// never carry those keys.
    /// </summary>
    private static Dictionary<string, string?> BuildExcelRow(IReadOnlyDictionary<string, string?> values)
    {
        var headers = new[] { "id", "name", "ipAddress", "model", "macAddress", "firmwareVersion", "isEnabled", "username", "password", "httpPort" };
        var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        if (values.Count == 1 && values.Keys.FirstOrDefault() == "A" && values.Values.FirstOrDefault()?.Contains(',') == true)
        {
            var fields = ParseCsvLine(values.Values.First() ?? string.Empty);
            for (var i = 0; i < headers.Length; i++)
            {
                row[headers[i]] = fields.Length > i ? fields[i] : null;
            }

            return row;
        }

        for (var i = 0; i < headers.Length; i++)
        {
            var columnName = ((char)('A' + i)).ToString();
            row[headers[i]] = values.TryGetValue(columnName, out var value) ? value : null;
        }

        return row;
    }

    /// <summary>
    /// Splits one line on commas outside double quotes. Inside quotes, a doubled quote becomes one
    /// literal quote. Every field is trimmed, including quoted ones. Example: a,"b,c","d""e" gives
    /// a, b,c and d"e. Line breaks inside quotes are not supported, because the caller already
    /// split the file into lines.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }

    /// <summary>
    /// Header lookup ignores case, so "ID", "Id" and "id" all map to "id"; each English key also
    /// maps to itself.
    /// </summary>
    private static Dictionary<string, string> buildAliasMap()
        => new(StringComparer.OrdinalIgnoreCase)
        {
            ["id"] = "id",
            ["设备ID"] = "id",
            ["设备Id"] = "id",
            ["设备编号"] = "id",
            ["终端设备ID"] = "id",
            ["name"] = "name",
            ["设备名称"] = "name",
            ["显示名称"] = "name",
            ["ipAddress"] = "ipAddress",
            ["设备IP"] = "ipAddress",
            ["设备IP地址"] = "ipAddress",
            ["设备IP地（址"] = "ipAddress",
            ["model"] = "model",
            ["设备型号"] = "model",
            ["macAddress"] = "macAddress",
            ["MAC地址"] = "macAddress",
            ["固件版本号"] = "firmwareVersion",
            ["固件版本"] = "firmwareVersion",
            ["isEnabled"] = "isEnabled",
            ["是否启用"] = "isEnabled",
            ["accountId"] = "accountId",
            ["账户id"] = "accountId",
            ["账户ID"] = "accountId",
            ["账户编号"] = "accountId",
            ["username"] = "username",
            ["账户名"] = "username",
            ["账户名称"] = "username",
            ["设备账户"] = "username",
            ["password"] = "password",
            ["密码"] = "password",
            ["httpPort"] = "httpPort",
            ["访问端口"] = "httpPort",
            ["audioAsset"] = "audioAsset",
            ["音频名称"] = "audioAsset",
            ["音频资产"] = "audioAsset",
            ["triggerKey"] = "triggerKey",
            ["列表键"] = "triggerKey",
            ["触发键"] = "triggerKey",
            ["volume"] = "volume",
            ["音量"] = "volume"
        };

    /// <summary>
    /// Returns null for unknown headers; ParseCsv then falls back to the trimmed header text.
    /// </summary>
    private static string? normalizeHeader(string header, IReadOnlyDictionary<string, string> aliasMap)
        => aliasMap.TryGetValue(header.Trim(), out var normalized) ? normalized : null;

    /// <summary>
    /// Returns null both for a missing key and for a null value, and trims any value that is
    /// present.
    /// </summary>
    private static string? GetStringValue(IReadOnlyDictionary<string, string?> values, string key)
        => values.TryGetValue(key, out var value) ? value?.Trim() : null;

    private static int ParseInteger(string? text, int fallback)
        => int.TryParse(text?.Trim(), out var value) ? value : fallback;

    /// <summary>
    /// Any number is read first and only 1 means true: "1" gives true, while "0" and "2" give
    /// false. Then "true" and "false" are tried. Blank or other text gives the fallback.
    /// </summary>
    private static bool ParseBoolean(string? text, bool fallback)
        => decimal.TryParse(text?.Trim(), out var number) ? number == 1 : bool.TryParse(text?.Trim(), out var boolean) ? boolean : fallback;

    /// <summary>
    /// Examples: 35 becomes 20 and -3 becomes 0.
    /// </summary>
    private static int normalizedVolume(int volume)
        => Math.Clamp(volume, 0, 20);

    /// <summary>
    /// Lines are joined with the platform's newline and there is no trailing newline; headers are
    /// not escaped.
    /// </summary>
    private static string BuildCsv(string[] headers, IEnumerable<string[]> rows)
    {
        var lines = new List<string> { string.Join(',', headers) };
        lines.AddRange(rows.Select(row => string.Join(',', row.Select(EscapeCsv))));

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Quotes are doubled first, then the field is wrapped in quotes if it contains a comma, quote,
    /// CR or LF. Example: say "hi" becomes "say ""hi""". A null value is written as an empty field.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        var normalized = value ?? string.Empty;
        var encoded = normalized.Replace("\"", "\"\"");
        var needsQuotes = encoded.IndexOfAny([',', '"', '\r', '\n']) >= 0;
        return needsQuotes ? $"\"{encoded}\"" : encoded;
    }

    /// <summary>
    /// Returns one of three shapes: all null with a 404 result when the terminal is missing,
    /// terminal with a 400 result when its IP is not valid IPv4, or terminal with base URL and a
    /// null result when both checks pass.
    /// </summary>
    private async Task<(TerminalDto? Terminal, Uri? BaseUrl, ActionResult? Result)> TryLoadTerminalAsync(string id, CancellationToken cancellationToken)
    {
        var terminal = await terminalRepository.GetByIdAsync(id, cancellationToken);
        if (terminal is null)
        {
            return (null, null, NotFound());
        }

        if (!baseUrlOf(terminal.IpAddress, out var baseUrl))
        {
            return (terminal, null, BadRequest(new { message = "终端 IP 地址无效" }));
        }

        return (terminal, baseUrl, null);
    }

    private bool baseUrlOf(string ipAddress, out Uri baseUrl)
    {
        if (!string.IsNullOrWhiteSpace(ipAddress) && deviceClient.IsValidIpv4Address(ipAddress.Trim()))
        {
            baseUrl = new Uri($"http://{ipAddress.Trim()}");
            return true;
        }

        baseUrl = null!;
        return false;
    }

    private static TerminalCommandResultDto BuildResult(bool success, string message)
        => new(success, message);

    /// <summary>
    /// Line index 1 or 2 is kept; anything else, such as 0 or 3, becomes 1.
    /// </summary>
    private static int normalizedSipLineIndex(int lineIndex)
        => lineIndex is >= 1 and <= 2 ? lineIndex : 1;

    /// <summary>
    /// A zone id that the resolver accepts is returned trimmed; any other value falls back to the
    /// resolver's fallback zone.
    /// </summary>
    private static string ResolveItemZoneId(TerminalBatchImportItem item, TerminalZoneResolver resolver)
        => resolver.IsValid(item.ZoneId) ? item.ZoneId.Trim() : resolver.FallbackZoneId;

    /// <summary>
    /// A blank item zone uses the batch default when building the resolver. After that, a non-null
    /// item zone is returned trimmed even if it is blank; only a null zone takes the resolver's
    /// fallback.
    /// </summary>
    private async Task<(string ZoneId, TerminalZoneResolver? Resolver)> resolveItemZoneContextAsync(TerminalBatchImportItem item, string batchZoneId, CancellationToken cancellationToken)
    {
        var targetZoneId = string.IsNullOrWhiteSpace(item.ZoneId) ? batchZoneId : item.ZoneId.Trim();
        var resolver = await terminalRepository.CreateZoneResolverAsync("import_terminal", targetZoneId, cancellationToken);
        if (resolver is null)
        {
            return (targetZoneId, null);
        }

        return (item.ZoneId?.Trim() ?? resolver.FallbackZoneId, resolver);
    }

    private static string? typedAccountId(TerminalBatchImportItem item)
        => string.IsNullOrWhiteSpace(item.AccountId) ? null : item.AccountId.Trim();

    /// <summary>
    /// With account "acc" and sequence 7, the shared form is AudioAssets/shared-typed/acc-0007 and
    /// the other form is AudioAssets/typed/&lt;terminal id&gt;/acc-0007.
    /// </summary>
    private static string typedStorageLocation(string audioRootPath, string sharedTerminalId, string terminalId, string accountId, int terminalSequenceNo)
        => string.Equals(sharedTerminalId, terminalId, StringComparison.Ordinal)
            ? Path.Combine(audioRootPath, "shared-typed", $"{sanitizeStoragePathSegment(accountId)}-{terminalSequenceNo:0000}")
            : Path.Combine(audioRootPath, "typed", sanitizeStoragePathSegment(terminalId), $"{sanitizeStoragePathSegment(accountId)}-{terminalSequenceNo:0000}");

    /// <summary>
    /// Runs of characters that are not allowed in file names collapse into single underscores, and
    /// spaces become underscores, so "a/b c" becomes "a_b_c". A value that ends up empty becomes
    /// "unnamed".
    /// </summary>
    private static string sanitizeStoragePathSegment(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var safeValue = string.Join('_', (value ?? string.Empty).Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).Trim();
        return string.IsNullOrWhiteSpace(safeValue) ? "unnamed" : safeValue.Replace(' ', '_');
    }
}

public sealed record CreateTerminalRequest(
    string Name,
    string? IpAddress,
    string? Model,
    string? MacAddress,
    string? FirmwareVersion,
    string Username = "admin",
    string Password = "admin",
    int HttpPort = 80,
    string? ZoneId = null,
    int SipLineIndex = 1);

public sealed record TerminalCommandResultDto(bool Success, string Message);

public sealed record SetTerminalVolumeRequest(int Volume);

public sealed record SetTerminalHandFreeVolumeRequest(int Level);

public sealed record UpdateTerminalRequest(
    string Name,
    string? IpAddress,
    string? ZoneId,
    string? Model,
    string? MacAddress,
    string? FirmwareVersion,
    string? Username,
    string? Password,
    int HttpPort,
    string? SipExtension,
    string? SipPassword,
    int SipLineIndex);

/// <summary>
/// Pairs a reachability flag with the probe method used, the elapsed time in milliseconds, a detail
/// text and the address that was probed.
/// </summary>
public sealed record TerminalPingResultDto(bool Reachable, string Method, int ElapsedMilliseconds, string Detail, string IpAddress);
