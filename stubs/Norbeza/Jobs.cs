// Part of the Norbeza stand-in: package import jobs. A job checks every row of the package, then (for a
// real run without errors) saves all of it at once; a dry run or a cancelled job keeps nothing.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Engine;

namespace Norbeza;

public sealed class Jobs(int stepMilliseconds)
{
    public const int MaxRecords = 50_000;
    private readonly ConcurrentDictionary<Guid, Job> _jobs = new();

    public Job Start(Company company, JsonObject package)
    {
        var job = new Job(company, package, stepMilliseconds);
        _jobs[job.Id] = job;
        _ = Task.Run(job.RunAsync);
        return job;
    }

    public Job? Find(Company company, Guid id) => _jobs.TryGetValue(id, out var j) && j.Company == company ? j : null;
}

public sealed class Job(Company company, JsonObject package, int stepMilliseconds)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Company Company { get; } = company;
    private readonly bool _dryRun = package["dryRun"]?.GetValue<bool>() ?? true;
    private readonly bool _update = (string?)package["duplicateMode"] != "Skip";
    private readonly bool _createItems = (string?)package["missingItemPolicy"] != "Reject";
    private readonly CancellationTokenSource _cancel = new();
    private readonly object _gate = new();
    private string _status = "Queued", _stage = "Waiting in the queue";
    private int _done, _total;
    private string? _error;
    private JsonObject? _result;

    public Job Cancel()
    {
        lock (_gate) if (_status is "Queued" or "Running") _cancel.Cancel();
        return this;
    }

    public JsonObject ToJson()
    {
        lock (_gate)
            return new JsonObject
            {
                ["id"] = Id.ToString(), ["status"] = _status, ["dryRun"] = _dryRun, ["stage"] = _stage,
                ["rowsDone"] = _done, ["rowsTotal"] = _total, ["percent"] = _total == 0 ? 0 : _done * 100 / _total,
                ["error"] = _error, ["result"] = _result?.DeepClone(), ["queuePosition"] = _status == "Queued" ? Company.Waiting : 0,
            };
    }

    private void Set(string? status = null, string? stage = null, int? done = null)
    {
        lock (_gate) { _status = status ?? _status; _stage = stage ?? _stage; _done = done ?? _done; }
    }

    public async Task RunAsync()
    {
        Interlocked.Increment(ref Company.Waiting);
        try { await Company.ImportGate.WaitAsync(_cancel.Token); }
        catch (OperationCanceledException) { Finish("Cancelled", null, null); return; }
        finally { Interlocked.Decrement(ref Company.Waiting); }
        try
        {
            var check = new Check(Company, package, _update, _createItems);
            lock (_gate) _total = check.Rows.Count;
            Set("Running", "Reading the package", 0);
            await Task.Delay(stepMilliseconds, _cancel.Token);
            for (var i = 0; i < check.Rows.Count; i++)
            {
                check.Row(check.Rows[i]);
                if ((i + 1) % 100 == 0 || i + 1 == check.Rows.Count)
                {
                    Set(stage: "Checking the records", done: i + 1);
                    await Task.Delay(stepMilliseconds / 4, _cancel.Token);
                }
            }
            check.Whole();
            var commit = !_dryRun && check.Errors.Count == 0;
            if (commit)
            {
                Set(stage: "Saving");
                await Task.Delay(stepMilliseconds, _cancel.Token);
            }
            lock (_gate)
            {
                // The last moment a cancel counts: after this, everything is saved together.
                _cancel.Token.ThrowIfCancellationRequested();
                if (commit) check.Save(package);
                _result = check.Result(_dryRun, commit);
                _status = "Completed"; _stage = "Done"; _done = _total;
            }
        }
        catch (OperationCanceledException) { Finish("Cancelled", "Cancelled", "The job was cancelled; nothing was saved."); }
        catch (Exception ex) { Finish("Failed", "Failed", "The import failed and nothing was saved: " + ex.Message); }
        finally { Company.ImportGate.Release(); }
    }

    private void Finish(string status, string? stage, string? error)
    {
        lock (_gate)
        {
            _status = status; _stage = stage ?? _stage; _error = error;
            _result = new JsonObject
            {
                ["dryRun"] = _dryRun, ["success"] = false, ["committed"] = false, ["summary"] = error, ["errorCount"] = 0, ["warningCount"] = 0,
                // The job stopped before it reached any section.
                ["sections"] = new JsonArray([.. DellSchema.All.Select(s => (JsonNode)new JsonObject
                {
                    ["name"] = s.Title, ["rows"] = (package["sections"]?[s.Key] as JsonArray)?.Count ?? 0, ["created"] = 0, ["updated"] = 0,
                    ["skipped"] = 0, ["status"] = "NotChecked", ["summary"] = "Not checked",
                })]),
                ["errors"] = new JsonArray(), ["warnings"] = new JsonArray(), ["preview"] = new JsonArray(),
            };
        }
    }
}

