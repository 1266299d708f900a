namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// Turns the mapped tables into package rows under the DellSchema column names, with the user's
/// edits applied, and writes the package the Norbeza import job takes.
/// </summary>
public static class PackageBuilder
{
    public static BuildResult Build(IEnumerable<TableMapping> mappings, Overrides overrides)
    {
        var result = new BuildResult();
        var id = 0;
        foreach (var m in mappings)
        {
            if (m.Section is null || DellSchema.Find(m.Section) is not { } s) continue;
            var t = m.Table;
            var made = s.Cols.Where(c => c.Required && MappingEngine.AutoCode(c)
                                         && !m.Columns.ContainsValue(c.Name) && !m.Constants.ContainsKey(c.Name)).ToList();
            var rows = new List<PackageRow>();
            for (var i = 0; i < t.Rows.Count; i++)
            {
                var cells = t.Rows[i];
                var row = new PackageRow { Id = ++id, Section = s.Key, TableId = t.Id, TableName = t.Name, SourceRow = t.RowNoOf(i) };
                foreach (var (name, value) in m.Constants) row.Values[name] = Text.Clean(value);
                foreach (var (index, name) in m.Columns)
                    if (index < cells.Length) row.Values[name] = Text.Clean(cells[index]);
                foreach (var c in s.Cols)
                    if (overrides.TryGet(t.Id, row.SourceRow, c.Name, out var edited)) row.Values[c.Name] = Text.Clean(edited);
                Split(row, "OpeningBalance", "OpeningDebit", "OpeningCredit");
                Split(row, "Amount", "Debit", "Credit");
                row.Values.Remove("DrCr");
                // The package carries each number that reads as an amount in the form Text.Num writes.
                foreach (var c in s.Cols.Where(c => c.Kind == ColKind.Number && !c.Virtual))
                    if (Text.TryAmount(row.Get(c.Name), out var n, out _)) row.Values[c.Name] = Text.Num(n);
                rows.Add(row);
            }

            if (s.Key == "accounts") ResolveRowTypes(rows, t, result);
            foreach (var c in made) MakeCodes(rows, c.Name, t, overrides, result);
            result.Rows.AddRange(rows);
        }
        return result;
    }

    /// <summary>
    /// One balance or amount column becomes the debit or credit side: the DrCr column says which, else
    /// a Dr/Cr mark on the amount, else its sign (a minus is a credit). The sides already given win.
    /// </summary>
    static void Split(PackageRow row, string single, string debit, string credit)
    {
        var raw = row.Get(single);
        var drCr = Text.Key(row.Get("DrCr"));
        row.Values.Remove(single);
        if (raw.Length == 0 || row.Get(debit).Length > 0 || row.Get(credit).Length > 0) return;
        // An amount that can't be read goes to the debit side as it is, so the check names it.
        if (!Text.TryAmount(raw, out var v, out var mark)) { row.Values[debit] = raw; return; }
        var isCredit = drCr is "cr" or "credit" or "c" || drCr.Length == 0 && (mark == "Cr" || mark is null && v < 0);
        if (v == 0) return;
        row.Values[isCredit ? credit : debit] = Text.Num(Math.Abs(v));
    }

    /// <summary>RowType "Auto" (or none): a row named as another row's Group is a group, the rest are ledgers.</summary>
    static void ResolveRowTypes(List<PackageRow> rows, RawTable t, BuildResult result)
    {
        var parents = rows.Select(r => r.Get("Group")).Where(g => g.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int groups = 0, ledgers = 0;
        foreach (var r in rows)
        {
            var type = Text.Key(r.Get("RowType"));
            if (type is "group" or "ledger") { r.Values["RowType"] = type == "group" ? "Group" : "Ledger"; continue; }
            if (type is not ("auto" or "")) continue;
            var isGroup = parents.Contains(r.Get("Name"));
            r.Values["RowType"] = isGroup ? "Group" : "Ledger";
            if (isGroup) groups++; else ledgers++;
        }
        if (groups + ledgers > 0)
            result.Notes.Add(new Issue
            {
                Severity = Severity.Info, Source = "Build", Section = "Accounts", Where = t.Name,
                Message = $"{t.Name}: {groups} row(s) taken as groups (other rows sit under them) and {ledgers} as ledgers.",
            });
    }

    /// <summary>
    /// A code from the name, upper case, letters and digits: the same name always gets the same code
    /// (an item's row per warehouse), two names that read alike get different ones.
    /// </summary>
    static void MakeCodes(List<PackageRow> rows, string field, RawTable t, Overrides overrides, BuildResult result)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var made = 0;
        foreach (var r in rows)
        {
            if (overrides.TryGet(t.Id, r.SourceRow, field, out _)) { used.Add(r.Get(field)); continue; }
            var name = r.Get("Name");
            var stem = Text.Key(name).ToUpperInvariant();
            if (stem.Length == 0) continue;
            if (stem.Length > 24) stem = stem[..24];
            if (!byName.TryGetValue(name, out var code))
            {
                code = stem;
                for (var n = 2; !used.Add(code); n++) code = $"{stem}-{n}";
                byName[name] = code;
            }
            r.Values[field] = code;
            made++;
        }
        if (made > 0)
            result.Notes.Add(new Issue
            {
                Severity = Severity.Info, Source = "Build", Section = DellSchema.Find(rows[0].Section)!.Title, Where = t.Name,
                Message = $"{t.Name}: no {field} column, so {made} code(s) were made from the names.",
            });
    }

    /// <summary>
    /// The package of the import job: the year, its opening date, the run's settings and the rows of
    /// every section under their schema names, each with <c>_row</c> (its Id). The same build gives the
    /// same JSON, so the package can be hashed.
    /// </summary>
    public static Dictionary<string, object?> ToPackage(BuildResult build, int financialYearId, DateOnly? openingDate,
        bool dryRun, string duplicateMode, string missingItemPolicy)
    {
        var sections = new Dictionary<string, List<Dictionary<string, object>>>();
        foreach (var s in DellSchema.All)
            sections[s.Key] = build.Of(s.Key).Select(r =>
            {
                var o = new Dictionary<string, object> { ["_row"] = r.Id };
                foreach (var c in s.Cols)
                    if (r.Values.TryGetValue(c.Name, out var v) && v.Length > 0) o[c.Name] = v;
                return o;
            }).ToList();

        return new Dictionary<string, object?>
        {
            ["financialYearId"] = financialYearId,
            ["openingDate"] = openingDate?.ToString("yyyy-MM-dd", Text.Inv),
            ["dryRun"] = dryRun,
            ["duplicateMode"] = duplicateMode,
            ["missingItemPolicy"] = missingItemPolicy,
            ["sections"] = sections,
        };
    }
}
