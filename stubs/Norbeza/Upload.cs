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
                    ["name"] = c.Name, ["label"] = c.Name, ["required"] = c.Required, ["meaning"] = c.Hint,
                    ["example"] = c.Aliases.FirstOrDefault() ?? c.Name,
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
                return NorbezaServer.Ok(Prepare(file, choices));
            });
        }).DisableAntiforgery();
    }

    static JsonObject Prepare(IFormFile file, List<Choice> choices)
    {
        var mappings = new List<TableMapping>();
        var sheets = new JsonArray();
        foreach (var table in Read(file))
        {
            var m = MappingEngine.Analyse(table);
            if (choices.FirstOrDefault(c => c.Sheet == table.Name) is { } choice) Apply(m, choice);
            mappings.Add(m);
            sheets.Add(Sheet(m));
        }

        var build = PackageBuilder.Build(mappings, new Overrides());
        var package = JsonSerializer.SerializeToNode(PackageBuilder.ToPackage(build, 0, null, true, "Update", "AutoCreate"))!.AsObject();
        // Errors are reported against the sheet's own row numbers.
        var byId = build.Rows.ToDictionary(r => r.Id);
        foreach (var section in package["sections"]!.AsObject())
            foreach (var row in section.Value!.AsArray())
                row!["_row"] = byId[(int)row["_row"]!].SourceRow;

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
        if (choice.Section is not null) MappingEngine.Reassign(m, choice.Section.Length == 0 ? null : choice.Section);
        if (m.Section is null) return;
        foreach (var (index, field) in choice.Columns ?? [])
        {
            m.Columns.Remove(index); m.Confidence.Remove(index);
            if (field.Length == 0) continue;
            foreach (var other in m.Columns.Where(c => c.Value == field).Select(c => c.Key).ToList()) { m.Columns.Remove(other); m.Confidence.Remove(other); }
            m.Columns[index] = field; m.Confidence[index] = 1;
        }
        foreach (var (field, value) in choice.Fixed ?? [])
            if (value.Length == 0) m.Constants.Remove(field); else m.Constants[field] = value;
    }

    static JsonObject Sheet(TableMapping m)
    {
        var t = m.Table;
        var s = m.Section is null ? null : DellSchema.Find(m.Section);
        var columns = new JsonArray();
        for (var i = 0; i < t.Headers.Length; i++)
        {
            var field = m.Columns.GetValueOrDefault(i);
            var samples = t.Rows.Select(r => i < r.Length ? r[i] : "").Where(v => v.Length > 0).Take(3);
            // The best field the header alone points at, offered where nothing was bound.
            var suggested = s is null || field is not null ? null
                : s.Cols.Select(c => (c.Name, Score: MappingEngine.HeaderScore(t.Headers[i], c))).Where(x => x.Score > 0.3)
                    .OrderByDescending(x => x.Score).Select(x => x.Name).FirstOrDefault();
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
        var preview = t.Rows.Take(5).Select((r, n) =>
        {
            var o = new JsonObject { ["_row"] = t.RowNoOf(n).ToString() };
            foreach (var (i, f) in m.Columns.OrderBy(c => c.Key)) o[f] = i < r.Length ? r[i] : "";
            foreach (var (f, v) in m.Constants) o[f] = v;
            return (JsonNode)o;
        });
        return new JsonObject
        {
            ["name"] = t.Name, ["section"] = m.Section, ["confidence"] = (int)Math.Round(m.SectionConfidence * 100), ["reason"] = m.Reason,
            ["rows"] = t.Rows.Count, ["totalLinesSkipped"] = t.FirstRowNo - 2, ["columns"] = columns,
            ["fixed"] = new JsonObject([.. m.Constants.Select(c => KeyValuePair.Create(c.Key, (JsonNode?)c.Value))]),
            ["missing"] = new JsonArray([.. missing]), ["preview"] = new JsonArray([.. preview]),
        };
    }
}
