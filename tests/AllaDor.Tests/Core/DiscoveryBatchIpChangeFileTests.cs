/*
 * Tests the Excel import for batch IP changes. FillTemplate reads the header row of the generated
 * template, builds a DataTable with those headers as columns and writes the given rows as a new
 * workbook stream. The first test parses that workbook and previews it against terminals in the
 * ledger; the second checks that a non-xlsx name, unreadable bytes and a sheet without the
 * expected headers are all rejected.
 */
using System.Data;
using AllaDor.Contracts.Models;
using AllaDor.Core.Services;
using AllaDor.Device.Control;
using MiniExcelLibs;

namespace AllaDor.Tests.Core;

public sealed class DiscoveryBatchIpChangeFileTests
{
    private static MemoryStream FillTemplate(params object?[][] rows)
    {
        var (template, _) = DiscoveryBatchIpChangeFileParser.BuildTemplate();
        // Read without a header row, the template's first row holds the header texts, which become
        // the DataTable's columns in order.
        var headers = (IDictionary<string, object?>)new MemoryStream(template).Query().First();
        var table = new DataTable();
        foreach (var header in headers.Values)
            table.Columns.Add((string)header!, typeof(object));
        foreach (var row in rows)
            table.Rows.Add(row);
        var stream = new MemoryStream();
        // SaveAs writes the column names as the header row; Position is reset so the parser reads
        // from the start.
        stream.SaveAs(table);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void FilledTemplate_ParsesAndPreviews_AgainstLedger()
    {
        var state = new AppState();
        state.Config.Terminals.Add(new Terminal { Name = "A", IpAddress = "10.0.0.5" });
        state.Config.Terminals.Add(new Terminal { Name = "B", IpAddress = "10.0.0.9" });
        // The second row is all null, and the numeric password 123456 tests conversion of a number
        // cell to text.
        using var file = FillTemplate(
            ["10.0.0.5", "10.0.0.50", "255.255.255.0", "10.0.0.1", "10.0.0.1", "8.8.8.8", "admin", 123456],
            [null, null, null, null, null, null, null, null],
            ["10.0.0.6", "10.0.0.9", "255.255.255.0", "10.0.0.1", "10.0.0.1", "8.8.8.8", "admin", "pw"],
            ["10.0.0.7", "10.0.0.7", "255.255.255.0", "10.0.0.1", "10.0.0.1", "8.8.8.8", "admin", "pw"]);

        var rows = DiscoveryBatchIpChangeFileParser.Parse(file, "ips.XLSX");
        var preview = new DiscoveryBatchIpChangeService(new SylaraDeviceControlService(), new TerminalService(state)).Preview(rows);

        Assert.Equal([2, 4, 5], rows.Select(r => r.LineNumber));
        Assert.Equal("123456", rows[0].Password);
        Assert.Equal((3, 1, 1, 1), (preview.TotalCount, preview.ValidCount, preview.ErrorCount, preview.SkippedCount));
        Assert.True(preview.Items[0].LedgerMatched);
        Assert.Equal("新 IP 已被设备「B」占用。", preview.Items[1].ErrorMessage);
    }

    [Fact]
    public void Parse_RejectsOtherFilesAndForeignHeaders()
    {
        // A csv name is refused, and two bytes under an xlsx name fail as an unreadable workbook;
        // both raise InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => DiscoveryBatchIpChangeFileParser.Parse(new MemoryStream([1, 2]), "ips.csv"));
        Assert.Throws<InvalidOperationException>(() => DiscoveryBatchIpChangeFileParser.Parse(new MemoryStream([1, 2]), "ips.xlsx"));

        var other = new MemoryStream();
        other.SaveAs(new[] { new Dictionary<string, object?> { ["IP"] = "10.0.0.5" } });
        other.Position = 0;
        // A workbook whose only header is IP is refused, and the message names the missing 原IP
        // column.
        var error = Assert.Throws<InvalidOperationException>(() => DiscoveryBatchIpChangeFileParser.Parse(other, "x.xlsx"));
        Assert.Contains("原IP", error.Message);
    }
}
