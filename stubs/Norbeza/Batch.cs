// Part of the Norbeza stand-in: one Business Insights upload, its choices and the check of its rows.
using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Engine;
using UploadFlow;

namespace Norbeza;

/// <summary>The choices a company asked to keep for its next upload of a format; columns by their headers.</summary>
public sealed record BiChoices(Dictionary<string, string> Columns, string? DefaultType, string DateOrder, Dictionary<string, string> Defaults,
    List<(string Field, string From, string To)> Merges, List<(string Field, string From)> LeftOut);

public sealed class Batch(long id, string fileName, string format, RawTable table, List<string> sheets, Company company)
{
    public long Id { get; } = id;
    public string Format { get; } = format;
    public string Status { get; set; } = "Review";
    public string? DefaultType { get; set; }
    public string? YearName { get; init; }
    public DateOnly? YearFrom { get; init; }
    public DateOnly? YearTo { get; init; }
    public string DateOrder { get; set; } = "DMY";
    public DateTime CreatedOn { get; } = DateTime.UtcNow;
    public List<BiRow> Rows { get; private set; } = [];
    public HashSet<string> Kinds { get; private set; } = [];
    public DateOnly? PeriodFrom { get; private set; }
    public DateOnly? PeriodTo { get; private set; }
    public int Loaded => Rows.Count(r => r.Status is "Ok" or "Fixed" or "Warning");

