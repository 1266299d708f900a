using System.Text;

namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>One CSV in the Insights format.</summary>
public sealed record InsightsFile(string Name, byte[] Content, int Rows);

/// <summary>
/// Writes customer data as Insights csv: header on the first row, dates
/// yyyy-MM-dd, entry types from a fixed list, one voucher/bill line per row, at most
/// 150,000 data rows per file.
/// </summary>
public static class InsightsExport
{
    /// <summary>Insights' per-file cap on data rows.</summary>
    public const int MaxRows = 150_000;

    static readonly string[] AccountHeader =
    [
        "EntryType", "VoucherNo", "VoucherDate", "LedgerName", "LedgerGroup", "Debit", "Credit", "Narration", "BillNo",
    ];

    static readonly string[] BusinessHeader =
    [
        "RowType", "DocNo", "DocDate", "DueDate", "PartyName", "ItemName", "Category", "Unit", "Qty", "Rate",
        "DiscountAmount", "TaxRate", "InvoiceTotal", "BalanceAmount",
    ];

    /// <summary>How many voucher rows the mapping holds.</summary>
    public static int VoucherLines(IReadOnlyList<TableMapping> mappings)
        => mappings.Where(m => m.Section == "vouchers").Sum(m => m.Table.Rows.Count);

    /// <summary>
    /// The account-data csv family - masters and vouchers together, each voucher line carrying its
    /// ledger's group.
    /// </summary>
    public static List<InsightsFile> AccountData(IReadOnlyList<TableMapping> mappings, int maxRows = MaxRows)
    {
        var ledgerGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var mapping in mappings.Where(m => m.Section == "accounts"))
            foreach (var row in mapping.Table.Rows)
            {
                var name = Value(mapping, row, "Name");
                if (name is not { Length: > 0 })
                    continue;
                var group = Value(mapping, row, "Group");
                // Rows typed as Group describe groups, not ledgers, so they are skipped.
                if (group is { Length: > 0 } && !Value(mapping, row, "RowType").Equals("Group", StringComparison.OrdinalIgnoreCase))
                    ledgerGroup.TryAdd(name, group);
            }
        // TryAdd keeps the first entry and accounts are read first, so a ledger's own group wins
        // over the Sundry default.
        foreach (var mapping in mappings.Where(m => m.Section == "parties"))
            foreach (var row in mapping.Table.Rows)
            {
                var name = Value(mapping, row, "Name");
                if (name is not { Length: > 0 })
                    continue;
                // Registers don't carry a group; vendors are creditors, the rest debtors.
                ledgerGroup.TryAdd(name, Value(mapping, row, "Type").StartsWith("V", StringComparison.OrdinalIgnoreCase) ? "Sundry Creditors" : "Sundry Debtors");
            }

