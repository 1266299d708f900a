// Part of the Norbeza stand-in: the books upload. It reads the workbook (ExcelDataReader, through the
// Hub's TabularReader), proposes a section per sheet and a field per column (the Hub's MappingEngine),
// applies the person's choices and returns the plan with the package that the import jobs take.
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Engine;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Norbeza;

public static class Upload
{
    sealed record Choice(string Sheet, string? Section, Dictionary<int, string>? Columns, Dictionary<string, string>? Fixed);

    public static void Map(WebApplication app, Store store, Tokens tokens)
    {
        app.MapGet("/api/company-setup/upload/sections", (HttpContext http) => NorbezaServer.InCompany(http, tokens, store, _ =>
            NorbezaServer.Ok(new JsonArray([.. DellSchema.All.Select(s => (JsonNode)new JsonObject
            {
                ["key"] = s.Key, ["title"] = s.Title, ["description"] = s.Hint,
                ["columns"] = new JsonArray([.. s.Cols.Select(c => (JsonNode)new JsonObject
                {
                    // A code is made from the name where no column holds one, so it is never needed.
                    ["name"] = c.Name, ["label"] = c.Name, ["required"] = c.Required && !MappingEngine.AutoCode(c), ["meaning"] = c.Hint,
                    ["example"] = "",
                })]),
            })]))));

        app.MapPost("/api/company-setup/upload/prepare", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            return NorbezaServer.InCompany(http, tokens, store, _ =>
            {
                if (form.Files["file"] is not { } file) return NorbezaServer.Fail(400, "Send the workbook as 'file'.");
                var choices = form["choices"].FirstOrDefault() is { Length: > 0 } json
                    ? JsonSerializer.Deserialize<List<Choice>>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? []
                    : [];
                var prepared = Prepare(file, choices);
                return prepared["sheets"]!.AsArray().Count == 0
                    ? NorbezaServer.Fail(400, $"{file.FileName} has no sheet with a header row and data under it.")
                    : NorbezaServer.Ok(prepared);
            });
        }).DisableAntiforgery();
    }

    static JsonObject Prepare(IFormFile file, List<Choice> choices)
    {
        var mappings = new List<TableMapping>();
        foreach (var table in Read(file))
        {
            var m = MappingEngine.Analyse(table);
            if (choices.FirstOrDefault(c => c.Sheet == table.Name) is { } choice) Apply(m, choice);
            mappings.Add(m);
        }

        var build = PackageBuilder.Build(mappings, new Overrides());
        var package = JsonSerializer.SerializeToNode(PackageBuilder.ToPackage(build, 0, null, true, "Update", "AutoCreate"))!.AsObject();
        // Errors are reported against the sheet's own row numbers.
        var byId = build.Rows.ToDictionary(r => r.Id);
        var sent = new Dictionary<PackageRow, JsonObject>();
        foreach (var section in package["sections"]!.AsObject())
            foreach (var row in section.Value!.AsArray())
            {
                var built = byId[(int)row!["_row"]!];
                row["_row"] = built.SourceRow;
                sent[built] = row.AsObject();
            }
        var sheets = new JsonArray([.. mappings.Select(m => (JsonNode)Sheet(m, build.Rows.Where(r => r.TableId == m.Table.Id).ToList(), sent))]);

        return new JsonObject
        {
            ["fileName"] = file.FileName, ["sheets"] = sheets, ["package"] = package,
            ["records"] = build.Rows.Count, ["maxRecords"] = Jobs.MaxRecords,
        };
    }

    /// <summary>The sheets of an uploaded workbook or CSV, read as the Hub reads a file.</summary>
    internal static List<RawTable> Read(IFormFile file)
    {
        var read = new SourceReadResult();
        var dir = Directory.CreateTempSubdirectory("norbeza-upload");
        try
        {
            var path = Path.Combine(dir.FullName, Path.GetFileName(file.FileName));
            using (var to = File.Create(path)) file.CopyTo(to);
            TabularReader.AddFile(read, path);
        }
        finally { dir.Delete(true); }
        return read.Tables;
    }

    /// <summary>The person's choice: another section ("" leaves the sheet out), a column bound or cleared, a fixed value set or cleared.</summary>
    static void Apply(TableMapping m, Choice choice)
    {
        if (choice.Section is not null && choice.Section != (m.Section ?? "")) MappingEngine.Reassign(m, choice.Section.Length == 0 ? null : choice.Section);
        if (m.Section is null) return;
        foreach (var (index, field) in choice.Columns ?? [])
        {
            m.Columns.Remove(index); m.Confidence.Remove(index);
            if (field.Length == 0) continue;
            foreach (var other in m.Columns.Where(c => c.Value == field).Select(c => c.Key).ToList()) { m.Columns.Remove(other); m.Confidence.Remove(other); }
            m.Columns[index] = field; m.Confidence[index] = 1; m.Constants.Remove(field);
        }
        foreach (var (field, value) in choice.Fixed ?? [])
            if (value.Length == 0) m.Constants.Remove(field); else m.Constants[field] = value;
    }

    /// <summary>The best field the header alone points at, offered where nothing was bound.</summary>
    internal static string? Suggest(string header, IEnumerable<Col> fields) =>
        fields.Select(c => (c.Name, Score: MappingEngine.HeaderScore(header, c))).Where(x => x.Score > 0.3)
            .OrderByDescending(x => x.Score).Select(x => x.Name).FirstOrDefault();

    /// <summary>The sheet's plan; its fixed values and preview are those of the rows as the package sends them.</summary>
    static JsonObject Sheet(TableMapping m, List<PackageRow> rows, Dictionary<PackageRow, JsonObject> sent)
    {
        var t = m.Table;
        var s = m.Section is null ? null : DellSchema.Find(m.Section);
        var columns = new JsonArray();
        for (var i = 0; i < t.Headers.Length; i++)
        {
            var field = m.Columns.GetValueOrDefault(i);
            var samples = t.Rows.Select(r => i < r.Length ? r[i] : "").Where(v => v.Length > 0).Take(3);
            var suggested = s is null || field is not null ? null : Suggest(t.Headers[i], s.Cols);
            columns.Add(new JsonObject
            {
                ["index"] = i, ["header"] = t.Headers[i], ["field"] = field,
                ["confidence"] = (int)Math.Round(m.Confidence.GetValueOrDefault(i) * 100),
                ["reason"] = field is null ? "No field matched" : m.Confidence.GetValueOrDefault(i) >= 1 ? "Set by you, or an exact match" : "Matched by its header and values",
                ["suggested"] = suggested, ["samples"] = new JsonArray([.. samples.Select(v => (JsonNode)v)]),
            });
        }
        var missing = s?.Cols.Where(c => c.Required && !MappingEngine.AutoCode(c) && !m.Columns.ContainsValue(c.Name) && !m.Constants.ContainsKey(c.Name))
            .Select(c => (JsonNode)c.Name) ?? [];
        var preview = rows.Take(5).Select(r =>
        {
            var o = sent[r].DeepClone().AsObject();
            o["_row"] = r.SourceRow.ToString();
            return (JsonNode)o;
        });
        // A fixed value as resolved for the rows (RowType "Auto" becomes Ledger or Group): kept where all rows agree.
        var resolved = m.Constants.Keys.Select(f => (Field: f, Values: rows.Select(r => r.Get(f)).Distinct().ToList()))
            .Where(x => x.Values.Count == 1).Select(x => KeyValuePair.Create(x.Field, (JsonNode?)x.Values[0]));
        return new JsonObject
        {
            ["name"] = t.Name, ["section"] = m.Section, ["confidence"] = (int)Math.Round(m.SectionConfidence * 100), ["reason"] = m.Reason,
            ["rows"] = t.Rows.Count, ["totalLinesSkipped"] = Math.Max(0, t.RowNoOf(t.Rows.Count - 1) - t.RowNoOf(0) + 1 - t.Rows.Count), ["columns"] = columns,
            ["fixed"] = new JsonObject([.. resolved]),
            ["missing"] = new JsonArray([.. missing]), ["preview"] = new JsonArray([.. preview]),
        };
    }
}
