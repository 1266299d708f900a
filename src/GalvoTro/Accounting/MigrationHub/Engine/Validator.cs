/*
 * Checks a mapped import package section by section before anything is posted, collecting errors
 * and warnings into a ValidationReport while also building the posting preview: the opening
 * journal, the vouchers and per-section counts. Validate runs the sections in a fixed order
 * because they share one Ctx. Accounts, Parties and Items record every defined ledger and party
 * identifier, each party's type and the opening balances, and the later Opening, Bills and
 * Vouchers checks read what those passes recorded. Name and code lookups are case-insensitive
 * throughout. A reference missing from the file becomes an error when the target company's masters
 * were loaded, and otherwise only a warning.
 */
namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>Checks mapped master/static data BEFORE anything is posted: required fields, duplicates,
/// balanced opening, sane references and financial-year dates; this gates the client upload.</summary>
public static class Validator
{
    /// <summary>
    /// Entry point. The target masters are optional: without them an empty TargetMasters is used,
    /// and its Loaded flag decides whether unknown groups and ledgers are reported as errors or as
    /// warnings.
    /// </summary>
    public static ValidationReport Validate(BuildResult b, FyInfo fy, TargetMasters? target = null)
    {
        var rep = new ValidationReport();
        var c = new Ctx(rep, b, fy, target ?? new TargetMasters());

        // Notes raised by the builder are carried into the same report first, so the user sees
        // them next to the validation issues.
        foreach (var i in b.Notes) rep.Issues.Add(i);

        // With no mapped rows at all, only this single error is returned and the posting counts
        // stay empty.
        if (b.Rows.Count == 0)
        {
            c.Err("Package", null, null, "Nothing to import yet - no table has been mapped.",
                  "Go back to Review & map and choose what each table contains.");
            return rep;
        }

        // The order matters. Accounts and Parties fill c.Defined and c.Opening, and Parties also
        // fills c.PartyKind. Opening and Bills read those, and Vouchers reads c.Defined, so moving
        // these calls would report valid references as missing or skip the balance checks.
        Accounts(c); Parties(c); Items(c);
        Opening(c); Bills(c); Vouchers(c);

        // Counts every schema section, including empty ones (as 0), under its display title for
        // the posting summary.
        foreach (var s in DellSchema.All)
            rep.Posting.Counts[s.Title] = b.Of(s.Key).Count();

        return rep;
    }

    static string Title(string key) => DellSchema.Find(key).Title;

    /// <summary>
    /// Parses one optional numeric field. A blank field leaves value at 0 and returns true. An
    /// unparseable one adds an error for that cell and returns false, so callers can skip checks
    /// that need the number.
    /// </summary>
    static bool Amount(Ctx c, PackageRow r, string field, out decimal value, string section)
    {
        value = 0m;
        var raw = r.Get(field);
        if (raw.Length == 0) return true;   // optional
        if (!Text.TryAmount(raw, out value, out _))
        {
            c.Err(section, r, field, $"'{raw}' is not a number.",
                  "Remove currency symbols and text, or correct the value.");
            return false;
        }
        return true;
    }

    // ---------------- Accounts ----------------

