/*
 * Recognises four Busy report exports by a title cell near the top of a grid and turns each into
 * RawTable rows and notes on a SourceReadResult. TryRead finds the title, sends the grid to the
 * matching reader, and turns any exception into a note and a false result. Each reader looks for a
 * header row within eight rows of the title, resolves its columns by key prefix, and walks the
 * rows below it. The Account Ledger reader splits the sheet into per-ledger blocks of entries and
 * opening balances. It sorts ledgers into customers, vendors and plain ledgers, regroups entries
 * into vouchers, and spreads each customer's outstanding over their newest sales.
 */
using System.Text.RegularExpressions;
using static GalvoTro.Accounting.MigrationHub.Engine.Text;

namespace GalvoTro.Accounting.MigrationHub.Engine;

/* The "excel report" exports from Busy.
 *
 * A ledger workbook carries opening balances, closing balances and the ledger groups, but no voucher numbers and no
 * party sides (who is a customer, who is a vendor).  Busy's "Excel Reports" give that layer:
 *   • List of Account Groups – every group with its primary flag and Under group
 *   • Account Ledger – one block per ledger with opening balance, every voucher and the closing balance
 *   • Sales Register / Purchase Register – one row per invoice with date, party and amount
 * From the Account Ledger the voucher numbers and the opposite side of every entry are recovered, so the migration
 * rebuilds vouchers, customers, vendors and ledgers, and the outstanding of every customer is placed on their newest
 * invoices. */
public static class BusyReports
{
    /// <summary>
    /// Compared with Key of a cell, and only within the first eight rows, so a title printed lower
    /// down is not recognised.
    /// </summary>
    static readonly HashSet<string> Titles = new() { "accountledger", "listofaccountgroups", "salesregister", "purchaseregister" };

