/*
 * Builds and reads the Excel workbook used for batch IP changes. The template holds only the
 * header row. Parse reads raw rows without header mapping, finds each header's column key in the
 * first row, then turns every later non-blank row into a DiscoveryBatchIpChangeRow carrying its
 * sheet line number. Bad input surfaces as InvalidOperationException with a user-facing message.
 */
using System.Data;
using System.Globalization;
using AllaDor.Contracts.Devices;
using MiniExcelLibs;

namespace AllaDor.Core.Services;

/// <summary>批量改 IP 的 Excel 模板生成与解析（首行为表头）。</summary>
public static class DiscoveryBatchIpChangeFileParser
{
    public const string TemplateFileName = "批量修改IP模板.xlsx";

    /// <summary>
    /// The order matters: Parse maps values[0] to values[7] onto row fields by position in this
    /// array.
    /// </summary>
    private static readonly string[] Headers = ["原IP", "新IP", "子网掩码", "网关", "主DNS", "备用DNS", "用户名", "密码"];

    public static (byte[] Bytes, string FileName) BuildTemplate()
    {
        var table = new DataTable();
        foreach (var header in Headers)
            table.Columns.Add(header);

        using var stream = new MemoryStream();
        // Writes the table's column names as the sheet's only row.
        stream.SaveAs(table);
        return (stream.ToArray(), TemplateFileName);
    }

    public static IReadOnlyList<DiscoveryBatchIpChangeRow> Parse(Stream stream, string fileName)
    {
        // The format is judged only by the file name's extension.
        if (!string.Equals(Path.GetExtension(fileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请上传 Excel（.xlsx）文件。");

        List<IDictionary<string, object?>> sheet;
        try
        {
            // Without header mapping, each row is a dictionary keyed by column identifier, and the
            // header text is just the first row's values.
            sheet = stream.Query(useHeaderRow: false, excelType: ExcelType.XLSX)
                .Cast<IDictionary<string, object?>>()
                .ToList();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("无法读取 Excel 文件：" + ex.Message);
        }

        if (sheet.Count == 0)
            throw new InvalidOperationException("文件为空，请使用下载的模板填写。");

        // Headers are matched ignoring spaces and case, so "新 IP" matches "新IP", and columns may
        // come in any order. A header that is not found gives a default pair with a null Key,
        // which throws naming that header. Extra columns are ignored.
        var columns = Headers
            .Select(header => sheet[0].FirstOrDefault(cell => string.Equals(
                    Text(cell.Value).Replace(" ", string.Empty), header, StringComparison.OrdinalIgnoreCase)).Key
                ?? throw new InvalidOperationException($"缺少「{header}」列，请使用下载的模板填写。"))
            .ToArray();

        var rows = new List<DiscoveryBatchIpChangeRow>();
        for (var i = 1; i < sheet.Count; i++)
        {
            // A missing cell becomes an empty string.
            var values = columns.Select(column => Text(sheet[i].TryGetValue(column, out var value) ? value : null)).ToArray();
            // Fully blank rows are skipped, but later rows still keep their true line numbers.
            if (values.All(string.IsNullOrEmpty))
                continue;

            rows.Add(new DiscoveryBatchIpChangeRow
            {
                LineNumber = i + 1,
                OldIpAddress = values[0],
                NewIpAddress = values[1],
                SubnetMask = values[2],
                Gateway = values[3],
                PrimaryDns = values[4],
                SecondaryDns = values[5],
                Username = values[6],
                Password = values[7]
            });
        }

        return rows;
    }

    /// <summary>
    /// Converts with the invariant culture so numbers are not localised, and turns null into an
    /// empty string after trimming.
    /// </summary>
    private static string Text(object? value) =>
        Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
}