    private readonly Dictionary<int, string> _columns = [];
    private readonly Dictionary<int, string> _byName = [];
    private readonly Dictionary<string, string> _defaults = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Field, string From, string To)> _merges = [];
    private readonly List<(string Field, string From)> _leftOut = [];
    private readonly List<(string Severity, string Message, int Row)> _issues = [];
    private int _outsideYear;
    private JsonObject _review = [];

    private BiField[] Fields => Insights.Fields[Format];
    private string TypeField => Fields[0].Name;

    public void MatchColumns()
    {
        foreach (var (i, f) in Insights.Match(table, Format)) { _columns[i] = f; _byName[i] = f; }
    }

    /// <summary>Day first unless a date's second part can only be a day (04/25/2025).</summary>
    public string GuessDateOrder()
    {
        foreach (var (i, _) in _columns.Where(c => Fields.First(f => f.Name == c.Value).Kind == "Date"))
            foreach (var parts in table.Rows.Select(r => r[i].Split('/', '-', '.')).Where(p => p.Length == 3 && p[0].Length <= 2))
            {
                if (int.TryParse(parts[0], out var a) && a > 12) return "DMY";
                if (int.TryParse(parts[1], out var b) && b > 12) return "MDY";
            }
        return "DMY";
    }

    private void Bind(int i, string name)
    {
        foreach (var other in _columns.Where(c => c.Value == name).Select(c => c.Key).ToList()) _columns.Remove(other);
        if (name.Length == 0) _columns.Remove(i); else _columns[i] = name;
    }

    public void Change(JsonObject change)
    {
        foreach (var (index, field) in change["columns"] as JsonObject ?? []) Bind(int.Parse(index), (string?)field ?? "");
        if (change["defaultType"] is JsonValue type) DefaultType = (string?)type is { Length: > 0 } t ? t : null;
        if (change["defaultDate"] is JsonValue order) DateOrder = (string)order! == "MDY" ? "MDY" : "DMY";
        foreach (var (field, value) in change["defaults"] as JsonObject ?? [])
            if ((string?)value is { Length: > 0 } v) _defaults[field] = v; else _defaults.Remove(field);
        foreach (var m in change["merge"] as JsonArray ?? [])
            _merges.Add(((string)m!["field"]!, (string)m["from"]!, (string)m["to"]!));
        foreach (var f in change["fix"] as JsonArray ?? [])
            _leftOut.Add(((string)f!["field"]!, (string)f["from"]!));
        if (change["remember"] is JsonValue remember && (bool)remember)
            lock (company.Lock)
                company.BiChoices[Format] = new(table.Headers.Select((h, i) => (h, i)).Where(x => x.h.Length > 0).DistinctBy(x => x.h)
                    .ToDictionary(x => x.h, x => _columns.GetValueOrDefault(x.i) ?? ""),
                    DefaultType, DateOrder, new(_defaults, StringComparer.OrdinalIgnoreCase), [.. _merges], [.. _leftOut]);
    }

    /// <summary>Starts a new upload from the remembered choices.</summary>
    public void Recall(BiChoices c)
    {
        for (var i = 0; i < table.Headers.Length; i++)
            if (c.Columns.TryGetValue(table.Headers[i], out var field)) Bind(i, field);
        DefaultType = c.DefaultType ?? DefaultType;
        DateOrder = c.DateOrder;
        foreach (var (f, v) in c.Defaults) _defaults[f] = v;
        _merges.AddRange(c.Merges);
        _leftOut.AddRange(c.LeftOut);
    }

    /// <summary>Checks every row with the current choices, reporting each to the operation's feed, and returns the review.</summary>
    public JsonObject Check(Feed feed, int stepMilliseconds)
    {
        feed.Stage("Checking the rows", table.Rows.Count);
        _issues.Clear();
        _outsideYear = 0;
        var rows = new List<BiRow>();
        for (var n = 0; n < table.Rows.Count; n++)
        {
            var row = Row(n);
            rows.Add(row);
            feed.Row(row.RowNo, row.Status, row.Issues.FirstOrDefault());
            if ((n + 1) % 100 == 0) Thread.Sleep(stepMilliseconds / 4);
        }
        Rows = rows;
        var loadable = Rows.Where(r => r.Status is "Ok" or "Fixed" or "Warning").ToList();
        var dateField = Fields.First(f => f.Kind == "Date").Name;
        var dates = loadable.Select(r => Insights.Date(r.Clean.GetValueOrDefault(dateField), "DMY")).OfType<DateOnly>().ToList();
        (PeriodFrom, PeriodTo) = dates.Count > 0 ? (dates.Min(), dates.Max()) : ((DateOnly?)null, (DateOnly?)null);
        Kinds = loadable.Select(r => r.Clean.GetValueOrDefault(TypeField) ?? "").Where(k => k.Length > 0).ToHashSet();
        feed.Finish();
        return _review = Review(loadable);
    }

    public JsonObject Review() => _review;

    private BiRow Row(int n)
    {
        var cells = table.Rows[n];
        var rowNo = table.RowNoOf(n);
        var raw = table.Headers.Select((h, i) => (h, i)).Where(x => x.h.Length > 0)
            .GroupBy(x => x.h).ToDictionary(g => g.Key, g => cells[g.First().i]);
        var clean = new Dictionary<string, string>();
        var issues = new List<string>();
        var found = new List<(string Severity, string Group, int Row)>();
        var (error, warning, fixedUp, leftOut) = (false, false, false, false);
        void Problem(string severity, string group, string text)
        {
            issues.Add(text);
            found.Add((severity, group, rowNo));
            if (severity == "Error") error = true; else warning = true;
        }

        foreach (var f in Fields)
        {
            var value = _columns.FirstOrDefault(c => c.Value == f.Name) is { Value: not null } c ? Text.Clean(cells[c.Key]) : "";
            if (value.Length == 0 && _defaults.TryGetValue(f.Name, out var d)) { value = d; fixedUp = true; }
            if (value.Length == 0 && f.Name == TypeField && DefaultType is { } t) value = t;
            if (_merges.LastOrDefault(m => m.Field == f.Name && m.From.Equals(value, StringComparison.OrdinalIgnoreCase)) is { Field: not null } merge)
            { fixedUp |= value != merge.To; value = merge.To; }
            if (_leftOut.Any(x => x.Field == f.Name && x.From.Equals(value, StringComparison.OrdinalIgnoreCase))) leftOut = true;

            if (value.Length == 0)
            {
                if (f.Need == "Required") Problem("Error", $"{f.Label} is missing", $"{f.Label} is missing.");
            }
            else if (f.Kind == "Code" && !Insights.IsKind(Format, value.ToUpperInvariant()))
                Problem("Error", $"{f.Label} is not a known type", $"'{value}' is not a known {f.Label.ToLowerInvariant()}.");
            else if (f.Kind == "Date")
            {
                if (Insights.Date(value, DateOrder) is not { } date)
                    Problem("Error", $"{f.Label} is not a date", $"'{value}' is not a date (read {DateOrder}).");
                else
                {
                    value = date.ToString("yyyy-MM-dd");
                    if (f.Need == "Required" && (date < YearFrom || date > YearTo)) { leftOut = true; _outsideYear++; issues.Add($"Dated outside {YearName}."); }
                }
            }
            else if (f.Kind == "Number")
            {
                if (!Text.TryAmount(value, out var number, out _)) Problem("Error", $"{f.Label} is not a number", $"'{value}' is not a number.");
                else value = Text.Num(number);
            }
            if (f.Kind == "Code") value = value.ToUpperInvariant();
            clean[f.Name] = value;
        }
        if (Format == "B" && clean["Debit"].Length == 0 && clean["Credit"].Length == 0)
            Problem("Warning", "A line has no amount", "No debit or credit amount.");

        // A row left out is not counted among the issues found.
        if (!leftOut) _issues.AddRange(found);
        var status = leftOut ? "Skipped" : error ? "Error" : warning ? "Warning" : fixedUp ? "Fixed" : "Ok";
        return new BiRow(rowNo, status, raw, clean, issues);
    }

    private JsonObject Review(List<BiRow> loadable)
    {
        var mine = Fields.Select(f => f.Name).ToHashSet();
        string Value(BiRow r, string f) => r.Clean.GetValueOrDefault(f) ?? "";
        decimal Amount(BiRow r, string f) => Text.TryAmount(Value(r, f), out var v, out _) ? v : 0m;
        var docField = Fields[1].Name;
        var totals = loadable.GroupBy(r => Value(r, TypeField)).Select(g => (JsonNode)new JsonObject
        {
            ["kind"] = g.Key, ["rows"] = g.Count(), ["documents"] = g.Select(r => Value(r, docField)).Distinct().Count(),
            ["amount"] = Format == "A" ? g.Sum(r => Amount(r, "Qty") * Amount(r, "Rate")) : g.Sum(r => Amount(r, "Debit")),
            ["debit"] = Format == "B" ? g.Sum(r => Amount(r, "Debit")) : 0, ["credit"] = Format == "B" ? g.Sum(r => Amount(r, "Credit")) : 0,
        });
        var names = new[] { "PartyName", "ItemName", "LedgerName" }.Where(mine.Contains);
        var same = names.SelectMany(f => Rows.Where(r => r.Status != "Skipped" && Value(r, f).Length > 0).GroupBy(r => Text.Key(Value(r, f)))
            .Select(g => (Field: f, Spellings: g.GroupBy(r => Value(r, f)).OrderByDescending(s => s.Count()).Select(s => s.Key).ToList(), Rows: g.Count()))
            .Where(x => x.Spellings.Count > 1)
            .Select(x => (JsonNode)new JsonObject
            {
                ["field"] = x.Field, ["suggested"] = x.Spellings[0], ["spellings"] = new JsonArray([.. x.Spellings.Select(s => (JsonNode)s)]), ["rows"] = x.Rows,
            }));
        // Names that the company's masters hold by neither name nor code.
        int New(string f, IEnumerable<Dictionary<string, string>> masters)
        {
            var known = masters.SelectMany(m => new[] { m.GetValueOrDefault("Name"), m.GetValueOrDefault("Code") }).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            return mine.Contains(f) ? loadable.Select(r => Value(r, f)).Where(v => v.Length > 0 && !known.Contains(v)).Distinct(StringComparer.OrdinalIgnoreCase).Count() : 0;
        }
        var missing = Fields.Where(f => f.Need == "Required" && !_columns.ContainsValue(f.Name) && !_defaults.ContainsKey(f.Name)
                                        && !(f.Name == TypeField && DefaultType is not null)).Select(f => (JsonNode)f.Name);
        return new JsonObject
        {
            ["batchId"] = Id, ["format"] = Format, ["fileName"] = fileName, ["status"] = Status,
            ["sheets"] = new JsonArray([.. sheets.Select(s => (JsonNode)s)]), ["sheet"] = table.Name, ["defaultType"] = DefaultType,
            ["columns"] = new JsonArray([.. table.Headers.Select((h, i) => (JsonNode)new JsonObject
            {
                ["index"] = i, ["header"] = h, ["field"] = _columns.GetValueOrDefault(i),
                ["samples"] = new JsonArray([.. table.Rows.Select(r => r[i]).Where(v => v.Length > 0).Take(3).Select(v => (JsonNode)v)]),
                ["confidence"] = _columns.ContainsKey(i) ? _byName.GetValueOrDefault(i) == _columns[i] && Text.Key(h) != Text.Key(_columns[i]) ? 70 : 100 : 0,
                ["reason"] = !_columns.ContainsKey(i) ? "Not used" : _byName.GetValueOrDefault(i) != _columns[i] ? "Set by you" : "Matched by its header",
                ["suggested"] = _columns.ContainsKey(i) ? null
                    : Upload.Suggest(h, Fields.Where(f => !_columns.ContainsValue(f.Name)).Select(f => new Col(f.Name, false, ColKind.Text, f.Meaning, [f.Label, .. Insights.Aliases.GetValueOrDefault(f.Name) ?? []]))),
            })]),
            ["rows"] = Rows.Count, ["ok"] = Rows.Count(r => r.Status == "Ok"), ["fixed"] = Rows.Count(r => r.Status == "Fixed"),
            ["warnings"] = Rows.Count(r => r.Status == "Warning"), ["errors"] = Rows.Count(r => r.Status == "Error"),
            ["skipped"] = Rows.Count(r => r.Status == "Skipped"),
            ["periodFrom"] = PeriodFrom?.ToString("yyyy-MM-dd"), ["periodTo"] = PeriodTo?.ToString("yyyy-MM-dd"),
            ["issues"] = new JsonArray([.. _issues.GroupBy(i => (i.Severity, i.Message)).Select(g => (JsonNode)new JsonObject
            {
                ["severity"] = g.Key.Severity, ["message"] = g.Key.Message, ["rows"] = g.Count(),
                ["sampleRows"] = new JsonArray([.. g.Select(i => (JsonNode)i.Row).Take(5)]),
            })]),
            ["totals"] = new JsonArray([.. totals]), ["sameNames"] = new JsonArray([.. same]),
            ["newItems"] = New("ItemName", company.Items), ["newParties"] = New("PartyName", company.Parties), ["newLedgers"] = New("LedgerName", company.Ledgers),
            ["missing"] = new JsonArray([.. missing]), ["dateOrder"] = DateOrder,
            ["dateNote"] = DateOrder == "DMY" ? "Dates such as 04/05/2025 are read day first (4 May)." : "Dates such as 04/05/2025 are read month first (5 April).",
            ["fixedValues"] = new JsonObject([.. _defaults.Select(d => KeyValuePair.Create(d.Key, (JsonNode?)d.Value))]),
            ["outsideYear"] = _outsideYear, ["yearName"] = YearName,
        };
    }

    /// <summary>The batch as the import and the history list read it.</summary>
    public JsonObject Summary(string message) => new()
    {
        ["batchId"] = Id, ["format"] = Format, ["fileName"] = fileName, ["status"] = Status, ["dataSource"] = "UPLOAD",
        ["rowsRead"] = Rows.Count, ["rowsLoaded"] = Status is "Review" or "Discarded" ? 0 : Loaded, ["rowsRejected"] = Rows.Count - Loaded,
        ["periodFrom"] = PeriodFrom?.ToString("yyyy-MM-dd"), ["periodTo"] = PeriodTo?.ToString("yyyy-MM-dd"),
        ["message"] = message, ["createdOn"] = CreatedOn,
    };
}