        var lines = new List<(string Group, string[] Row)>();
        foreach (var mapping in mappings.Where(m => m.Section == "vouchers"))
        {
            // Later lines of a voucher may leave date and narration blank - carry them down.
            var current = "";
            var date = "";
            var narration = "";
            foreach (var row in mapping.Table.Rows)
            {
                var ledger = Value(mapping, row, "Ledger");
                var debit = Value(mapping, row, "Debit");
                var credit = Value(mapping, row, "Credit");
                if (debit.Length == 0 && credit.Length == 0)
                {
                    // A single amount column with a Dr/Cr marker gives the side.
                    var amount = Value(mapping, row, "Amount");
                    if (amount is { Length: > 0 })
                    {
                        // Any marker not starting with C, including a blank one, puts the amount
                        // on the debit side.
                        if (Value(mapping, row, "DrCr").StartsWith("C", StringComparison.OrdinalIgnoreCase))
                            credit = amount;
                        else
                            debit = amount;
                    }
                }
                // A row with no ledger and no amount on either side is not a voucher line.
                if (ledger.Length == 0 && debit.Length == 0 && credit.Length == 0)
                    continue;
                var type = EntryType(Value(mapping, row, "Type"));
                var voucherNo = Value(mapping, row, "VoucherNo");
                // The file's date is written yyyy-MM-dd; one that does not read as a date goes as it is.
                var vDate = IsoDate(Value(mapping, row, "Date"));
                var note = Value(mapping, row, "Narration");
                // Blank date and narration are inherited only while a non-blank voucher number
                // repeats the previous type and number. State is updated after the carry, so one
                // header row's values flow through all of its following lines.
                if (voucherNo.Length > 0 && $"{type}|{voucherNo}".Equals(current, StringComparison.OrdinalIgnoreCase))
                {
                    if (vDate.Length == 0)
                        vDate = date;
                    if (note.Length == 0)
                        note = narration;
                }
                current = $"{type}|{voucherNo}";
                narration = note;
                date = vDate;
                // The grouping key includes the date, so one voucher number used on two dates
                // becomes two groups.
                lines.Add(($"{type}|{voucherNo}|{vDate}", [type, voucherNo, vDate, ledger,
                    ledgerGroup.GetValueOrDefault(ledger, ""), debit, credit, note,
                    Value(mapping, row, "Reference")]));
            }
        }
        return Split("Insights_Vouchers", AccountHeader, lines, maxRows);
    }

    /// <summary>How many bill lines the mapping holds - charges without an item don't count.</summary>
    public static int BillLines(IReadOnlyList<TableMapping> mappings)
        => mappings.Where(m => m.Section == "bills").Sum(m => m.Table.Rows.Count(r => Value(m, r, "ItemCode").Length > 0));

    /// <summary>
    /// The item and party tables in Insights' business layout - opening stock per item, and bill
    /// lines with their item, category and party names.
    /// </summary>
    public static List<InsightsFile> BusinessData(
        IReadOnlyList<TableMapping> mappings, DateOnly? openingStockOn = null, int maxRows = MaxRows)
    {
        var itemByKey = new Dictionary<string, (string Name, string Category)>(StringComparer.OrdinalIgnoreCase);
        var partyName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<(string Doc, string[] Row)>();

        // Catalogue first, so the bills can name items and categories.
        foreach (var mapping in mappings.Where(m => m.Section == "items"))
            foreach (var row in mapping.Table.Rows)
            {
                var name = Value(mapping, row, "Name");
                if (name.Length == 0)
                    continue;
                var category = Value(mapping, row, "Category");
                // Codes and names share one dictionary. The first item to claim a key keeps it.
                if (Value(mapping, row, "Code") is { Length: > 0 } code)
                    itemByKey.TryAdd(code, (name, category));
                itemByKey.TryAdd(name, (name, category));
                // Items with a positive opening quantity become an opening-stock row.
                if (openingStockOn is { } asOn && Value(mapping, row, "Qty") is { Length: > 0 } opening
                    && Text.TryAmount(opening, out var qty, out _) && qty > decimal.Zero)
                    lines.Add(("opening|" + name,
                    [
                        "OPENING_STOCK", "OPENING", asOn.ToString("yyyy-MM-dd"), "", "",
                        name, category, Value(mapping, row, "Unit"), opening, Value(mapping, row, "Rate"),
                        "", "", "", "",
                    ]));
            }

        foreach (var mapping in mappings.Where(m => m.Section == "parties"))
            foreach (var row in mapping.Table.Rows)
            {
                var code = Value(mapping, row, "Code");
                if (code is not { Length: > 0 })
                    continue;
                var name = Value(mapping, row, "Name");
                if (name is { Length: > 0 })
                    partyName.TryAdd(code, name);
            }

        foreach (var mapping in mappings.Where(m => m.Section == "bills"))
        {
            // Charge rows with a blank date carry it down from the bill's header.
            var current = "";
            var date = "";
            var due = "";
            foreach (var row in mapping.Table.Rows)
            {
                // Any type not containing "purchase" is treated as a sale.
                var type = Text.Key(Value(mapping, row, "Type")).Contains("purchase") ? "PURCHASE" : "SALE";
                var number = Value(mapping, row, "BillNo");
                var party = Value(mapping, row, "PartyCode");
                var key = $"{type}|{number}|{party}";
                // A new bill resets date and due, so a bill never inherits them from the previous
                // bill.
                if (!key.Equals(current, StringComparison.OrdinalIgnoreCase))
                {
                    current = key;
                    date = "";
                    due = "";
                }
                if (Value(mapping, row, "BillDate") is { Length: > 0 } rowDate)
                    date = IsoDate(rowDate);
                if (Value(mapping, row, "DueDate") is { Length: > 0 } rowDue)
                    due = IsoDate(rowDue);
                // This check comes after the date capture because an item-less header row can
                // still supply the date for the charge lines below it.
                var itemKey = Value(mapping, row, "ItemCode");
                if (itemKey.Length == 0)
                    continue;
                // An unknown code yields the default tuple, whose Name is null. The output then
                // falls back to the raw code and an empty category.
                var item = itemByKey.GetValueOrDefault(itemKey);
                lines.Add((key,
                [
                    type, number, date, due, partyName.GetValueOrDefault(party, party),
                    item.Name ?? itemKey, item.Category ?? "", Value(mapping, row, "Unit"),
                    Value(mapping, row, "Qty"), Value(mapping, row, "Rate"), Value(mapping, row, "Discount"),
                    Value(mapping, row, "GstPercent"), Value(mapping, row, "Total"), Value(mapping, row, "Pending"),
                ]));
            }
        }

        return Split("Insights_Bills", BusinessHeader, lines, maxRows);
    }

    /// <summary>
    /// Packs keyed csv lines into files, keeping each key whole (a voucher's lines, a bill's
    /// charge lines) and holding to the row cap.
    /// </summary>
    static List<InsightsFile> Split(string name, string[] header, List<(string Key, string[] Row)> lines, int maxRows)
    {
        var files = new List<InsightsFile>();
        var part = new List<string[]>();
        void Flush()
        {
            if (part.Count == 0)
                return;
            // Files are numbered from 1, for example Insights_Vouchers_1.csv.
            files.Add(new InsightsFile($"{name}_{files.Count + 1}.csv", Csv(header, part), part.Count));
            part.Clear();
        }
        // GroupBy gathers every line with the same key into one group, even lines that are not
        // adjacent. Groups keep the order of each key's first appearance.
        foreach (var line in lines.GroupBy(l => l.Key, StringComparer.OrdinalIgnoreCase))
        {
            var group = line.Select(l => l.Row).ToList();
            // The part.Count guard keeps an empty file from being emitted. A group larger than
            // maxRows is never split, so it lands whole in one file above the cap. Example: with
            // 149,998 rows pending and a 3-row voucher, the pending rows are flushed and the
            // voucher opens the next file.
            if (part.Count > 0 && part.Count + group.Count > maxRows)
                Flush();
            part.AddRange(group);
        }
        // With no lines at all, no file is produced, not even a header-only one.
        Flush();
        return files;
    }

    /// <summary>One detected table, exactly as it came in, in a file of its own, named after its file (the part of
    /// a sheet's origin before " / ") and the table.</summary>
    public static InsightsFile FromTable(RawTable table)
        => new(
            $"{Path.GetFileNameWithoutExtension(table.Origin.Split(" / ")[0])}_{table.Name}.csv",
            Csv(table.Headers, table.Rows),
            table.Rows.Count);

    static string Value(TableMapping mapping, string[] row, string column)
    {
        foreach (var (index, name) in mapping.Columns)
            if (name.Equals(column, StringComparison.OrdinalIgnoreCase) && index < row.Length)
                return row[index].Trim();
        // This falls back to a mapping constant when no mapped column matches, or when its index
        // lies beyond a short row. The result is "" if there is no constant.
        return mapping.Constants.TryGetValue(column, out var constant) ? constant : "";
    }

    /// <summary>A date as yyyy-MM-dd, or the text as it is when it does not read as a date.</summary>
    static string IsoDate(string value) => Text.TryDate(value, out var d) ? d.ToString("yyyy-MM-dd") : value;

    /// <summary>A voucher type to Insights' entry type.</summary>
    static string EntryType(string voucherType)
    {
        var key = Text.Key(voucherType);
        // Order matters because keys are tested by substring. Note types are checked before
        // purchase and sale, and anything unmatched becomes JOURNAL.
        return key switch
        {
            _ when key.Contains("creditnote") => "CREDIT_NOTE",
            _ when key.Contains("debitnote") => "DEBIT_NOTE",
            _ when key.Contains("receipt") => "RECEIPT",
            _ when key.Contains("payment") => "PAYMENT",
            _ when key.Contains("contra") => "CONTRA",
            _ when key.Contains("purchase") => "PURCHASE",
            _ when key.Contains("sale") => "SALE",
            _ when key.Contains("opening") => "OPENING",
            _ => "JOURNAL",
        };
    }

    /// <summary>
    /// Quotes are doubled inside quoted cells. For example, a"b,c becomes "a""b,c".
    /// </summary>
    internal static string Cell(string v)
        => v.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;

    static byte[] Csv(IReadOnlyList<string> header, IEnumerable<string[]> rows)
    {
        var sb = new StringBuilder();
        sb.AppendJoin(',', header.Select(Cell)).Append("\r\n");
        foreach (var row in rows)
            sb.AppendJoin(',', Enumerable.Range(0, header.Count).Select(i => Cell(i < row.Length ? row[i] : ""))).Append("\r\n");
        // The UTF-8 byte-order mark is placed before the text.
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(sb.ToString())];
    }
}