    /// <summary>
    /// Nature is looked up only for groups written with an empty parent in Groups; a top-level name
    /// not listed here gets an empty nature.
    /// </summary>
    static readonly Dictionary<string, string> PrimaryNature = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Capital Account"] = "Equity", ["Profit & Loss"] = "Equity",
        ["Current Assets"] = "Asset", ["Fixed Assets"] = "Asset", ["Investments"] = "Asset",
        ["Pre-Operative Expenses"] = "Asset", ["Suspense Account"] = "Asset",
        ["Current Liabilities"] = "Liability", ["Loans (Liability)"] = "Liability",
        ["Sale"] = "Income", ["Income (Direct/Opr.)"] = "Income", ["Income (Indirect)"] = "Income",
        ["Purchase"] = "Expense", ["Expenses (Direct/Mfg.)"] = "Expense", ["Expenses (Indirect/Admn.)"] = "Expense",
    };

    /// <summary>
    /// Short and full spellings map to one canonical name, so "Sale" and "Sales" entries share a
    /// voucher key; lookups ignore case.
    /// </summary>
    static readonly Dictionary<string, string> VchTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Sale"] = "Sales", ["SlRt"] = "CreditNote", ["Purc"] = "Purchase", ["PrRt"] = "DebitNote",
        ["Rcpt"] = "Receipt", ["Pymt"] = "Payment", ["Jrnl"] = "Journal", ["Cont"] = "Contra",
        ["Sales"] = "Sales", ["Purchase"] = "Purchase", ["Receipt"] = "Receipt", ["Payment"] = "Payment", ["Journal"] = "Journal", ["Contra"] = "Contra",
        ["Credit Note"] = "CreditNote", ["Debit Note"] = "DebitNote",
    };

    /// <summary>
    /// Returns false when no known title is found, so the caller can try other readers on the same
    /// grid.
    /// </summary>
    public static bool TryRead(string origin, List<string[]> grid, SourceReadResult res)
    {
        var title = FindTitle(grid, out var titleRow);
        if (title is null) return false;
        try
        {
            return title switch
            {
                "listofaccountgroups" => Groups(origin, grid, titleRow, res),
                "accountledger" => AccountLedger(origin, grid, titleRow, res),
                "salesregister" => Register(origin, grid, titleRow, res, "Sales"),
                "purchaseregister" => Register(origin, grid, titleRow, res, "Purchase"),
                _ => false,
            };
        }
        catch (Exception ex)
        {
            // Any failure inside a reader becomes a note and false rather than ending the whole
            // read.
            res.Notes.Add($"{origin}: Busy report could not be understood ({ex.Message}) - map it by hand.");
            return false;
        }
    }

    static string FindTitle(List<string[]> grid, out int row)
    {
        row = -1;
        // Checks at most the first three non-empty cells of each of the first eight rows; the
        // first match wins and row stays -1 when none matches.
        for (var i = 0; i < Math.Min(8, grid.Count); i++)
            foreach (var c in grid[i].Where(c => c.Length > 0).Take(3))
            {
                var key = Key(c);
                if (!Titles.Contains(key)) continue;
                row = i; return key;
            }
        return null;
    }

    /// <summary>A header-bearing row just below the title, holding a cell named <paramref name="first"/>.</summary>
    static int HeaderRow(List<string[]> grid, int from, string first)
    {
        // The search starts at the title row itself and needs a cell whose key equals first
        // exactly; -1 makes every reader give up.
        for (var i = from; i < Math.Min(grid.Count, from + 8); i++)
            if (grid[i].Any(c => Key(c) == first)) return i;
        return -1;
    }

    static int Col(string[] header, params string[] startsWith)
    {
        for (var i = 0; i < header.Length; i++)
            if (startsWith.Any(s => Key(header[i]).StartsWith(s))) return i;
        return -1;
    }

    /// <summary>
    /// An index of -1 from a missing column reads as empty, which lets optional columns such as
    /// narration or primary simply stay blank.
    /// </summary>
    static string Cell(string[] r, int i) => i >= 0 && i < r.Length ? Clean(r[i]) : "";

    // ---------------------------------------------------------------------- account groups → nature + parent
    static bool Groups(string origin, List<string[]> grid, int titleRow, SourceReadResult res)
    {
        var header = HeaderRow(grid, titleRow, "name");
        if (header < 0) return false;
        var h = grid[header];
        // If primary or under is missing, every group reads as non-primary with no parent, so all
        // land at top level with a nature lookup.
        var name = Col(h, "name"); var primary = Col(h, "primary"); var under = Col(h, "under");
        var t = new RawTable { Name = "Account groups", Origin = origin, KnownSection = "accounts", Headers = new[] { "RowType", "Name", "Group", "Nature" } };
        for (var i = header + 1; i < grid.Count; i++)
        {
            var n = Cell(grid[i], name);
            if (n.Length == 0) continue;
            var pg = Cell(grid[i], under);
            var yes = Key(Cell(grid[i], primary));
            var isPrimary = yes is "y" or "yes";
            if (n.Equals("Revenue Accounts", StringComparison.OrdinalIgnoreCase)) continue;  // Busy's synthetic summary group
            // A primary group, a blank parent, or a parent of Revenue Accounts leaves the group at
            // top level.
            var groupName = isPrimary || pg.Length == 0 || pg.Equals("Revenue Accounts", StringComparison.OrdinalIgnoreCase) ? "" : pg;
            // E.g. primary "Sale" gives Group, Sale, "", Income; "Sundry Debtors" under "Current
            // Assets" gives Group, Sundry Debtors, Current Assets, "".
            t.Rows.Add(["Group", n, groupName, groupName.Length == 0 ? PrimaryNature.GetValueOrDefault(n) ?? "" : ""]);
            // RowNos holds the 1-based grid row of each output row and must stay parallel to Rows.
            t.RowNos.Add(i + 1);
        }
        if (t.Rows.Count == 0) return false;
        res.Tables.Add(t);
        res.Notes.Add($"Busy · {origin}: {t.Rows.Count} account groups (nature set from Busy's primary groups).");
        return true;
    }

    // ---------------------------------------------------------------------- sales / purchase register → invoices
    static bool Register(string origin, List<string[]> grid, int titleRow, SourceReadResult res, string type)
    {
        var header = HeaderRow(grid, titleRow, "date");
        if (header < 0) return false;
        var h = grid[header];
        // The date column exists because the header row was chosen for holding a "date" cell; the
        // other three must be found here.
        var date = Col(h, "date"); var vch = Col(h, "vch", "bill", "invoice");
        var account = Col(h, "account", "party", "particular"); var total = Col(h, "total", "amount", "net");
        if (vch < 0 || account < 0 || total < 0) return false;
        var t = new RawTable { Name = $"{type} register", Origin = origin, KnownSection = "bills", Headers = new[] { "Type", "PartyCode", "BillNo", "BillDate", "Total", "Pending" } };
        var skipped = 0;
        for (var i = header + 1; i < grid.Count; i++)
        {
            var r = grid[i];
            var party = Cell(r, account); var no = Cell(r, vch);
            // Rows lacking a number, party or date are dropped without being counted as skipped.
            if (no.Length == 0 || party.Length == 0 || Cell(r, date).Length == 0) continue;
            // An unreadable or non-positive total counts as skipped; Pending is left empty for
            // register invoices.
            if (!TryAmount(Cell(r, total), out var amount, out _) || amount <= 0m) { skipped++; continue; }   // summary rows
            if (Key(party).Contains("cancelled")) { skipped++; continue; }
            t.Rows.Add([type, party, no, Cell(r, date), Num(amount), ""]);
            t.RowNos.Add(i + 1);
        }
        if (t.Rows.Count == 0) return false;
        res.Tables.Add(t);
        // The skipped count appears in the note only when it is above zero.
        res.Notes.Add($"Busy · {origin}: {t.Rows.Count} {type.ToLowerInvariant()} invoices{(skipped > 0 ? $" ({skipped} cancelled / zero-value skipped)" : "")}.");
        return true;
    }

    // ---------------------------------------------------------------------- account ledger → opening/closing + vouchers
    static bool AccountLedger(string origin, List<string[]> grid, int titleRow, SourceReadResult res)
    {
        var header = HeaderRow(grid, titleRow, "date");
        if (header < 0) return false;
        var h = grid[header];
        var date = Col(h, "date"); var vchType = Col(h, "type"); var vch = Col(h, "vch");
        // Voucher number and narration are optional; a missing one reads as empty for every row.
        var account = Col(h, "account"); var dr = Col(h, "debit"); var cr = Col(h, "credit"); var narr = Col(h, "short", "narration");
        if (date < 0 || vchType < 0 || account < 0 || dr < 0 || cr < 0) return false;

        var entries = new List<Entry>();
        // Only an OpBal row with a non-zero side is stored, and a later OpBal for the same block
        // replaces the earlier one.
        var balances = new Dictionary<string, (decimal Dr, decimal Cr)>(StringComparer.OrdinalIgnoreCase);  // opening balance per ledger
        var ledgers = new List<string>();
        // block names the ledger being read; rows before the first "***" line belong to no ledger
        // and are ignored.
        string block = null;
        Entry current = null;
        for (var row = header + 1; row < grid.Count; row++)
        {
            var r = grid[row];
            var top = Cell(r, account);
            if (top.StartsWith("***"))
            {
                // E.g. "*** Cash ***" opens block "Cash"; clearing current stops narration lines
                // from attaching across blocks.
                block = top.Trim('*', ' '); ledgers.Add(block); current = null;
                continue;
            }
            if (block is null) continue;
            var kind = Cell(r, vchType); var when = Cell(r, date);
            TryAmount(Cell(r, dr), out var d, out _); TryAmount(Cell(r, cr), out var c, out _);
            if (kind.Equals("OpBal", StringComparison.OrdinalIgnoreCase))
            {
                if (d != 0m || c != 0m) balances[block] = (d, c);
                continue;
            }
            // A row with both a type and a date is an entry; its account cell is kept as Contra,
            // the other ledger named on that line.
            if (kind.Length > 0 && when.Length > 0)
            {
                // A line with no voucher number and no amount carries no voucher, so it is left out.
                var number = Cell(r, vch);
                // Clearing current also stops following text lines from being taken as this row's
                // narration.
                if (number.Length == 0 && d == 0m && c == 0m) { current = null; continue; }
                current = new(block, kind, number, when, top, d, c, Cell(r, narr), row + 1);
                entries.Add(current);
            }
            else if (kind.Length == 0 && when.Length == 0 && top.Length > 0 && current is not null
                     && !top.StartsWith("Closing", StringComparison.OrdinalIgnoreCase) && !top.StartsWith("---")
                     && Cell(r, dr).Length == 0 && Cell(r, cr).Length == 0)
            {
                // A narration line printed under a voucher (but not the closing-balance line at the end of a block).
                var i = entries.IndexOf(current);
                var n = (current.Narration + " " + top).Trim();
                // Joined narration is capped at 240 characters.
                current = current with { Narration = n.Length > 240 ? n[..240] : n };
                entries[i] = current;
            }
        }
        // False when neither an entry nor a non-zero opening balance was found.
        if (entries.Count == 0 && balances.Count == 0) return false;

        // Sales debits or credit-note credits make a ledger a customer; purchase credits or debit-note debits a vendor.
        var customers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var vendors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var evidence = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);  // other evidence, for guessing the group of the rest
        void Evidence(string ledger, string what)
        {
            if (!evidence.TryGetValue(ledger, out var e)) evidence[ledger] = e = [];
            e.Add(what);
        }
        foreach (var e in entries)
        {
            var t = Map(e.Type);
            // && binds tighter than ||; e.g. a Sale entry with Dr 500 in block "Ravi Traders"
            // makes that ledger a customer.
            if (t == "Sales" && e.Dr > 0m || t == "CreditNote" && e.Cr > 0m) customers.Add(e.Block);
            else if (t == "Purchase" && e.Cr > 0m || t == "DebitNote" && e.Dr > 0m) vendors.Add(e.Block);
            else Evidence(e.Block, t + (e.Dr > 0m ? ":Dr" : ":Cr"));
        }
        // A ledger with both customer and vendor signs is treated as a customer only.
        vendors.ExceptWith(customers);

        // Rebuild the vouchers a ledger export forgot: group by voucher number, one line per ledger.
        var byVoucher = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        var voucherOrder = new List<string>();
        foreach (var e in entries)
        {
            if (e.No.Length == 0) continue;
            // Type and number together keep Sale 12 and Receipt 12 apart; entries without a number
            // still count toward balances but form no voucher.
            var key = Map(e.Type) + "|" + e.No;
            // voucherOrder keeps the first-seen order of vouchers for the output rows.
            if (!byVoucher.TryGetValue(key, out var lines)) { byVoucher[key] = lines = []; voucherOrder.Add(key); }
            lines.Add(e);
        }
        var voucherTable = new RawTable { Name = "Vouchers", Origin = origin, KnownSection = "vouchers", Headers = ["Type", "VoucherNo", "Date", "Ledger", "Debit", "Credit", "Narration"] };
        var others = 0;
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in voucherOrder)
        {
            var lines = byVoucher[key];
            var type = key[..key.IndexOf('|')];
            var number = key[(key.IndexOf('|') + 1)..];
            // Date and narration are written only on a voucher's first line.
            var date2 = lines[0].Date;
            var narration = lines.Select(l => l.Narration).FirstOrDefault(n => n.Length > 0) ?? "";
            var present = lines.Select(l => l.Block).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A contra ledger with no block line in this voucher is rebuilt: its amounts are
            // summed and the sides swapped, e.g. Cash Cr 1,000 in payment 7 with contra "Rent"
            // adds Rent Debit 1,000. Contras starting with "(" are skipped.
            var opposite = lines.Where(l => l.Contra.Length > 0 && !l.Contra.StartsWith('(') && !present.Contains(l.Contra))
                                .GroupBy(l => l.Contra, StringComparer.OrdinalIgnoreCase)
                                .Select(g => (g.Key, Cr: g.Sum(x => x.Cr), Dr: g.Sum(x => x.Dr)))
                                .ToList();
            bool first = true;
            foreach (var l in lines)
            {
                voucherTable.Rows.Add([type, number, first ? date2 : "", l.Block, l.Dr > 0m ? Num(l.Dr) : "", l.Cr > 0m ? Num(l.Cr) : "", first ? narration : ""]);
                voucherTable.RowNos.Add(l.Row);
                first = false;
            }
            foreach (var o in opposite)
            {
                voucherTable.Rows.Add([type, number, "", o.Key, o.Cr > 0m ? Num(o.Cr) : "", o.Dr > 0m ? Num(o.Dr) : "", ""]);
                // Rebuilt lines reuse the row number of the voucher's first line.
                voucherTable.RowNos.Add(lines[0].Row);
                others++;
                found.Add(o.Key);
                // Evidence uses the swapped side, so a sales ledger seen only as a contra still
                // records "Sales:Cr".
                Evidence(o.Key, type + (o.Cr > 0m ? ":Dr" : ":Cr"));
            }
        }

        // Every ledger becomes a party or a ledger, with its opening balance.
        var partyTable = new RawTable { Name = "Customers & vendors", Origin = origin, KnownSection = "parties", Headers = ["Type", "Name", "OpeningDebit", "OpeningCredit"] };
        var accountTable = new RawTable { Name = "Ledgers", Origin = origin, KnownSection = "accounts", Headers = ["RowType", "Name", "Group", "OpeningDebit", "OpeningCredit"] };
        // Blocks come first, then ledgers found only as contras; duplicates are dropped ignoring
        // case, keeping the first spelling.
        foreach (var name in ledgers.Concat(found).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            // A missing balance reads as (0, 0), so both opening columns stay empty; contra-only
            // ledgers never have one.
            balances.TryGetValue(name, out var ob);
            var d = ob.Dr > 0m ? Num(ob.Dr) : ""; var c = ob.Cr > 0m ? Num(ob.Cr) : "";
            if (customers.Contains(name)) partyTable.Rows.Add(["Customer", name, d, c]);
            else if (vendors.Contains(name)) partyTable.Rows.Add(["Vendor", name, d, c]);
            else accountTable.Rows.Add(["Ledger", name, GuessGroup(name, evidence.GetValueOrDefault(name)), d, c]);
        }

        // Take the outstanding of a customer out of its closing balance along its own sales, oldest settled first.  Credit
        // notes and receipts may be reference-less in Busy and must not lengthen the bill list.
        var bills = new RawTable { Name = "Sales invoices", Origin = origin, KnownSection = "bills", Headers = ["Type", "PartyCode", "BillNo", "BillDate", "Total", "Pending"] };
        // Customers come only from blocks, so their order follows the sheet.
        foreach (var party in ledgers.Where(customers.Contains))
        {
            var mine = entries.Where(e => e.Block.Equals(party, StringComparison.OrdinalIgnoreCase)).ToList();
            balances.TryGetValue(party, out var ob);
            // The closing debit balance: e.g. opening Dr 2,000, sales 5,000 and 3,000, receipt Cr
            // 6,000 gives owed 4,000.
            var owed = ob.Dr - ob.Cr + mine.Sum(e => e.Dr - e.Cr);
            var sales = mine.Where(e => Map(e.Type) == "Sales" && e.Dr > 0m && e.No.Length > 0)
                            .OrderByDescending(e => Text.TryDate(e.Date, out var d) ? d : DateOnly.MinValue)
                            .ThenByDescending(e => e.Row).ToList();
            // A credit balance leaves nothing pending on any invoice.
            var left = Math.Max(0m, owed);
            foreach (var s in sales)
            {
                // Continuing the example: the newest 3,000 is fully pending, leaving 1,000 for the
                // 5,000 sale; older sales are still listed with 0 pending.
                var pending = Math.Min(s.Dr, left);
                left -= pending;
                bills.Rows.Add(["Sales", party, s.No, s.Date, Num(s.Dr), Num(pending)]);
                bills.RowNos.Add(s.Row);
            }
        }

        // Tables are added in this order, and empty ones are left out.
        foreach (var t in new[] { accountTable, partyTable, voucherTable, bills })
            if (t.Rows.Count > 0) res.Tables.Add(t);
        res.Notes.Add($"Busy · {origin}: {entries.Count:N0} ledger entries from {ledgers.Count} accounts became {byVoucher.Count:N0} vouchers, {partyTable.Rows.Count} customers / vendors and {accountTable.Rows.Count} ledgers{(others > 0 ? $"; the opposite side of {others} entries was rebuilt from the Account column." : ".")}");
        if (bills.Rows.Count > 0) res.Notes.Add("Busy's ledger has no bill-wise references, so each customer's outstanding balance was assigned to their newest invoices (oldest settled first). Check it against Busy's Outstanding report.");
        // balances is empty when no OpBal row carried a non-zero amount.
        if (balances.Count == 0) res.Notes.Add("This report shows no opening balances (all zero). If your books have opening balances, add Busy's Trial Balance or the ledger master as well.");
        if (ledgers.Count > 0 && entries.Count > 0)
        {
            var dated = entries.Select(e => Text.TryDate(e.Date, out var d) ? (DateOnly?)d : null).Where(d => d is not null).Select(d => d.Value).ToList();
            // ??= keeps dates already set on res and fills only missing ones from the entry dates.
            if (dated.Count > 0) { res.FromDate ??= dated.Min(); res.ToDate ??= dated.Max(); }
        }
        return true;
    }

    /// <summary>
    /// Types not in VchTypes pass through unchanged.
    /// </summary>
    static string Map(string busyType) => VchTypes.GetValueOrDefault(busyType, busyType);

    /// <summary>Busy's parent group for ledgers that have vouchers but sit directly under a primary group.</summary>
    static string GuessGroup(string name, HashSet<string> evidence)
    {
        // Voucher evidence is checked before name keywords; an empty result means no group was
        // guessed.
        if (evidence is not null)
        {
            if (evidence.Contains("Sales:Cr") || evidence.Contains("CreditNote:Dr")) return "Sale";
            if (evidence.Contains("Purchase:Dr") || evidence.Contains("DebitNote:Cr")) return "Purchase";
        }
        var key = Key(name);
        if (key.Contains("profit") && key.Contains("loss")) return "Profit & Loss";
        if (key.Contains("cash")) return "Cash-in-hand";
        if (key.Contains("bank")) return "Bank Accounts";
        if (key.Contains("gst") || key.Contains("tds") || key.Contains("tcs")) return "Duties & Taxes";
        return "";
    }

    /// <summary>
    /// Contra is the account-column text of the entry line, and Row is its 1-based grid row.
    /// </summary>
    sealed record Entry(string Block, string Type, string No, string Date, string Contra, decimal Dr, decimal Cr, string Narration, int Row);
}