    static void Accounts(Ctx c)
    {
        // The rows are materialised into a list because they are walked twice: once for the group
        // names and once for validation.
        var rows = c.B.Of("accounts").ToList();
        // group names in the file, usable as parents (case-insensitive)
        var groupsInFile = rows.Where(r => r.Get("RowType") == "Group").Select(r => r.Get("Name"))
                               .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The codes and names maps remember the first row that used each value, so duplicate
        // messages can point back to where it first appeared.
        var codes = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in rows)
        {
            var type = r.Get("RowType");
            // Rows of any other type are rejected and skipped, so they register no name, code or
            // balance.
            if (type is not ("Group" or "Ledger"))
            { c.Err("Accounts", r, "RowType", "Row type must be Group or Ledger.", "Pick Group or Ledger for this row."); continue; }

            var name = r.Get("Name");
            if (name.Length == 0)
            { c.Err("Accounts", r, "Name", $"{type} name is required."); continue; }
            if (name.Length > 200) c.Err("Accounts", r, "Name", "Name is longer than 200 characters.", "Shorten the name.");

            if (type == "Ledger" && r.Get("Group").Length == 0)
                c.Err("Accounts", r, "Group", $"Ledger '{name}' needs an account group.", "Choose its group (Cash-in-Hand, Indirect Expenses ...).");

            var group = r.Get("Group");
            // The group set is collected before the loop, so a ledger may name a group whose Group
            // row comes later in the file.
            if (group.Length > 0 && !groupsInFile.Contains(group))
            {
                // still must exist in Norbeza after posting - warn if we can't verify, error if we can
                if (c.Target.Loaded && !c.Target.Groups.Contains(group))
                    c.Err("Accounts", r, "Group", $"Group '{group}' is not in your file and does not exist in the target company.",
                          "Add it as a Group row, or pick an existing group.");
                else if (!c.Target.Loaded)
                    c.Warn("Accounts", r, "Group", $"Group '{group}' is not in your file - it must already exist in Norbeza.");
            }

            var code = r.Get("Code");
            // TryAdd fails on the second use of a code, and that later row is the one flagged. A
            // blank code is never recorded.
            if (code.Length > 0 && !codes.TryAdd(code, r))
                c.Err("Accounts", r, "Code", $"Duplicate code '{code}' (first used at {codes[code].Where}).", "Give each account a different code or clear the code.");

            if (type == "Ledger")
            {
                // A repeated ledger name is only a warning: both rows add to the same opening
                // entry below, because c.Opening is keyed by name.
                if (!names.TryAdd(name, r))
                    c.Warn("Accounts", r, "Name", $"Ledger '{name}' appears more than once (first at {names[name].Where}) - they will be treated as the same ledger.");
                // Only ledgers become referable by name or code in bills and vouchers. Group names
                // are not added to c.Defined.
                c.Defined.Add(name); if (code.Length > 0) c.Defined.Add(code);
            }

            // The return values are ignored here. A bad number has already raised its own error
            // and leaves 0, so the row adds nothing to the opening totals.
            Amount(c, r, "OpeningDebit", out var od, "Accounts");
            Amount(c, r, "OpeningCredit", out var oc, "Accounts");
            if (od < 0 || oc < 0)
                c.Err("Accounts", r, od < 0 ? "OpeningDebit" : "OpeningCredit", "Opening balances cannot be negative.",
                      "Enter a positive amount on the right side (Debit or Credit).");

            // Ledger balances are keyed by name, while Parties keys its balances by code. Both go
            // into the same case-insensitive dictionary, so equal keys from the two sections merge
            // into one entry.
            if (type == "Ledger" && (od != 0 || oc != 0)) Add(c.Opening, name, od, oc);
            if (type == "Group" && (od != 0 || oc != 0))
                c.Warn("Accounts", r, "OpeningDebit", "Opening balances on a Group row are ignored.");
        }
    }

    /// <summary>
    /// Accumulates into a ledger's running debit/credit pair. A missing key starts from the default
    /// (0, 0), so the first call stores the amounts as given, and a second call with Dr 100 on
    /// (250, 0) gives (350, 0).
    /// </summary>
    static void Add(Dictionary<string, (decimal dr, decimal cr)> d, string key, decimal dr, decimal cr)
    {
        d.TryGetValue(key, out var cur);
        d[key] = (cur.dr + dr, cur.cr + cr);
    }

    // ---------------- Parties ----------------

    static void Parties(Ctx c)
    {
        var codes = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);
        var gstins = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);
        // The key combines type and name, so the same name can appear once as a customer and once
        // as a vendor without a warning.
        var names = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);   // "Type|Name"

        foreach (var r in c.B.Of("parties"))
        {
            var type = r.Get("Type");
            var name = r.Get("Name");
            var code = r.Get("Code");
            if (type is not ("Customer" or "Vendor"))
            { c.Err("Parties", r, "Type", "Type must be Customer or Vendor.", "Choose Customer or Vendor for this row (or set one fixed value for the whole table in Review & map)."); continue; }
            if (name.Length == 0) { c.Err("Parties", r, "Name", $"{type} name is required."); continue; }
            // A row missing its type, name or code is skipped entirely, so nothing later in the
            // loop sees it and it defines no identifiers.
            if (code.Length == 0) { c.Err("Parties", r, "Code", "A code is required."); continue; }   // Norbeza identifies parties by code

            if (code.Length > 30) c.Err("Parties", r, "Code", $"Code '{code}' is longer than 30 characters.", "Use a shorter code.");
            if (!codes.TryAdd(code, r))
                c.Err("Parties", r, "Code", $"Duplicate code '{code}' (first used at {codes[code].Where}).", "Give each party a unique code.");
            if (!names.TryAdd($"{type}|{name}", r))
                c.Warn("Parties", r, "Name", $"'{name}' appears more than once as a {type.ToLowerInvariant()} (first at {names[$"{type}|{name}"].Where}).");

            var gstin = r.Get("Gstin");
            if (gstin.Length > 0)
            {
                // GSTINs must be unique across all parties, customers and vendors together. The
                // format check below is only a warning, but a duplicate is an error.
                if (!gstins.TryAdd(gstin, r))
                    c.Err("Parties", r, "Gstin", $"Duplicate GSTIN '{gstin}' (also at {gstins[gstin].Where}).", "Two parties cannot share a GSTIN - correct or clear one.");
                if (!Text.IsGstin(gstin)) c.Warn("Parties", r, "Gstin", $"GSTIN '{gstin}' does not look valid (15 characters, e.g. 23ABCDE1234F1Z5).", "Correct it, or clear it if unknown.");
            }
            var pan = r.Get("Pan");
            if (pan != null && pan.Length > 0 && !Text.IsPan(pan)) c.Warn("Parties", r, "Pan", $"PAN '{pan}' does not look valid.");
            var email = r.Get("Email");
            if (email != null && email.Length > 0 && !Text.IsEmail(email)) c.Warn("Parties", r, "Email", $"E-mail '{email}' does not look valid.");
            var pin = r.Get("PinCode");
            if (pin != null && pin.Length > 0 && !Text.IsPin(pin)) c.Warn("Parties", r, "PinCode", $"PIN code '{pin}' should be 6 digits.");

            // Credit limit and days are only checked to be numeric; their values are not used
            // here.
            Amount(c, r, "CreditLimit", out _, "Parties");
            Amount(c, r, "CreditDays", out _, "Parties");
            Amount(c, r, "OpeningDebit", out var od, "Parties");
            Amount(c, r, "OpeningCredit", out var oc, "Parties");
            if (od < 0 || oc < 0)
                c.Err("Parties", r, od < 0 ? "OpeningDebit" : "OpeningCredit", "Opening balances cannot be negative.", "Enter a positive amount on the right side.");
            // A party's opening balance is keyed by its code, which Bills later compares with the
            // party's pending opening bills.
            if (od != 0 || oc != 0) Add(c.Opening, code, od, oc);

            // Code, name, trade name and GSTIN all become valid ways to reference this party in
            // bills and vouchers. TryAdd keeps the type of the first party that used an identifier
            // when two parties share one.
            foreach (var a in new[] { code, name, r.Get("TradeName"), gstin })
            {
                if (a.Length == 0) continue;
                c.Defined.Add(a);
                c.PartyKind.TryAdd(a, type);
            }
        }
    }

    // ---------------- Items ----------------

    static void Items(Ctx c)
    {
        var codes = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);
        // Keys have the form "code|warehouse", or "name|warehouse" for an item without a code.
        // Each item may have one stock line per warehouse.
        var stockLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // code (or name, without one)|warehouse
        // Negative-stock rows are collected so one summary warning can be raised after the loop,
        // not one per row.
        var negative = new List<PackageRow>();

        foreach (var r in c.B.Of("items"))
        {
            var name = r.Get("Name"); var code = r.Get("Code");
            // Both blank is always an error. The next check also lets a nameless row through when
            // its code belongs to an earlier item, because that row is a stock line.
            if (name.Length == 0 && code.Length == 0)
            { c.Err("Items", r, "Name", "Item name is required."); continue; }
            // A row with a blank name but the code of an earlier row is a *stock line* for that item -
            // legitimate, never an error.
            if (name.Length == 0 && !codes.ContainsKey(code))
            { c.Err("Items", r, "Name", "Item name is required."); continue; }

            // Numeric fields are only checked for format here. Only Qty and Rate are used again
            // below.
            foreach (var f in new[] { "ReorderLevel", "SalesPrice", "CostPrice", "Mrp", "Qty", "Rate" })
                Amount(c, r, f, out _, "Items");
            // "Has stock" means the Qty cell is not blank, whatever its value, including 0.
            var hasStock = r.Get("Qty").Length > 0;

            // repeats of the same code are allowed (merged by the builder) for a quantity-only row, and for
            // further warehouse lines of the same item - but not for two differently-named items. A blank
            // code is no code, so it is never a duplicate.
            if (code.Length > 0 && codes.TryGetValue(code, out var earlier))
            { if (!hasStock) c.Err("Items", r, "Code", $"Duplicate item code '{code}' (first at {earlier.Where}).",
                        "Repeat a row only to add stock in another warehouse - otherwise give a new code."); }
            else codes[code] = r;

            // The warehouse value is part of the key as it stands, so a blank warehouse is one
            // slot of its own per item. An item without a code is known by its name.
            if (hasStock && !stockLines.Add($"{(code.Length > 0 ? code : name)}|{r.Get("Warehouse")}"))
                c.Err("Items", r, "Warehouse", $"'{name}' already has a stock line for this warehouse in the file.",
                      "Use a different warehouse or merge the quantities.");

            if (code.Length > 30) c.Err("Items", r, "Code", $"Item code '{code}' is longer than 30 characters.", "Use a shorter code.");
            // Negative quantities are only counted toward the warning after the loop. They still
            // count as items with stock below.
            if (hasStock && Text.TryAmount(r.Get("Qty"), out var q, out _) && q < 0) negative.Add(r);
            // Stock value only includes positive quantities with a parseable rate; for example Qty
            // 10 at Rate 12.50 adds 125.00.
            if (hasStock && Text.TryAmount(r.Get("Qty"), out var q2, out _) && q2 > 0 && Text.TryAmount(r.Get("Rate"), out var rate, out _))
                c.Rep.Posting.StockValue += q2 * rate;
            if (hasStock) c.Rep.Posting.ItemsWithStock++;
        }

        // Norbeza's import only books stock received as an inward entry; negative opening stock is not
        // brought over (the item is kept). Surface it once so nobody is surprised.
        if (negative.Count > 0)
            c.Warn("Items", negative[0], "Qty", $"{negative.Count:N0} item(s) have a negative opening stock " +
                   $"(for example '{negative[0].Get("Name")}', {negative[0].Get("Qty")}). " +
                   "Norbeza imports only positive opening stock, so these start at 0.",
                   "Nothing to do unless the negative stock was a mistake in the source - fix the quantity on that item if you need it.");
    }

    // ---------------- Opening balances ----------------

    static void Opening(Ctx c)
    {
        // With no ledger or party balances there is no opening journal and no trial-balance check.
        if (c.Opening.Count == 0) return;
        // Each entry contributes only its net side. A ledger with Dr 500 and Cr 200 adds 300 to dr
        // and 0 to cr. The two totals are then compared as a trial balance.
        var dr = c.Opening.Sum(x => x.Value.dr - Math.Min(x.Value.dr, x.Value.cr));
        var cr = c.Opening.Sum(x => x.Value.cr - Math.Min(x.Value.dr, x.Value.cr));
        // A missing financial year is reported, but the journal is still built below with the
        // number "OPEN" and no date, so the preview stays visible.
        if (c.Fy == null)
            c.Err("Opening balances", null, null, "Choose the financial year - opening balances are posted into it.",
                  "Pick the financial year in the Target step.");

        // build the opening journal voucher: nets opposite sides per ledger, dated the start of the chosen FY
        var v = new PostingVoucher
        {
            Kind = "Journal (opening)", No = c.Fy == null ? "OPEN" : "OPEN-" + c.Fy.Name,
            Date = c.Fy?.Start, Narration = "Opening balances (Company Setup import)"
        };
        // Entries are ordered by key so the journal lines come out in the same order on every run.
        // Entries that net to zero produce no line.
        foreach (var (key, (d, cr2)) in c.Opening.OrderBy(x => x.Key))
        {
            var net = d - cr2;             // +Dr / -Cr
            if (net == 0) continue;
            v.Lines.Add(new PostingLine { Ledger = key, Dr = net > 0 ? net : 0, Cr = net < 0 ? -net : 0 });
        }
        // The journal is stored even when it does not balance. The error below is what blocks the
        // upload.
        c.Rep.Posting.Opening = v;

        // A half-paisa tolerance absorbs decimal rounding. For example, totals of Dr 1,00,000.00
        // and Cr 99,500.00 report 500.00 too much on the debit side.
        if (Math.Abs(dr - cr) > 0.005m)
        {
            var side = dr > cr ? "debit" : "credit";
            c.Err("Opening balances", null, null,
                  $"The opening trial balance does not tally: total Debit {dr:N2} vs total Credit {cr:N2} - {Math.Abs(dr - cr):N2} too much on the {side} side.",
                  "Norbeza needs a complete trial balance (every ledger incl. stock, bank, cash, capital). Check for a missing ledger or a balance on the wrong side - fix it in the rows below.");
        }
        c.Rep.Posting.Counts["Opening ledgers"] = v.Lines.Count;
    }

    // ---------------- Opening bills ----------------

    static void Bills(Ctx c)
    {
        // One aggregate per bill, keyed by type, party text as written, and bill number. Several
        // rows of one bill, such as its item lines, are combined into one entry.
        var aggs = new Dictionary<string, BillAgg>(StringComparer.OrdinalIgnoreCase);   // Type|Party|BillNo
        // Bill item lines may refer to an item by its code or by its name.
        var itemCodes = c.B.Of("items").Select(r => r.Get("Code")).Concat(c.B.Of("items").Select(r => r.Get("Name")))
                          .Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This set remembers which unknown item codes were already warned about, so each new code
        // is warned about only once.
        var newItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in c.B.Of("bills"))
        {
            var type = r.Get("Type");
            var party = r.Get("PartyCode");
            var no = r.Get("BillNo");
            if (type is not ("Sales" or "Purchase"))
            { c.Err("Bills", r, "Type", "Type must be Sales or Purchase.", "Choose Sales or Purchase."); continue; }
            if (party.Length == 0) { c.Err("Bills", r, "PartyCode", "Customer / vendor is required."); continue; }
            if (no.Length == 0) { c.Err("Bills", r, "BillNo", "Bill / invoice number is required."); continue; }
            if (no.Length > 40) c.Err("Bills", r, "BillNo", "Bill number is longer than 40 characters.");

            // The party must be a party code, name, trade name or GSTIN from the file, or a ledger
            // in the loaded target company. Otherwise the row is skipped and does not join any
            // bill.
            if (!c.Defined.Contains(party))
            {
                if (!c.Target.Loaded || !c.Target.Ledgers.Contains(party))
                { c.Err("Bills", r, "PartyCode", $"{(type == "Sales" ? "Customer" : "Vendor")} '{party}' is not in the Parties list.",
                       "Fix the spelling to match a party exactly, or add the party to Parties."); continue; }
            }
            // A sales bill is expected for a customer and a purchase bill for a vendor. A mismatch
            // is only a warning.
            if (c.PartyKind.TryGetValue(party, out var kind) &&
                ((type == "Sales") != (kind == "Customer")))
                c.Warn("Bills", r, "Type", $"'{party}' is a {kind.ToLowerInvariant()} but this is a {type.ToLowerInvariant()} bill.");

            var key = $"{type}|{party}|{no}";
            if (!aggs.TryGetValue(key, out var a)) aggs[key] = a = new BillAgg { First = r, Type = type, Party = party };

            var pDate = r.Get("BillDate");
            if (pDate != null && pDate.Length > 0)
            {
                // The first valid date among a bill's rows becomes the bill date, and later dates
                // are ignored. An invalid date is reported but does not stop the row.
                if (!Text.TryDate(pDate, out var bd)) c.Err("Bills", r, "BillDate", $"'{pDate}' is not a valid date.", "Use a date like 2026-04-15 or 15-Apr-2026.");
                else if (a.Date == null) a.Date = bd;
            }
            var due = r.Get("DueDate");
            if (due != null && due.Length > 0 && !Text.TryDate(due, out _)) c.Err("Bills", r, "DueDate", $"'{due}' is not a valid date.");

            // As with the date, the first non-blank Pending and Total win, via ??=. A blank cell
            // leaves the value null rather than 0, so defaults can apply later.
            if (Amount(c, r, "Pending", out var pend, "Bills") && r.Get("Pending").Length > 0)
                a.Pending ??= pend;
            if (Amount(c, r, "Total", out var total, "Bills") && r.Get("Total").Length > 0)
                a.Total ??= total;

            var code = r.Get("ItemCode"); var desc = r.Get("Description"); var qtyRaw = r.Get("Qty");
            if (code.Length > 0 || qtyRaw.Length > 0 || desc.Length > 0)    // an item line
            {
                // The four parses short-circuit. If Qty fails, Rate, Discount and GST % are not
                // checked on that row, and the line is not counted.
                if (Amount(c, r, "Qty", out var qty, "Bills") && Amount(c, r, "Rate", out var rate, "Bills") &&
                    Amount(c, r, "Discount", out var disc, "Bills") && Amount(c, r, "GstPercent", out var gst, "Bills"))
                {
                    if (code.Length == 0 && desc.Length == 0) c.Err("Bills", r, "ItemCode", "Item code or description is required on a line.");
                    else if (qtyRaw.Length == 0 || qty <= 0) c.Err("Bills", r, "Qty", "A quantity greater than zero is required on an item line.");
                    else if (rate < 0 || disc < 0 || gst < 0) c.Err("Bills", r, "Rate", "Rate, discount and GST % cannot be negative.");
                    else
                    {
                        // The taxable value is rounded before the discount is taken, and GST is
                        // rounded separately. Example: Qty 2 × Rate 150 − Discount 20 = 280.00,
                        // plus 18% GST 50.40, adds 330.40 to LineSum.
                        var taxable = Math.Round(qty * rate, 2) - disc;
                        if (taxable < 0) c.Err("Bills", r, "Discount", "Discount is larger than the line amount.");
                        else
                        {
                            a.LineSum += taxable + Math.Round(taxable * gst / 100m, 2);
                            a.Lines++;
                            if (code.Length > 0 && !itemCodes.Contains(code) && newItems.Add(code))
                                c.Warn("Bills", r, "ItemCode", $"Item '{code}' is not in the Items list - it will be created automatically (marked for review).");
                        }
                    }
                }
            }
        }

        // aggregate checks + opening-balance reconciliation
        var partyDr = new Dictionary<string, (decimal dr, PackageRow? row, bool sales)>(StringComparer.OrdinalIgnoreCase);   // pending total per Type|Party
        // Resolves a party reference by code, name or GSTIN to the first matching Parties row.
        // Trade name is not matched here, so a party referenced only by its trade name gets null.
        PackageRow? PartyRow(string party) => c.B.Of("parties").FirstOrDefault(p => p.Get("Code").Equals(party, StringComparison.OrdinalIgnoreCase)
            || p.Get("Name").Equals(party, StringComparison.OrdinalIgnoreCase) || p.Get("Gstin").Equals(party, StringComparison.OrdinalIgnoreCase));
        foreach (var a in aggs.Values)
        {
            var first = a.First;
            // A bill without valid item lines must carry its own positive pending amount. Without
            // one the bill is dropped from the rest of the checks.
            if (a.Lines == 0)
            {
                if (a.Pending == null || a.Pending <= 0)
                { c.Err("Bills", first, "Pending", $"Bill '{first.Get("BillNo")}': a pending amount greater than zero is required (or give its item lines).",
                        "Enter the outstanding amount."); continue; }
            }
            else
            {
                // With lines, a given Total must agree with the summed lines within 1.00. When
                // Total is blank, the line sum is used as the total.
                var total = a.Total ?? a.LineSum;
                if (a.Total != null && Math.Abs(a.Total.Value - a.LineSum) > 1.00m)
                    c.Err("Bills", first, "Total", $"Bill '{first.Get("BillNo")}': its lines add up to {a.LineSum:N2} but the bill total is {a.Total.Value:N2}.",
                          "Correct the total, or the quantity / rate / GST % of a line.");
                // A blank pending means the whole bill is outstanding. The resolved value is
                // written back so the opening-bill step below uses it.
                var pending = a.Pending ?? total;                      // pending defaults to the whole bill
                if (pending < 0 || pending > total + 0.01m)
                    c.Err("Bills", first, "Pending", $"Bill '{first.Get("BillNo")}': pending {pending:N2} must be between 0 and the bill total {total:N2}.");
                a.Pending = pending;
            }
            // Bills dated after the financial year ends are errors. Bills inside the year are
            // allowed, but they are not opening bills.
            if (a.Date != null && c.Fy != null && a.Date > c.Fy.End)
                c.Err("Bills", first, "BillDate", $"Bill '{first.Get("BillNo")}' is dated after the financial year ends ({c.Fy.End:dd-MMM-yyyy}).");

            var pend = a.Pending ?? 0m;
            // a pending bill dated before the financial year (or undated) is an opening bill: its pending
            // amount becomes part of the party's bill-wise balance, which must equal its opening balance.
            var beforeFy = a.Date == null || c.Fy == null || a.Date < c.Fy.Start;
            if (pend > 0 && beforeFy)
            {
                // A party named by its code on some bills and by its name or GSTIN on others is one
                // party, keyed by its code.
                var key = a.Type + "|" + (PartyRow(a.Party)?.Get("Code") is { Length: > 0 } code ? code : a.Party);
                partyDr.TryGetValue(key, out var cur);
                // Pending amounts are summed per type and party. The first bill seen is kept as
                // the row to attach any mismatch error to.
                partyDr[key] = (cur.dr + pend, cur.row ?? first, a.Sales);
                c.Rep.Posting.OpeningBills++; c.Rep.Posting.OpeningBillsTotal += pend;
            }
            // Every bill that got this far is counted as sales or purchase, including those inside
            // the year and those that failed earlier checks here.
            if (a.Sales) c.Rep.Posting.SalesBills++; else c.Rep.Posting.PurchaseBills++;
        }
        // Only parties that have pending opening bills are reconciled here. A party with an
        // opening balance but no bills is not checked against bills.
        foreach (var (key, (bills, row, sales)) in partyDr)
        {
            // The part after the first '|' is the party code, or the raw party text for bills
            // whose party had no matching row.
            var party = key[(key.IndexOf('|') + 1)..];
            var prow = PartyRow(party);
            if (prow == null) continue;    // unknown party is itself an error already
            Text.TryAmount(prow.Get("OpeningDebit"), out var pdr, out _); Text.TryAmount(prow.Get("OpeningCredit"), out var pcr, out _);
            // Sales bills are compared with the debit side and purchase bills with the credit
            // side. Example: a customer with opening Dr 10,000 and bills of 6,000 and 3,500 is
            // short by 500.
            var balance = sales ? pdr - pcr : pcr - pdr;
            if (Math.Abs(balance - bills) > 0.005m)
                c.Err("Bills", row, "Pending", $"{prow.Get("Name")}: opening bills total {bills:N2} but the party's opening balance is {balance:N2} ({(balance > bills ? "short" : "excess")} by {Math.Abs(balance - bills):N2}).",
                      "Make the party's pending bills add up to its opening balance (or fix the balance on the Parties row).");
        }

        // Bills need a financial year even if every row failed earlier checks, because the check
        // only asks whether any bills rows exist.
        if (c.B.Of("bills").Any() && c.Fy == null)
            c.Err("Bills", null, null, "Choose the financial year - bills are saved into it.", "Pick the financial year in the Target step.");
    }

    // ---------------- Vouchers ----------------

    static void Vouchers(Ctx c)
    {
        var rows = c.B.Of("vouchers").ToList();
        if (rows.Count == 0) return;

        // A null section list means the server's capabilities are unknown, and validation goes
        // ahead. Only a known list without "vouchers" stops this section.
        var sections = c.Target.ServerSections;
        if (sections != null && !sections.Contains("vouchers"))
        {
            c.Err("Vouchers", null, null, "The selected Norbeza server does not accept vouchers yet - they would be ignored, not imported.",
                  "Use a server that has the updated import API, or remove the vouchers table in Review & map.");
            return;
        }
        // Every date check below depends on the year's start and end, so without a financial year
        // the section stops after one error.
        if (c.Fy == null)
        {
            c.Err("Vouchers", null, null, "Choose the financial year - vouchers are dated inside it.", "Pick the financial year in the Target step.");
            return;
        }

        // Rows are grouped into vouchers by type and number. The first row of each group supplies
        // its row id and the location for voucher-level messages.
        var vouchers = new Dictionary<string, PostingVoucher>(StringComparer.OrdinalIgnoreCase);   // Type|VoucherNo
        var firstRows = new Dictionary<string, PackageRow>(StringComparer.OrdinalIgnoreCase);
        var dates = new Dictionary<string, DateOnly>(StringComparer.OrdinalIgnoreCase);
        var oddTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in rows)
        {
            var type = r.Get("Type");
            var no = r.Get("VoucherNo");
            if (type.Length == 0) { c.Err("Vouchers", r, "Type", "Voucher type is required."); continue; }
            if (no.Length == 0) { c.Err("Vouchers", r, "VoucherNo", "Voucher number is required."); continue; }
            if (no.Length > 50) c.Err("Vouchers", r, "VoucherNo", "Voucher number is longer than 50 characters.");

            // A non-standard type is warned about once per distinct type, not once per row.
            if (!KnownTypes.Contains(type, StringComparer.OrdinalIgnoreCase) && oddTypes.Add(type))
                c.Warn("Vouchers", r, "Type", $"Voucher type '{type}' is not a standard type - it will be posted as a Journal voucher (unless Norbeza has a type with that name).");

            var key = type + "|" + no;
            // The voucher is created before the row's own checks, so a voucher whose first row
            // fails a later check still exists, with that row's id.
            if (!vouchers.TryGetValue(key, out var v))
            {
                vouchers[key] = v = new PostingVoucher { Kind = type, No = no, RowId = r.Id, Date = null };
                firstRows[key] = r;
            }

            var date = r.Get("Date");
            if (date != null && date.Length > 0)
            {
                // A row with an invalid date is skipped entirely, so its amount never reaches the
                // voucher. Only the first valid date among a voucher's rows is kept.
                if (!Text.TryDate(date, out var d))
                { c.Err("Vouchers", r, "Date", $"'{date}' is not a valid date.", "Use a date like 2026-04-15."); continue; }
                dates.TryAdd(key, d);
            }

            var ledger = r.Get("Ledger");
            if (ledger.Length == 0) { c.Err("Vouchers", r, "Ledger", "A ledger / party is required on every voucher line."); continue; }
            // A ledger is accepted if the file defines it or the loaded target has it. When the
            // target is not loaded, an unknown ledger only draws a warning and the line is still
            // kept.
            if (!c.Defined.Contains(ledger) && !(c.Target.Loaded && c.Target.Ledgers.Contains(ledger)))
            {
                if (c.Target.Loaded)
                    c.Err("Vouchers", r, "Ledger", $"Ledger '{ledger}' was not found in your file or in the target company.",
                          "Correct the spelling, add the ledger to Accounts, or map it to an existing Norbeza ledger.");
                else
                    c.Warn("Vouchers", r, "Ledger", $"Ledger '{ledger}' is not in your file - it must already exist in Norbeza.");
            }

            var okDr = Amount(c, r, "Debit", out var dr, "Vouchers");
            var okCr = Amount(c, r, "Credit", out var cr, "Vouchers");
            // A non-numeric debit or credit drops the line, and that error is already reported.
            if (!okDr || !okCr) continue;

            // Each kept line has exactly one positive side. Zero lines only draw a warning and are
            // left out, which can leave a voucher with fewer than two lines.
            if (dr < 0 || cr < 0)
                c.Err("Vouchers", r, dr < 0 ? "Debit" : "Credit", "Debit / credit amounts cannot be negative.",
                      "Put the amount on the opposite side instead of using a minus sign.");
            else if (dr > 0 && cr > 0)
                c.Err("Vouchers", r, "Debit", "A line has either a debit or a credit amount, not both.", "Split it into two lines.");
            else if (dr == 0 && cr == 0)
                c.Warn("Vouchers", r, "Debit", $"A zero line for '{ledger}' in voucher '{no}' will be ignored.");
            else
                v.Lines.Add(new PostingLine { Ledger = ledger, Dr = dr, Cr = cr, Note = r.Get("Narration") });
        }

        foreach (var (key, v) in vouchers)
        {
            var first = firstRows[key];
            // Vouchers without a date, or with fewer than two lines, are reported and left out of
            // the posting preview.
            if (!dates.TryGetValue(key, out var date))
            { c.Err("Vouchers", first, "Date", $"Voucher '{v.No}' has no date.", "Add the date on its first line."); continue; }

            if (date < c.Fy.Start || date > c.Fy.End)
                c.Err("Vouchers", first, "Date", $"Voucher '{v.No}' is dated {date:dd-MMM-yyyy}, outside the financial year {c.Fy.Name} ({c.Fy.Start:dd-MMM-yyyy} to {c.Fy.End:dd-MMM-yyyy}).",
                      "Correct the date, or pick the right financial year.");

            if (v.Lines.Count < 2)
            { c.Err("Vouchers", first, "Ledger", $"Voucher '{v.No}' needs at least two lines (a debit and a credit)."); continue; }

            // An unbalanced voucher is reported but still added to the preview below; the error is
            // what blocks the upload.
            if (!v.Balanced)
                c.Err("Vouchers", first, "Debit", $"Voucher '{v.Kind} {v.No}' does not balance: debit {v.Dr:N2} vs credit {v.Cr:N2} (difference {Math.Abs(v.Dr - v.Cr):N2}).",
                      "A line is missing or on the wrong side - fix the amounts of this voucher.");

            // A fresh voucher is built with the resolved date. Its narration comes from the first
            // line that has one.
            var posted = new PostingVoucher
            {
                Kind = v.Kind, No = v.No, Date = date,
                Narration = v.Lines.Select(l => l.Note).FirstOrDefault(n => !string.IsNullOrEmpty(n)), RowId = v.RowId
            };
            posted.Lines.AddRange(v.Lines);
            c.Rep.Posting.Vouchers.Add(posted);
        }
        // Vouchers are ordered by date for the preview.
        c.Rep.Posting.Vouchers.Sort((a, b) => Nullable.Compare(a.Date, b.Date));
    }

    /// <summary>
    /// The standard voucher types. Any other type draws a warning.
    /// </summary>
    static readonly string[] KnownTypes = { "Receipt", "Payment", "Journal", "Contra", "Sales", "Purchase", "CreditNote", "DebitNote" };

    /// <summary>
    /// Shared state for one Validate run. Earlier sections fill Defined, PartyKind and Opening, and
    /// later sections read them. All three use case-insensitive keys.
    /// </summary>
    sealed class Ctx
    {
        public ValidationReport Rep;
        public BuildResult B;
        public FyInfo? Fy;
        public TargetMasters Target;
        public HashSet<string> Defined = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> PartyKind = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, (decimal dr, decimal cr)> Opening = new(StringComparer.OrdinalIgnoreCase);

        public Ctx(ValidationReport rep, BuildResult b, FyInfo? fy, TargetMasters target)
        {
            Rep = rep; B = b; Fy = fy; Target = target;
        }

        /// <summary>
        /// Each issue records the row's id and location and the offending cell's value. For issues
        /// about the whole package, row and field are null, so those stay empty.
        /// </summary>
        public void Add(Severity sev, string section, PackageRow? row, string? field, string msg, string? hint = null) =>
            Rep.Issues.Add(new Issue
            {
                Severity = sev, Section = section, RowId = row?.Id, Field = field, Message = msg, Hint = hint,
                Where = row?.Where, Value = row != null && field != null ? row.Get(field) : null
            });

        public void Err(string section, PackageRow? row, string? field, string msg, string? hint = null) =>
            Add(Severity.Error, section, row, field, msg, hint);

        public void Warn(string section, PackageRow? row, string? field, string msg, string? hint = null) =>
            Add(Severity.Warning, section, row, field, msg, hint);
    }

    /// <summary>
    /// Running state for one bill across its rows. First, Type and Party come from the first row,
    /// Date, Pending and Total hold the first non-blank values, and LineSum and Lines add up only
    /// the item lines that passed every check.
    /// </summary>
    sealed class BillAgg
    {
        public PackageRow First = null!;
        public decimal? Pending;
        public decimal? Total;
        public DateOnly? Date;
        public decimal LineSum;
        public int Lines;
        public bool Sales => Type == "Sales";
        public string Type = "";
        public string Party = "";
    }
}
