// Part of the Norbeza stand-in: the Business Insights upload. A sheet is read (the Hub's TabularReader),
// its columns matched to the format's fields by their headers, and every row checked: required fields,
// dates in the chosen order and inside the year, numbers. Changes re-check it; commit loads it; undo
// takes it back. Batches are kept per company in memory, with the progress of each operation.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UploadFlow;

namespace Norbeza;

public static class Insights
{
    /// <summary>The columns InsightsExport writes: A business data (bill lines), B account data (voucher lines).</summary>
    public static readonly Dictionary<string, BiField[]> Fields = new()
    {
        ["A"] =
        [
            new("RowType", "Document", "Code", "Required", "What the line is: SALE, PURCHASE, OPENING_STOCK …", "SALE", "Line type"),
            new("DocNo", "Document", "Text", "Required", "Bill or document number", "INV-101", "Document no."),
            new("DocDate", "Document", "Date", "Required", "Bill date", "2025-04-15", "Date"),
            new("DueDate", "Document", "Date", "Optional", "Payment due date", "2025-05-15", "Due date"),
            new("PartyName", "Party", "Text", "Optional", "Customer or vendor", "Mehta General Store", "Party"),
            new("ItemName", "Item", "Text", "Optional", "Item sold or bought", "Basmati Rice 5kg", "Item"),
            new("Category", "Item", "Text", "Optional", "Item category", "Grocery", "Category"),
            new("Unit", "Item", "Text", "Optional", "Unit of the quantity", "Bag", "Unit"),
            new("Qty", "Amounts", "Number", "Optional", "Quantity", "2", "Quantity"),
            new("Rate", "Amounts", "Number", "Optional", "Rate per unit", "450", "Rate"),
            new("DiscountAmount", "Amounts", "Number", "Optional", "Discount on the line", "0", "Discount"),
            new("TaxRate", "Amounts", "Number", "Optional", "GST %", "5", "Tax %"),
            new("InvoiceTotal", "Amounts", "Number", "Optional", "Bill total incl. tax", "945", "Bill total"),
            new("BalanceAmount", "Amounts", "Number", "Optional", "Still unpaid", "0", "Balance"),
        ],
        ["B"] =
        [
            new("EntryType", "Voucher", "Code", "Required", "What the entry is: SALE, RECEIPT, JOURNAL …", "RECEIPT", "Entry type"),
            new("VoucherNo", "Voucher", "Text", "Required", "Voucher number", "R-12", "Voucher no."),
            new("VoucherDate", "Voucher", "Date", "Required", "Voucher date", "2025-04-15", "Date"),
            new("LedgerName", "Ledger", "Text", "Required", "Ledger of the line", "Cash", "Ledger"),
            new("LedgerGroup", "Ledger", "Text", "Optional", "The ledger's group", "Cash-in-Hand", "Group"),
            new("Debit", "Amounts", "Number", "Optional", "Debit amount", "1000", "Debit"),
            new("Credit", "Amounts", "Number", "Optional", "Credit amount", "", "Credit"),
            new("Narration", "Voucher", "Text", "Optional", "Narration", "Part payment", "Narration"),
            new("BillNo", "Voucher", "Text", "Optional", "Bill it settles", "INV-101", "Bill no."),
        ],
    };

    static readonly Dictionary<string, string[]> Kinds = new()
    {
        ["A"] = ["SALE", "SALE_RETURN", "PURCHASE", "PURCHASE_RETURN", "SALE_CREDIT_NOTE", "SALE_DEBIT_NOTE", "PURCHASE_CREDIT_NOTE",
                 "PURCHASE_DEBIT_NOTE", "OPENING_STOCK", "STOCK_IN", "STOCK_OUT", "TRANSFER", "SALES_ORDER", "PURCHASE_ORDER",
                 "GOODS_RECEIPT", "QUOTATION", "TARGET", "ITEM_INFO", "PARTY_INFO"],
        ["B"] = ["OPENING", "SALE", "PURCHASE", "RECEIPT", "PAYMENT", "JOURNAL", "CONTRA", "CREDIT_NOTE", "DEBIT_NOTE", "BUDGET"],
    };

