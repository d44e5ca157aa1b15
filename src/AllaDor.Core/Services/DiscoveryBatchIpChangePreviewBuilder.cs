/*
 * Checks a batch of IP-change rows and builds a preview with one verdict per row, without
 * contacting devices or changing terminals. Build passes each row in file order to BuildItem,
 * along with two case-insensitive sets of the old and new addresses accepted so far, so when two
 * rows share an address the later row is the one flagged. BuildItem stops at the first failed
 * check and marks the item through Invalid. It reads the terminal list only for the ledger match
 * and the address-conflict check.
 */
using AllaDor.Contracts.Devices;
using System.Net;
using System.Net.Sockets;

namespace AllaDor.Core.Services;

internal static class DiscoveryBatchIpChangePreviewBuilder
{
    public static DiscoveryBatchIpChangePreviewResult Build(
        IReadOnlyList<DiscoveryBatchIpChangeRow> rows,
        TerminalService terminals)
    {
        var seenOld = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNew = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<DiscoveryBatchIpChangePreviewItem>(rows.Count);

        foreach (var row in rows)
            items.Add(BuildItem(row, terminals, seenOld, seenNew));

        // Each item lands in exactly one count. Skipped items keep Valid true but count only as
        // skipped, so the three counts always add up to TotalCount.
        return new DiscoveryBatchIpChangePreviewResult
        {
            Items = items,
            TotalCount = items.Count,
            ValidCount = items.Count(x => x.Valid && !x.Skipped),
            ErrorCount = items.Count(x => !x.Valid && !x.Skipped),
            SkippedCount = items.Count(x => x.Skipped)
        };
    }

    private static DiscoveryBatchIpChangePreviewItem BuildItem(
        DiscoveryBatchIpChangeRow row,
        TerminalService terminals,
        ISet<string> seenOld,
        ISet<string> seenNew)
    {
        // All later checks and the apply step use these trimmed values. The password is kept as
        // entered, so any surrounding spaces stay part of it.
        var item = new DiscoveryBatchIpChangePreviewItem
        {
            LineNumber = row.LineNumber,
            OldIpAddress = row.OldIpAddress.Trim(),
            NewIpAddress = row.NewIpAddress.Trim(),
            SubnetMask = row.SubnetMask.Trim(),
            Gateway = row.Gateway.Trim(),
            PrimaryDns = row.PrimaryDns.Trim(),
            SecondaryDns = row.SecondaryDns.Trim(),
            Username = row.Username.Trim(),
            Password = row.Password
        };

        // An all-space username fails, but an all-space password passes, because the password
        // check only tests for emptiness.
        if (string.IsNullOrWhiteSpace(item.Username))
            return Invalid(item, "用户名不能为空。");
        if (string.IsNullOrEmpty(item.Password))
            return Invalid(item, "密码不能为空。");

        if (!TryParseIp(item.OldIpAddress, out var err))
            return Invalid(item, err);
        if (!TryParseIp(item.NewIpAddress, out err))
            return Invalid(item, err);
        // All six addresses are required. The four network fields get a field name put in front of
        // the shared error text from TryParseIp.
        if (!TryParseIp(item.SubnetMask, out err))
            return Invalid(item, "子网掩码" + err);
        if (!TryParseIp(item.Gateway, out err))
            return Invalid(item, "网关" + err);
        if (!TryParseIp(item.PrimaryDns, out err))
            return Invalid(item, "主 DNS" + err);
        if (!TryParseIp(item.SecondaryDns, out err))
            return Invalid(item, "次 DNS" + err);

        // The old address is recorded only after every syntax check has passed, so a malformed row
        // does not make a later valid row with the same old IP a duplicate.
        if (!seenOld.Add(item.OldIpAddress))
            return Invalid(item, "原 IP 在文件中重复。");

        item.LedgerMatched = terminals.GetAll().Any(t =>
            string.Equals(t.IpAddress, item.OldIpAddress, StringComparison.OrdinalIgnoreCase));

        // Identical addresses make the row a valid no-op. Returning before the new-IP set and the
        // conflict check means the terminal already at that address is not counted as a conflict.
        if (string.Equals(item.OldIpAddress, item.NewIpAddress, StringComparison.OrdinalIgnoreCase))
        {
            item.Skipped = true;
            item.Valid = true;
            return item;
        }

        if (!seenNew.Add(item.NewIpAddress))
            return Invalid(item, "新 IP 在文件中重复。");

        var conflict = terminals.GetAll().FirstOrDefault(t =>
            string.Equals(t.IpAddress, item.NewIpAddress, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(t.IpAddress, item.OldIpAddress, StringComparison.OrdinalIgnoreCase));
        if (conflict != null)
            return Invalid(item, $"新 IP 已被设备「{conflict.Name}」占用。");

        item.Valid = true;
        return item;
    }

    private static DiscoveryBatchIpChangePreviewItem Invalid(DiscoveryBatchIpChangePreviewItem item, string message)
    {
        item.Valid = false;
        item.ErrorMessage = message;
        return item;
    }

    private static bool TryParseIp(string value, out string error)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            error = "不能为空。";
            return false;
        }

        // IPv6 text parses but fails the address-family check, so only IPv4 is accepted.
        if (!IPAddress.TryParse(value.Trim(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
        {
            error = "不是有效的 IPv4 地址。";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