/// <summary>The rules a package is checked by, and what saving it would create, update or skip.</summary>
public sealed class Check
{
    sealed record Message(string Section, int Row, string Field, string Text);
    sealed record Planned(string Section, int Row, string Key, string Action, string Detail, Dictionary<string, string> Values);

    private readonly Company _company;
    private readonly bool _update, _createItems;
    private readonly HashSet<string> _groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ledgers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _parties = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _items = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Planned> _plan = [];
    private readonly HashSet<string> _planned = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Message> _warnings = [];
    private readonly Dictionary<string, (int Row, decimal Dr, decimal Cr)> _vouchers = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<(string Section, int Row)> _badRows = [];
    private decimal _openingDr, _openingCr;

    public List<PackageRow> Rows { get; } = [];
    internal List<(string Section, int Row, string Field, string Text)> Errors { get; } = [];

    public Check(Company company, JsonObject package, bool update, bool createItems)
    {
        _company = company; _update = update; _createItems = createItems;
        var sections = package["sections"] as JsonObject ?? [];
        foreach (var s in DellSchema.All)
            foreach (var node in sections[s.Key] as JsonArray ?? [])
                if (node is JsonObject o)
                {
                    var row = new PackageRow { Section = s.Key, SourceRow = o["_row"] is JsonValue r && r.TryGetValue<int>(out var n) ? n : 0 };
                    foreach (var (field, value) in o.Where(p => p.Key != "_row")) row.Values[field] = value?.ToString() ?? "";
                    Rows.Add(row);
                }

        // What the package itself defines can be referred to from anywhere in it.
        foreach (var g in company.Groups) Add(_groups, g);
        foreach (var l in company.Ledgers) Add(_ledgers, l);
        foreach (var p in company.Parties) Add(_parties, p);
        foreach (var i in company.Items) Add(_items, i);
        foreach (var r in Rows)
        {
            if (r.Section == "accounts") Add(r.Get("RowType") == "Group" ? _groups : _ledgers, r.Values);
            if (r.Section == "parties") { Add(_parties, r.Values); Add(_ledgers, r.Values); }
            if (r.Section == "items") Add(_items, r.Values);
        }
    }

    static void Add(HashSet<string> into, Dictionary<string, string> r)
    {
        foreach (var f in new[] { "Name", "Code" })
            if (r.GetValueOrDefault(f) is { Length: > 0 } v) into.Add(v);
    }

    static string Title(string section) => DellSchema.Find(section)!.Title;

    private void Error(PackageRow r, string field, string text) { Errors.Add((Title(r.Section), r.SourceRow, field, text)); _badRows.Add((r.Section, r.SourceRow)); }

