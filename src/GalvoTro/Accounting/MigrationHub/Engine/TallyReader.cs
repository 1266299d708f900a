using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// Reads Tally XML - the FILE export ("data in XML") and the LIVE reply to an export request - and
/// turns masters and vouchers into the same intermediate tables the CSV readers produce, so the
/// Mapping / Preview / Export pipeline does not care which port the data came from.
/// </summary>
public static partial class TallyReader
{
    /// <summary>
    /// PrimaryGroup name to the balance sheet's own categories, so Tally groups do not all collapse
    /// into Debtors/Creditors. Everything not listed falls through to the mapping's own mapping.
    /// The built-in PRIMARY groups are the safe ones to hardcode; user-made groups have no fixed
    /// parent, so they keep the generic path.
    /// </summary>
    private static readonly Dictionary<string, string> PrimaryNature = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Capital Account"] = "Equity",
        ["Reserves & Surplus"] = "Equity",
        ["Current Assets"] = "Asset", ["Fixed Assets"] = "Asset", ["Investments"] = "Asset",
        ["Misc. Expenses (ASSET)"] = "Asset", ["Suspense A/c"] = "Asset", ["Branch / Divisions"] = "Asset",
        ["Current Liabilities"] = "Liability", ["Loans (Liability)"] = "Liability",
        ["Sales Accounts"] = "Income", ["Direct Incomes"] = "Income", ["Indirect Incomes"] = "Income",
        ["Purchase Accounts"] = "Expense", ["Direct Expenses"] = "Expense", ["Indirect Expenses"] = "Expense",
    };

    /// <summary>Reads one or more exported XML files; a file that cannot be read is noted and skipped.</summary>
    public static SourceReadResult ReadFiles(IEnumerable<string> paths)
    {
        var res = new SourceReadResult();
        var docs = new List<XDocument>();
        foreach (var p in paths)
        {
            try
            {
                docs.Add(Load(File.ReadAllBytes(p)));
            }
            catch (Exception ex)
            {
                res.Notes.Add(Path.GetFileName(p) + ": not a readable Tally XML file (" + ex.Message + ")");
            }
        }

        Convert(docs, res);
        return res;
    }

    public static SourceReadResult ReadXml(string xml)
    {
        var res = new SourceReadResult();
        Convert([Load(Encoding.UTF8.GetBytes(xml))], res);
        return res;
    }

    /// <summary>Sniff a file without loading the whole thing - Tally envelopes start with ENVELOPE or TALLYMESSAGE.</summary>
    public static bool LooksLikeTally(string path)
    {
        try
        {
            if (!path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using var fs = File.OpenRead(path);
            var head = new byte[4096];
            var n = fs.Read(head, 0, head.Length);
            var text = Encoding.UTF8.GetString(head, 0, n);
            return text.Contains("<ENVELOPE", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("TALLYMESSAGE", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tally can write control-character references such as &amp;#4; that an XML reader will not
    /// accept. They are removed up front.
    /// </summary>
    [GeneratedRegex("&#(?:[0-8]|1[1-2]|1[4-9]|2[0-9]|3[0-1]);")]
    private static partial Regex BadEntity();

    /// <summary>The same control characters written raw.</summary>
    [GeneratedRegex(@"[\x00-\x08\x0B\x0C\x0E-\x1F]")]
    private static partial Regex BadChar();

    private static XDocument Load(byte[] bytes)
    {
        // Encoding.UTF8.GetString() keeps a leading BOM as a U+FEFF character, and an XML declaration
        // after it is then no longer at the very start, so it is stripped first.
        var xml = Encoding.UTF8.GetString(bytes);
        if (xml.Length > 0 && xml[0] == '\uFEFF')
        {
            xml = xml[1..];
        }

        xml = BadEntity().Replace(xml, "");
        xml = BadChar().Replace(xml, "");
        using var sr = new StringReader(xml);
        using var xr = XmlReader.Create(sr,
            new XmlReaderSettings { CheckCharacters = false, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(xr);
    }

    private static string V(XElement? e) => e == null ? "" : Text.Clean(e.Value);

    private static string C(XElement e, string child) => V(e.Element(child));

    /// <summary>
    /// A definition element's own NAME, whichever way Tally wrote it: the NAME attribute if present,
    /// else the LANGUAGENAME.LIST/NAME.LIST block, else a plain NAME child.
    /// </summary>
    private static string NameOf(XElement e)
    {
        if (e.Attribute("NAME")?.Value is { } attr && !string.IsNullOrWhiteSpace(attr))
        {
            return Text.Clean(attr);
        }

        var lang = e.Element("LANGUAGENAME.LIST")?.Element("NAME.LIST")?.Element("NAME");
        if (lang != null && V(lang).Length > 0)
        {
            return V(lang);
        }

        return C(e, "NAME");
    }

    private static void Convert(List<XDocument> docs, SourceReadResult res)
    {
        var all = docs.SelectMany(d => d.Descendants()).ToList();
        var groups = all.Where(x => x.Name == "GROUP" && IsTopLevel(x) && NameOf(x).Length > 0).ToList();
        var ledgers = all.Where(x => x.Name == "LEDGER" && IsTopLevel(x) && NameOf(x).Length > 0).ToList();
        var items = all.Where(x => x.Name == "STOCKITEM" && IsTopLevel(x) && NameOf(x).Length > 0).ToList();
        var vouchers = all.Where(x => x.Name == "VOUCHER" && IsTopLevel(x)).ToList();

        var companyElement = all.FirstOrDefault(x => x.Name == "SVCURRENTCOMPANY")
                             ?? all.FirstOrDefault(x => x.Name == "COMPANY" && x.Element("NAME") != null);
        if (companyElement != null)
        {
            res.CompanyName = companyElement.Name == "SVCURRENTCOMPANY" ? V(companyElement) : C(companyElement, "NAME");
        }

        var groupParent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in groups)
        {
            groupParent[NameOf(g)] = Text.Clean(C(g, "PARENT"));
        }

        var accounts = new RawTable
        {
            Name = "Accounts", Origin = "Tally", KnownSection = "accounts",
            Headers = ["RowType", "Code", "Name", "Group", "Nature", "IsBank", "IsCash", "OpeningDebit", "OpeningCredit"],
        };
        var parties = new RawTable
        {
            Name = "Parties", Origin = "Tally", KnownSection = "parties",
            Headers = ["Type", "Code", "Name", "Gstin", "Pan", "Phone", "Email", "AddressLine1", "AddressLine2", "City", "State", "PinCode", "CreditLimit", "CreditDays", "OpeningDebit", "OpeningCredit"],
        };
        var bills = new RawTable
        {
            Name = "Bills", Origin = "Tally", KnownSection = "bills",
            Headers = ["Type", "PartyCode", "BillNo", "BillDate", "DueDate", "Pending", "Total", "ItemCode", "Description", "Qty", "Unit", "Rate", "Discount", "GstPercent"],
        };
        var itemTable = new RawTable
        {
            Name = "Items", Origin = "Tally", KnownSection = "items",
            Headers = ["Code", "Name", "Category", "Unit", "Qty", "Rate"],
        };
        var voucherTable = new RawTable
        {
            Name = "Vouchers", Origin = "Tally", KnownSection = "vouchers",
            Headers = ["Type", "VoucherNo", "Date", "Ledger", "Debit", "Credit", "Narration", "Reference"],
        };

        foreach (var g in groups)
        {
            var name = NameOf(g);
            var parent = Text.Clean(C(g, "PARENT"));
            var primary = parent.Length == 0 || parent.Equals("Primary", StringComparison.OrdinalIgnoreCase);
            accounts.Rows.Add(new[]
            {
                "Group", "", name, primary ? "" : parent,
                primary && PrimaryNature.TryGetValue(name, out var nature) ? nature : "", "", "", "", "",
            });
        }

        var partyKind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var customers = 0;
        var vendors = 0;
        var itemNo = 0;
        foreach (var l in ledgers)
        {
            var name = NameOf(l);
            var parent = Text.Clean(C(l, "PARENT"));
            var (openDr, openCr) = SplitSigned(C(l, "OPENINGBALANCE"));
            var debtor = IsUnder(parent, "Sundry Debtors");
            var creditor = IsUnder(parent, "Sundry Creditors");
            if (debtor | creditor)
            {
                var kind = debtor ? "Customer" : "Vendor";
                partyKind[name] = kind;
                var code = debtor ? $"C{++customers:00000}" : $"V{++vendors:00000}";
                var address = l.Elements("ADDRESS.LIST").Elements("ADDRESS").Select(V).Where(s => s.Length > 0).ToList();
                var creditPeriod = C(l, "CREDITPERIOD");
                parties.Rows.Add(new[]
                {
                    kind, code, name, C(l, "PARTYGSTIN").ToUpperInvariant(), C(l, "INCOMETAXNUMBER").ToUpperInvariant(),
                    First(C(l, "LEDGERMOBILE"), C(l, "LEDGERPHONE")), C(l, "EMAIL"),
                    address.ElementAtOrDefault(0) ?? "", address.ElementAtOrDefault(1) ?? "", "",
                    First(C(l, "LEDSTATENAME"), C(l, "STATENAME")), C(l, "PINCODE"), AbsNum(C(l, "CREDITLIMIT")),
                    DigitsOnly(creditPeriod), openDr > 0 ? Text.Num(openDr) : "", openCr > 0 ? Text.Num(openCr) : "",
                });

                foreach (var bill in l.Elements("BILLALLOCATIONS.LIST"))
                {
                    var billNo = C(bill, "NAME");
                    if (billNo.Length == 0)
                    {
                        continue;
                    }

                    var (billDr, billCr) = SplitSigned(C(bill, "OPENINGBALANCE"));
                    var pending = debtor ? billDr - billCr : billCr - billDr;
                    if (pending <= 0)
                    {
                        res.Notes.Add($"Opening bill '{billNo}' of {name} is an advance / opposite-side balance - skipped (it stays inside the party's opening balance).");
                        continue;
                    }

                    var billDate = TallyDate(C(bill, "BILLDATE"));
                    var days = int.TryParse(DigitsOnly(C(bill, "BILLCREDITPERIOD")), out var n) ? n : 0;
                    bills.Rows.Add(new[]
                    {
                        debtor ? "Sales" : "Purchase", name, billNo, billDate?.ToString("yyyy-MM-dd") ?? "",
                        billDate is { } start && days > 0 ? start.AddDays(days).ToString("yyyy-MM-dd") : "",
                        Text.Num(pending), "", "", "", "", "", "", "", "",
                    });
                }

                continue;
            }

            var isBank = IsUnder(parent, "Bank Accounts") || IsUnder(parent, "Bank OD A/c");
            var isCash = IsUnder(parent, "Cash-in-Hand");
            accounts.Rows.Add(new[]
            {
                "Ledger", "", name, parent, "", isBank ? "Yes" : "", isCash ? "Yes" : "",
                openDr > 0 ? Text.Num(openDr) : "", openCr > 0 ? Text.Num(openCr) : "",
            });
        }

        foreach (var item in items)
        {
            var name = NameOf(item);
            var parent = Text.Clean(C(item, "PARENT"));
            var qty = LeadingNumber(C(item, "OPENINGBALANCE"));
            var rate = LeadingNumber(C(item, "OPENINGRATE"));
            itemTable.Rows.Add(new[]
            {
                $"ITM{++itemNo:00000}", name, parent.Equals("Primary", StringComparison.OrdinalIgnoreCase) ? "" : parent,
                First(C(item, "BASEUNITS"), C(item, "UNITS")), qty > 0 ? Text.Num(qty) : "", rate > 0 ? Text.Num(rate) : "",
            });
        }

        // Amounts already settled against a bill ("Agst Ref"), keyed by ledger|bill.
        var settled = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var read = new List<(XElement Element, string Type, string No, DateOnly? Date, string Narration, List<Entry> Entries)>();
        foreach (var v in vouchers)
        {
            if (Text.Key(C(v, "ISCANCELLED")) == "yes" || Text.Key(C(v, "ISOPTIONAL")) == "yes")
            {
                continue;
            }

            if (Text.Key(v.Attribute("ACTION")?.Value) == "delete")
            {
                continue;
            }

            var type = MapVoucherType(First(C(v, "VOUCHERTYPENAME"), v.Attribute("VCHTYPE")?.Value ?? ""));
            var no = First(C(v, "VOUCHERNUMBER"), C(v, "REFERENCE"));
            var entries = new List<Entry>();
            foreach (var entry in v.Elements().Where(x => x.Name.LocalName is "ALLLEDGERENTRIES.LIST" or "LEDGERENTRIES.LIST"))
            {
                AddEntry(entries, entry);
            }

            foreach (var inventory in v.Elements().Where(IsInventoryList))
            {
                foreach (var allocation in inventory.Elements("ACCOUNTINGALLOCATIONS.LIST"))
                {
                    AddEntry(entries, allocation);
                }
            }

            read.Add((v, type, no, TallyDate(C(v, "DATE")), First(C(v, "NARRATION"), ""), entries));
            foreach (var entry in entries.Where(x => x.BillRef is { Length: > 0 } && x.BillType == "Agst Ref"))
            {
                var key = entry.Ledger + "|" + entry.BillRef;
                settled[key] = settled.GetValueOrDefault(key) + Math.Max(entry.Dr, entry.Cr);
            }
        }

        foreach (var vch in read)
        {
            if (vch.Entries.Count == 0)
            {
                continue;
            }

            if (vch.No.Length == 0)
            {
                res.Notes.Add($"A {vch.Type} voucher dated {vch.Date:dd-MMM-yyyy} has no voucher number - skipped.");
                continue;
            }

            var firstLine = true;
            foreach (var entry in vch.Entries)
            {
                voucherTable.Rows.Add(new[]
                {
                    vch.Type, vch.No, firstLine ? (vch.Date?.ToString("yyyy-MM-dd") ?? "") : "", entry.Ledger,
                    entry.Dr > 0 ? Text.Num(entry.Dr) : "", entry.Cr > 0 ? Text.Num(entry.Cr) : "",
                    firstLine ? vch.Narration : "", entry.BillRef ?? "",
                });
                firstLine = false;
            }

            if (vch.Type is "Sales" or "Purchase")
            {
                var lines = vch.Element.Elements().Where(IsInventoryList).Where(x => C(x, "STOCKITEMNAME").Length > 0).ToList();
                var partyName = First(C(vch.Element, "PARTYLEDGERNAME"), C(vch.Element, "PARTYNAME"));
                if (lines.Count > 0 && partyName.Length > 0 && partyKind.ContainsKey(partyName) && vch.Date is { } date)
                {
                    var partyEntry = vch.Entries.FirstOrDefault(x => x.Ledger.Equals(partyName, StringComparison.OrdinalIgnoreCase));
                    var total = partyEntry == null ? 0 : Math.Max(partyEntry.Dr, partyEntry.Cr);
                    var net = lines.Sum(x => Math.Abs(Dec(C(x, "AMOUNT"))));
                    var tax = vch.Entries.Where(x => IsTaxLedger(x.Ledger)).Sum(x => Math.Abs(x.Dr - x.Cr));
                    var gstPercent = net > 0 ? Math.Round(tax / net * 100, 2) : 0;
                    var billRef = vch.Entries.FirstOrDefault(x =>
                        x.Ledger.Equals(partyName, StringComparison.OrdinalIgnoreCase) && x.BillType == "New Ref")?.BillRef ?? vch.No;
                    var pending = Math.Max(0, total - settled.GetValueOrDefault(partyName + "|" + billRef));
                    var firstItem = true;
                    foreach (var line in lines)
                    {
                        var qtyText = First(C(line, "BILLEDQTY"), C(line, "ACTUALQTY"));
                        var qty = LeadingNumber(qtyText);
                        var rate = LeadingNumber(C(line, "RATE"));
                        var amount = Math.Abs(Dec(C(line, "AMOUNT")));
                        var discount = qty * rate > amount ? Math.Round(qty * rate - amount, 2) : 0;
                        bills.Rows.Add(new[]
                        {
                            vch.Type, partyName, vch.No, firstItem ? date.ToString("yyyy-MM-dd") : "", "",
                            firstItem ? Text.Num(pending) : "", firstItem ? Text.Num(total) : "",
                            C(line, "STOCKITEMNAME"), "", Text.Num(qty), UnitOf(qtyText), Text.Num(rate),
                            discount > 0 ? Text.Num(discount) : "", Text.Num(gstPercent),
                        });
                        firstItem = false;
                    }
                }
            }
        }

        foreach (var table in new[] { accounts, parties, itemTable, bills, voucherTable })
        {
            if (table.Rows.Count > 0)
            {
                res.Tables.Add(table);
            }
        }

        var dates = read.Where(x => x.Date.HasValue).Select(x => x.Date!.Value).ToList();
        if (dates.Count > 0)
        {
            res.FromDate = dates.Min();
            res.ToDate = dates.Max();
        }

        if (res.Tables.Count == 0)
        {
            res.Notes.Add("No groups, ledgers, stock items or vouchers were found. Export from Tally with Gateway of Tally → Export → Masters / Vouchers (XML).");
        }

        res.Notes.Add($"Tally: {groups.Count} groups, {ledgers.Count} ledgers, {items.Count} stock items, {read.Count} vouchers read.");

        // A definition sits directly under TALLYMESSAGE (file export) or COLLECTION (live reply).
        static bool IsTopLevel(XElement e)
        {
            var p = e.Parent?.Name.LocalName;
            return p == "TALLYMESSAGE" || p == "COLLECTION";
        }

        static bool IsInventoryList(XElement x) => x.Name.LocalName is "ALLINVENTORYENTRIES.LIST" or "INVENTORYENTRIES.LIST"
            or "ALLINVENTORYENTRIESIN.LIST" or "INVENTORYENTRIESIN.LIST" or "INVENTORYENTRIESOUT.LIST";

        // Walks a group's parent chain looking for a reserved Tally group, so a user-made group under
        // it is treated the same. Depth-limited in case the parents form a loop.
        bool IsUnder(string group, string reserved)
        {
            var depth = 0;
            var current = group;
            while (depth++ < 20)
            {
                if (current.Equals(reserved, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (!groupParent.TryGetValue(current, out var parent) || parent.Length == 0)
                {
                    return false;
                }

                current = parent;
            }

            return false;
        }
    }

    /// <summary>A Tally amount is signed within its own element: negative is debit, positive is credit.</summary>
    private static decimal Dec(string s)
    {
        return Text.TryAmount(s, out var v, out _) ? v : 0m;
    }

    /// <summary>
    /// An OPENINGBALANCE is a leading-signed string, and the sign is the side: negative is a debit
    /// balance, positive is a credit balance. Tally may add more text after the number, hence the
    /// leading-number regex. Returns the magnitude on its side as (Debit, Credit).
    /// </summary>
    private static (decimal Debit, decimal Credit) SplitSigned(string s)
    {
        var v = LeadingSigned(s);
        return v < 0 ? (-v, 0) : (0, v);
    }

    /// <summary>First signed number at the start of an XML element's text, ignoring any text after it.</summary>
    private static decimal LeadingSigned(string s)
    {
        var m = Regex.Match(s ?? "", @"^\s*(-?[\d,]*\.?\d+)");
        return m.Success && decimal.TryParse(m.Groups[1].Value.Replace(",", ""),
            System.Globalization.NumberStyles.Number, Text.Inv, out var v) ? v : 0m;
    }

    private static decimal LeadingNumber(string s) => Math.Abs(LeadingSigned(s));

    /// <summary>The leading number only, sign dropped; empty when it is zero.</summary>
    private static string AbsNum(string s)
    {
        var v = LeadingNumber(s);
        return v == 0 ? "" : Text.Num(v);
    }

    private static string DigitsOnly(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>The trailing unit in a quantity string such as "125.5 Nos" - everything after the number.</summary>
    private static string UnitOf(string s)
    {
        var m = Regex.Match(s ?? "", @"[\d.,]+\s*(.*)$");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>Tally dates are compact YYYYMMDD where Text.TryDate expects ISO, so the numeric form is tried before the shared parser.</summary>
    private static DateOnly? TallyDate(string s)
    {
        s = Text.Clean(s);
        if (s.Length == 8 && s.All(char.IsDigit) &&
            DateOnly.TryParseExact(s, "yyyyMMdd", Text.Inv, System.Globalization.DateTimeStyles.None, out var d))
        {
            return d;
        }

        return Text.TryDate(s, out d) ? d : null;
    }

    /// <summary>
    /// Reads the company list off a running Tally. No date range - this is the first call the port
    /// makes, so it stays one cheap round trip.
    /// </summary>
    public static async Task<(bool Ok, string? Error, List<string> Companies)> ListCompaniesAsync(
        string host, int port, CancellationToken ct = default)
    {
        try
        {
            var xml = await PostAsync(host, port, CollectionRequest("CompanyList", "Company", "Name", null, null), ct);
            var doc = Load(Encoding.UTF8.GetBytes(xml));
            var names = doc.Descendants("COMPANY")
                .Select(NameOf)
                .Where(n => n.Length > 0)
                .Distinct()
                .ToList();
            return (true, null, names);
        }
        catch (Exception ex)
        {
            return (false, Explain(ex, host, port), []);
        }
    }

    /// <summary>
    /// Reads masters and vouchers from a running Tally, scoped to one company and period, by running
    /// a collection request once per record type and reusing the file converter on the results.
    /// </summary>
    public static async Task<SourceReadResult> ReadLiveAsync(
        string host, int port, string? company, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var res = new SourceReadResult { CompanyName = company, FromDate = from, ToDate = to };
        var docs = new List<XDocument>();
        // Masters do not narrow by date, so only the voucher request carries the period.
        foreach (var (id, type, periodFrom, periodTo) in new (string, string, DateOnly?, DateOnly?)[]
        {
            ("MHGroups", "Group", null, null),
            ("MHLedgers", "Ledger", null, null),
            ("MHItems", "StockItem", null, null),
            ("MHVouchers", "Voucher", from, to),
        })
        {
            try
            {
                docs.Add(Load(Encoding.UTF8.GetBytes(
                    await PostAsync(host, port,
                        CollectionRequest(id, type, "*", company,
                            periodFrom.HasValue ? (periodFrom.Value, periodTo!.Value) : null), ct))));
            }
            // A cancelled read ends here rather than returning part of the books as the whole.
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                res.Notes.Add(type + ": " + Explain(ex, host, port));
            }
        }

        Convert(docs, res);
        // The envelope names the company Tally answered with; the user's pick is what the report asked about.
        res.CompanyName = company;
        return res;
    }

    private static string CollectionRequest(string id, string type, string methods, string? company, (DateOnly From, DateOnly To)? period)
    {
        static string D(DateOnly d) => d.ToString("dd-MMM-yyyy", Text.Inv);
        var sb = new StringBuilder();
        sb.Append("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>")
          .Append(id).Append("</ID></HEADER><BODY><DESC><STATICVARIABLES>")
          .Append("<SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>");
        if (company != null)
        {
            sb.Append("<SVCURRENTCOMPANY>").Append(System.Security.SecurityElement.Escape(company)).Append("</SVCURRENTCOMPANY>");
        }

        if (period != null)
        {
            sb.Append("<SVFROMDATE>").Append(D(period.Value.From)).Append("</SVFROMDATE><SVTODATE>").Append(D(period.Value.To)).Append("</SVTODATE>");
        }

        sb.Append("</STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"").Append(id)
          .Append("\" ISMODIFY=\"No\"><TYPE>").Append(type).Append("</TYPE><NATIVEMETHOD>").Append(methods)
          .Append("</NATIVEMETHOD></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>");
        return sb.ToString();
    }

    private static async Task<string> PostAsync(string host, int port, string body, CancellationToken ct)
    {
        using var content = new StringContent(body, Encoding.UTF8, "text/xml");
        using var resp = await Http.PostAsync($"http://{host}:{port}/", content, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Turn an HttpClient exception into the sentence the user needs at the console they are working at.</summary>
    private static string Explain(Exception ex, string host, int port) => ex switch
    {
        HttpRequestException => $"Could not reach Tally at {host}:{port}. Open Tally, then F1 → Settings → Connectivity → enable \"Tally as Server\" on port {port}, and keep the company open.",
        TaskCanceledException => "Tally took too long to answer. Try a shorter period, or use the XML file export instead.",
        _ => ex.Message,
    };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private sealed record Entry(string Ledger, decimal Dr, decimal Cr, string? BillRef, string? BillType);

    private static void AddEntry(List<Entry> entries, XElement e)
    {
        var ledger = C(e, "LEDGERNAME");
        if (ledger.Length == 0)
        {
            return;
        }

        var signed = Dec(C(e, "AMOUNT"));
        if (signed == 0)
        {
            return;
        }

        var bill = e.Elements("BILLALLOCATIONS.LIST").FirstOrDefault();
        entries.Add(new Entry(ledger, signed < 0 ? -signed : 0, signed > 0 ? signed : 0,
            bill == null ? null : C(bill, "NAME"), bill == null ? null : C(bill, "BILLTYPE")));
    }

    /// <summary>GST duty ledgers, used to work out an invoice's tax percentage.</summary>
    private static bool IsTaxLedger(string n)
    {
        var k = Text.Key(n);
        return k.Contains("gst") || k.Contains("cgst") || k.Contains("sgst") || k.Contains("igst") || k.Contains("utgst");
    }

    private static string MapVoucherType(string t) => Text.Key(t) switch
    {
        "receipt" => "Receipt",
        "payment" => "Payment",
        "contra" => "Contra",
        "journal" => "Journal",
        "sales" => "Sales",
        "purchase" => "Purchase",
        "creditnote" => "CreditNote",
        "debitnote" => "DebitNote",
        _ => t, // the user's own voucher type name - the Mapping tab mapping it is the safety net
    };

    /// <summary>First non-empty value among the candidate elements; Tally splits some fields across a header and a legacy copy of it</summary>
    private static string First(params string[] v) => v.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
}