    /// <summary>Other headers a column of the field is often written with.</summary>
    internal static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["RowType"] = ["type", "linetype", "vouchertype", "vchtype"], ["DocNo"] = ["billno", "invoiceno", "docno", "vchno", "documentno"],
        ["DocDate"] = ["date", "billdate", "invoicedate"], ["PartyName"] = ["party", "customer", "vendor", "customername"],
        ["ItemName"] = ["item", "product", "stockitem"], ["Qty"] = ["quantity"], ["InvoiceTotal"] = ["total", "amount", "billamount", "billtotal"],
        ["BalanceAmount"] = ["balance", "pending", "outstanding"], ["TaxRate"] = ["gst", "gstrate", "taxpercent"],
        ["EntryType"] = ["type", "vouchertype", "vchtype"], ["VoucherNo"] = ["vchno", "voucherno", "number"],
        ["VoucherDate"] = ["date", "vchdate"], ["LedgerName"] = ["ledger", "account", "particulars"], ["LedgerGroup"] = ["group", "under"],
        ["Debit"] = ["dr", "debitamount"], ["Credit"] = ["cr", "creditamount"],
    };

    static readonly ConcurrentDictionary<string, Feed> Feeds = new();
    static long _nextBatch = 5000;

    public static void Map(WebApplication app, Store store, Tokens tokens, int stepMilliseconds)
    {
        const string Base = "/api/bi/import";
        IResult In(HttpContext http, Func<Company, IResult> then) => NorbezaServer.InCompany(http, tokens, store, then);
        IResult Batch(HttpContext http, long id, Func<Batch, IResult> then) => In(http, c =>
        {
            Batch? found;
            lock (c.Lock) found = c.BiBatches.FirstOrDefault(b => b.Id == id);
            if (found is null) return NorbezaServer.Fail(404, "No such upload.");
            lock (found) return then(found);
        });

        app.MapPost(Base + "/detect", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            return In(http, _ => form.Files["file"] is not { } file ? NorbezaServer.Fail(400, "Send the file as 'file'.")
                : NorbezaServer.Ok(new JsonObject { ["sheets"] = new JsonArray([.. Upload.Read(file).Select(t => (JsonNode)Detect(t))]) }));
        }).DisableAntiforgery();

        app.MapGet(Base + "/fields", (HttpContext http, string format) => In(http, _ =>
            Fields.TryGetValue(format, out var f) ? NorbezaServer.Ok(Company.ToJson(f)) : NorbezaServer.Fail(400, "The format is A or B.")));

        app.MapPost(Base, async (HttpContext http, string op) =>
        {
            var form = await http.Request.ReadFormAsync();
            return In(http, c =>
            {
                string? Field(string name) => form[name].FirstOrDefault() is { Length: > 0 } v ? v : null;
                if (form.Files["file"] is not { } file || Field("format") is not ("A" or "B") || Field("sheet") is not { } sheetName)
                    return NorbezaServer.Fail(400, "Send the file, its format (A or B) and the sheet.");
                var tables = Upload.Read(file);
                if (tables.FirstOrDefault(t => t.Name == sheetName) is not { } table) return NorbezaServer.Fail(400, $"The file has no sheet '{sheetName}'.");
                var batch = new Batch(NextBatchId(), file.FileName, Field("format")!, table, [.. tables.Select(t => t.Name)], c)
                {
                    DefaultType = Field("defaultType"), YearName = Field("yearName"),
                    YearFrom = Date(Field("yearFrom"), "DMY"), YearTo = Date(Field("yearTo"), "DMY"),
                };
                batch.MatchColumns();
                batch.DateOrder = batch.GuessDateOrder();
                lock (c.Lock)
                {
                    if (c.BiChoices.TryGetValue(batch.Format, out var remembered)) batch.Recall(remembered);
                    c.BiBatches.Add(batch);
                }
                return NorbezaServer.Ok(batch.Check(Feed(op), stepMilliseconds));
            });
        }).DisableAntiforgery();

        app.MapGet(Base + "/{id:long}", (HttpContext http, long id) => Batch(http, id, b => NorbezaServer.Ok(b.Review())));

        app.MapPut(Base + "/{id:long}", (HttpContext http, long id, string op, JsonObject change) => Batch(http, id, b =>
        {
            if (b.Status != "Review") return NorbezaServer.Fail(409, "This upload is no longer open for changes.");
            b.Change(change);
            return NorbezaServer.Ok(b.Check(Feed(op), stepMilliseconds));
        }));

        app.MapGet(Base + "/{id:long}/rows", (HttpContext http, long id, int? page, int? pageSize, string? status) => Batch(http, id, b =>
            NorbezaServer.Paged(b.Rows.Where(r => status is null || r.Status == status).Select(r => Company.ToJson(r).AsObject()), page, pageSize ?? 25)));

        app.MapPost(Base + "/{id:long}/commit", (HttpContext http, long id, string op, JsonObject body) => In(http, c =>
        {
            lock (c.Lock)
            {
                if (c.BiBatches.FirstOrDefault(b => b.Id == id) is not { } batch) return NorbezaServer.Fail(404, "No such upload.");
                if (batch.Status != "Review") return NorbezaServer.Fail(409, "This upload was already imported or discarded.");
                var feed = Feed(op);
                feed.Stage("Loading into Business Insights", batch.Rows.Count);
                var replaced = 0;
                if (body["replacePeriod"]?.GetValue<bool>() == true)
                    foreach (var earlier in c.BiBatches.Where(b => b.Status == "Done" && b.Format == batch.Format
                                 && b.Kinds.Overlaps(batch.Kinds) && b.PeriodFrom <= batch.PeriodTo && b.PeriodTo >= batch.PeriodFrom))
                    {
                        earlier.Status = "Replaced";
                        replaced++;
                    }
                batch.Status = "Done";
                feed.Finish();
                return NorbezaServer.Ok(batch.Summary($"{batch.Loaded:N0} rows loaded" + (replaced > 0 ? $"; {replaced} earlier upload(s) of that period replaced." : ".")));
            }
        }));

        app.MapPost(Base + "/{id:long}/undo", (HttpContext http, long id) => Batch(http, id, b =>
        {
            if (b.Status is not ("Done" or "Review")) return NorbezaServer.Fail(409, $"This upload is {b.Status.ToLowerInvariant()} already.");
            var was = b.Status;
            b.Status = was == "Done" ? "Undone" : "Discarded";
            return NorbezaServer.Ok(b.Summary(was == "Done" ? "The rows were taken out of the reports." : "The upload was discarded."));
        }));

        app.MapGet(Base + "/progress/{op}", (HttpContext http, string op, long? after) => In(http, _ =>
            NorbezaServer.Ok(Feed(op).Since(after ?? 0))));

        app.MapGet(Base + "/batches", (HttpContext http) => In(http, c =>
        {
            lock (c.Lock)
                return NorbezaServer.Ok(new JsonArray([.. c.BiBatches.Where(b => b.Status is not "Discarded").Select(b => b.Summary(""))
                    .Concat(c.BooksImports.Select(b => b.DeepClone().AsObject())).OrderByDescending(b => (DateTime)b["createdOn"]!)]));
        }));
    }

    static Feed Feed(string op) => Feeds.GetOrAdd(op, _ => new Feed());

    internal static long NextBatchId() => Interlocked.Increment(ref _nextBatch);

    /// <summary>The format whose fields the headers name most, and the one line type when the sheet holds only one.</summary>
    static JsonObject Detect(RawTable t)
    {
        var (format, columns) = Fields.Keys.Select(f => (f, Match(t, f))).OrderByDescending(x => x.Item2.Count).First();
        var matched = columns.Count;
        var typeField = Fields[format][0].Name;
        var types = columns.Where(c => c.Value == typeField).Select(c => c.Key)
            .SelectMany(i => t.Rows.Select(r => Text.Clean(r[i]).ToUpperInvariant())).Where(v => v.Length > 0).Distinct().ToList();
        return new JsonObject
        {
            ["name"] = t.Name, ["rows"] = t.Rows.Count, ["format"] = format, ["defaultType"] = types.Count == 1 ? types[0] : null,
            ["confidence"] = t.Headers.Length == 0 ? 0 : Math.Min(100, matched * 100 / Math.Max(1, Math.Min(t.Headers.Length, Fields[format].Length))),
            ["reason"] = $"{matched} of {t.Headers.Length} headers are {(format == "A" ? "business data" : "account data")} fields",
        };
    }

    /// <summary>Column index → field, by the header (exact name first, then the usual other names); each field once.</summary>
    internal static Dictionary<int, string> Match(RawTable t, string format)
    {
        var found = new Dictionary<int, string>();
        foreach (var exact in new[] { true, false })
            for (var i = 0; i < t.Headers.Length; i++)
            {
                var key = Text.Key(t.Headers[i]);
                if (found.ContainsKey(i) || key.Length == 0) continue;
                var field = Fields[format].FirstOrDefault(f => !found.ContainsValue(f.Name)
                    && (exact ? Text.Key(f.Name) == key : Aliases.GetValueOrDefault(f.Name)?.Contains(key) == true));
                if (field is not null) found[i] = field.Name;
            }
        return found;
    }

    internal static bool IsKind(string format, string value) => Kinds[format].Contains(value);

    internal static DateOnly? Date(string? s, string order)
    {
        var t = Text.Clean(s);
        string[] forms = order == "MDY"
            ? ["yyyy-MM-dd", "M/d/yyyy", "M-d-yyyy", "M/d/yy", "MMM d, yyyy", "d-MMM-yyyy"]
            : ["yyyy-MM-dd", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d/M/yy", "d-M-yy", "d-MMM-yyyy", "d MMM yyyy", "d-MMM-yy"];
        return DateOnly.TryParseExact(t, forms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}

/// <summary>What one operation has done so far, as the progress call reports it.</summary>
public sealed class Feed
{
    private readonly object _gate = new();
    private readonly List<(long Sequence, string Status, int? RowNo, string Text)> _items = [];
    private readonly List<string> _stages = [];
    private readonly DateTime _started = DateTime.UtcNow;
    private string _stage = "Starting";
    private int _done, _total, _ok, _fixed, _warnings, _errors, _skipped;
    private bool _finished;

    public void Stage(string stage, int total)
    {
        lock (_gate) { _stage = stage; _total = total; _done = 0; _stages.Add(stage); Add("Stage", null, stage); }
    }

    public void Row(int rowNo, string status, string? text)
    {
        lock (_gate)
        {
            _done++;
            switch (status) { case "Ok": _ok++; break; case "Fixed": _fixed++; break; case "Warning": _warnings++; break; case "Error": _errors++; break; default: _skipped++; break; }
            if (text is not null && _items.Count < 500) Add(status, rowNo, text);
        }
    }

    public void Finish() { lock (_gate) { _finished = true; _stage = "Done"; Add("Done", null, "Finished"); } }

    private void Add(string status, int? row, string text) => _items.Add((_items.Count + 1, status, row, text));

    public JsonObject Since(long after)
    {
        lock (_gate)
            return new JsonObject
            {
                ["stage"] = _stage, ["done"] = _done, ["total"] = _total, ["ok"] = _ok, ["fixed"] = _fixed, ["warnings"] = _warnings,
                ["errors"] = _errors, ["skipped"] = _skipped, ["finished"] = _finished,
                ["seconds"] = (int)(DateTime.UtcNow - _started).TotalSeconds, ["stages"] = new JsonArray([.. _stages.Select(s => (JsonNode)s)]),
                ["feed"] = new JsonArray([.. _items.Where(i => i.Sequence > after).Select(i => (JsonNode)new JsonObject
                {
                    ["sequence"] = i.Sequence, ["status"] = i.Status, ["rowNo"] = i.RowNo, ["text"] = i.Text,
                })]),
            };
    }
}