    private decimal Number(PackageRow r, string field) =>
        decimal.TryParse(r.Get(field), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    public void Row(PackageRow r)
    {
        foreach (var c in DellSchema.Find(r.Section)!.Cols)
        {
            if (c.Required && r.Get(c.Name).Length == 0) Error(r, c.Name, $"{c.Name} is required.");
            if (c.Kind == ColKind.Number && r.Get(c.Name).Length > 0 && !decimal.TryParse(r.Get(c.Name), NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                Error(r, c.Name, $"'{r.Get(c.Name)}' is not a number.");
        }

        switch (r.Section)
        {
            case "accounts":
                var type = r.Get("RowType");
                if (type is not ("Group" or "Ledger")) { Error(r, "RowType", "RowType must be Group or Ledger."); break; }
                if (type == "Ledger" && r.Get("Group").Length == 0) Error(r, "Group", $"Ledger '{r.Get("Name")}' needs a group.");
                else if (r.Get("Group") is { Length: > 0 } g && !_groups.Contains(g))
                    Error(r, "Group", $"Group '{g}' is neither in the package nor in the company.");
                if (type == "Ledger") { _openingDr += Number(r, "OpeningDebit"); _openingCr += Number(r, "OpeningCredit"); }
                Plan(r, type + ":" + (r.Get("Code") is { Length: > 0 } code ? code : r.Get("Name")), type == "Group" ? "Group" : $"Ledger under {r.Get("Group")}");
                break;
            case "parties":
                if (r.Get("Type") is not ("Customer" or "Vendor")) Error(r, "Type", "Type must be Customer or Vendor.");
                _openingDr += Number(r, "OpeningDebit"); _openingCr += Number(r, "OpeningCredit");
                Plan(r, r.Get("Code"), $"{r.Get("Type")} {r.Get("Name")}");
                break;
            case "items":
                Plan(r, r.Get("Code"), r.Get("Name"));
                break;
            case "bills":
                if (r.Get("Type") is not ("Sales" or "Purchase")) Error(r, "Type", "Type must be Sales or Purchase.");
                if (r.Get("PartyCode") is { Length: > 0 } party && !_parties.Contains(party) && !_ledgers.Contains(party))
                    Error(r, "Party", $"Party '{party}' is neither in the package nor in the company.");
                if (r.Get("ItemCode") is { Length: > 0 } item && !_items.Contains(item))
                {
                    if (!_createItems) Error(r, "ItemCode", $"Item '{item}' does not exist.");
                    else if (_items.Add(item))
                    {
                        _warnings.Add(new("Items", r.SourceRow, "ItemCode", $"Item '{item}' will be created and marked for review."));
                        Plan(new PackageRow { Section = "items", SourceRow = r.SourceRow, Values = { ["Code"] = item, ["Name"] = item } }, item, item + " (new, for review)");
                    }
                }
                Plan(r, $"{r.Get("Type")}|{r.Get("PartyCode")}|{r.Get("BillNo")}", $"{r.Get("Type")} bill {r.Get("BillNo")}");
                break;
            case "vouchers":
                if (r.Get("Ledger") is { Length: > 0 } ledger && !_ledgers.Contains(ledger))
                    Error(r, "Ledger", $"Ledger '{ledger}' is neither in the package nor in the company.");
                var key = $"{r.Get("Type")}|{r.Get("VoucherNo")}";
                (int Row, decimal Dr, decimal Cr) sum = _vouchers.TryGetValue(key, out var seen) ? seen : (r.SourceRow, 0m, 0m);
                _vouchers[key] = (sum.Row, sum.Dr + Number(r, "Debit"), sum.Cr + Number(r, "Credit"));
                Plan(r, key, $"{r.Get("Type")} voucher {r.Get("VoucherNo")}");
                break;
        }
    }

    /// <summary>The rules over the whole package: balanced vouchers and an opening trial balance that tallies.</summary>
    public void Whole()
    {
        foreach (var (key, v) in _vouchers)
            if (Math.Abs(v.Dr - v.Cr) > 0.005m)
            {
                Errors.Add(("Vouchers", v.Row, "Debit", $"Voucher {key.Replace('|', ' ')} does not balance: debit {v.Dr:N2}, credit {v.Cr:N2}."));
                _badRows.Add(("vouchers", v.Row));
            }
        if (Math.Abs(_openingDr - _openingCr) > 0.005m)
            Errors.Add(("Accounts", 0, "OpeningDebit", $"Opening balances do not tally: debit {_openingDr:N2}, credit {_openingCr:N2}."));
    }

    /// <summary>The row's record: new, or (by code, else name) an existing one that duplicateMode updates or skips.</summary>
    private void Plan(PackageRow r, string key, string detail)
    {
        // A further line of a bill or voucher, or a further warehouse of an item, joins its record.
        if (key.Length == 0 || !_planned.Add(r.Section + "/" + key)) return;
        var exists = _company.Records[r.Section].ContainsKey(key)
                     || r.Section is "parties" or "items" && _company.Records[r.Section].Values.Any(v => v.GetValueOrDefault("Name")?.Equals(r.Get("Name"), StringComparison.OrdinalIgnoreCase) == true && r.Get("Name").Length > 0);
        _plan.Add(new(r.Section, r.SourceRow, key, exists ? _update ? "Update" : "Skip" : "Create", detail, r.Values));
    }

    public void Save(JsonObject package)
    {
        lock (_company.Lock)
        {
            foreach (var p in _plan.Where(p => p.Action != "Skip"))
            {
                _company.Records[p.Section][p.Key] = new(p.Values, StringComparer.OrdinalIgnoreCase);
            }
            // The Business Insights history lists a committed books import beside the uploads.
            var year = _company.Years.Values.First(y => y.Id == (int)package["financialYearId"]!);
            _company.BooksImports.Add(new JsonObject
            {
                ["batchId"] = Insights.NextBatchId(), ["dataSource"] = "LIVE", ["fileName"] = null, ["status"] = "Done",
                ["rowsLoaded"] = Rows.Count, ["rowsRejected"] = 0, ["periodFrom"] = year.Start.ToString("yyyy-MM-dd"),
                ["periodTo"] = year.End.ToString("yyyy-MM-dd"), ["createdOn"] = DateTime.UtcNow,
            });
        }
    }

    public JsonObject Result(bool dryRun, bool committed)
    {
        var ok = Errors.Count == 0;
        var sections = DellSchema.All.Select(s =>
        {
            var plan = _plan.Where(p => p.Section == s.Key).ToList();
            int Count(string a) => plan.Count(p => p.Action == a);
            var rows = Rows.Count(r => r.Section == s.Key);
            var bad = Errors.Count(e => e.Section == s.Title);
            return (JsonNode)new JsonObject
            {
                ["name"] = s.Title, ["rows"] = rows, ["created"] = Count("Create"), ["updated"] = Count("Update"), ["skipped"] = Count("Skip"),
                ["status"] = bad > 0 ? "Errors" : "OK",
                ["summary"] = bad > 0 ? $"{bad} error(s)" : $"{Count("Create")} new, {Count("Update")} updated, {Count("Skip")} left as they were",
            };
        });
        JsonArray Messages(IEnumerable<(string Section, int Row, string Field, string Text)> list) =>
            new([.. list.Select(m => (JsonNode)new JsonObject { ["section"] = m.Section, ["row"] = m.Row, ["field"] = m.Field, ["message"] = m.Text })]);
        return new JsonObject
        {
            ["dryRun"] = dryRun, ["success"] = ok, ["committed"] = committed,
            ["summary"] = !ok ? $"{Errors.Count} error(s) found; nothing was saved."
                : committed ? $"Imported {_plan.Count(p => p.Action != "Skip")} records."
                : $"Checked {Rows.Count} rows: nothing was saved.",
            ["totalDebit"] = _openingDr, ["totalCredit"] = _openingCr,
            ["errorCount"] = Errors.Count, ["warningCount"] = _warnings.Count,
            ["sections"] = new JsonArray([.. sections]),
            ["errors"] = Messages(Errors),
            ["warnings"] = Messages(_warnings.Select(w => (w.Section, w.Row, w.Field, w.Text))),
            ["preview"] = new JsonArray([.. _plan.Take(500).Select(p => (JsonNode)new JsonObject
            {
                ["section"] = Title(p.Section), ["row"] = p.Row, ["action"] = _badRows.Contains((p.Section, p.Row)) ? "Error" : p.Action == "Skip" ? "Update" : p.Action,
                ["key"] = p.Key, ["detail"] = p.Action == "Skip" ? p.Detail + " (exists, left as it is)" : p.Detail,
            })]),
        };
    }
}
