namespace GalvoTro.Accounting.MigrationHub.Engine;

/*
   Maps a raw table onto a canonical section. Header meaning plus cell content.

   Why not headers alone: "Debit" could be the day's dr amount, or the party's
   opening balance. Only the values tell you. And why not values alone either:
   every amount column looks like an amount. The two together are what works.

   Below 0.5 a column binding is refused and left for the person to set.
*/

public static class MappingEngine
{
    const double MinColumnScore = 0.5;

    public static TableMapping Analyse(RawTable t)
    {
        var m = new TableMapping { Table = t };

        // The source tells us the section already. No need to guess.

        if (t.KnownSection is not null && DellSchema.Find(t.KnownSection) is { } known) {
            m.Section = known.Key;
            m.SectionConfidence = 1;
            m.Reason = "Read directly from the source system";
            // Only headers that known.Find accepts are bound, at confidence 1, with no content
            // check. The rest stay unbound.
            for (int i = 0; i < t.Headers.Length; i++) {
                var c = known.Find(t.Headers[i]);
                if (c is not null) {
                    m.Columns[i] = c.Name;
                    m.Confidence[i] = 1;
                }
            }
            return m;
        }

        // Try each section, keep the strongest.

        TableMapping? best = null;
        double bestScore = 0;
        foreach (var s in DellSchema.All) {
            var cand = BuildFor(t, s, out double score);
            // Strict comparison: a section scoring 0 is never picked, and on equal scores the
            // earlier section in DellSchema.All keeps its place.
            if (score > bestScore) {
                best = cand;
                bestScore = score;
            }
        }

        // The section cut (0.42) is separate from the column cut (0.5).
        if (best is null || bestScore < 0.42) {
            m.Section = null;
            m.SectionConfidence = bestScore;
            m.Reason = "Could not recognise this table - choose what it contains, or skip it.";
            return m;
        }

        best.SectionConfidence = Math.Min(1, bestScore);
        // The count is taken after near-duplicate fields are dropped.
        best.Reason = $"Looks like {DellSchema.Find(best.Section!)!.Title} ({best.Columns.Count} columns matched)";
        return best;
    }

    // Person overrode the section. Rebuild columns against the new one.
    public static void Reassign(TableMapping m, string? section)
    {
        // Set even when the table is skipped.
        m.Edited = true;
        if (section is null || DellSchema.Find(section) is not { } s) {
            m.Section = null;
            m.Columns.Clear(); m.Confidence.Clear(); m.Constants.Clear();
            m.Reason = "Skipped";
            return;
        }
        // The build score is ignored. A person's choice stands at confidence 1 whatever the fit.
        var built = BuildFor(m.Table, s, out _);
        m.Section = s.Key;
        m.Columns = built.Columns;
        m.Confidence = built.Confidence;
        m.Constants = built.Constants;
        m.SectionConfidence = 1;
        m.Reason = "Set by you to " + s.Title;
    }

    static TableMapping BuildFor(RawTable t, SectionDef s, out double score)
    {
        var m = new TableMapping { Table = t, Section = s.Key };

        // --- columns ---------------------------------------------------------
        var (cols, conf) = MapColumns(t, s);
        m.Columns = cols;
        m.Confidence = conf;

        // --- sheet-level constants that fill a required field ----
        m.Constants = InferConstants(t, s, cols);

        // --- score the section -----------------------------------------------
        //
        // What it is worth to a product: how much of the schema it fills.

        var required = s.Cols.Where(c => c.Required).ToArray();
        var mappedNames = cols.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Constants and an auto-made Code count toward requiredScore but not metData. A table
        // whose required fields are met only that way still takes the 0.4 penalty.
        int met = required.Count(c => mappedNames.Contains(c.Name) || m.Constants.ContainsKey(c.Name) || AutoCode(c));
        int metData = required.Count(c => mappedNames.Contains(c.Name));
        double requiredScore = required.Length == 0 ? 1 : (double)met / required.Length;

        double avgConf = conf.Count == 0 ? 0 : conf.Values.Average();

        // A table matching on one column is not a match.
        int extra = cols.Count(kv => !s.Find(kv.Value).Required);
        // Counts only non-required bound fields. Three of them give 0.5, six or more give 1.
        double breadth = Math.Min(1, extra / 6.0);

        // A name that actually says what the table is.
        double nameBoost = s.NameHints.Any(h => Text.Key(t.Name).Contains(Text.Key(h))) ? 1 : 0;

        // Penalty for weak or token (one-column) matches, or when no required field is bound to a column.
        score = 0.40 * requiredScore + 0.25 * avgConf + 0.20 * breadth + 0.15 * nameBoost;
        // Penalties multiply. A full vouchers fit of 0.70 (required 1, avgConf 0.8, breadth 0.5,
        // no name hit) with no amount field and no VoucherNo drops to 0.70 × 0.4 × 0.7 ≈ 0.20,
        // well below the 0.42 cut.
        if (cols.Count < 2 || metData == 0) {
            score *= 0.4;
        }
        if (s.Key == "vouchers" && !mappedNames.Overlaps(new[] { "Debit", "Credit", "Amount" })) {
            score *= 0.4;
        }
        if (s.Key == "bills" && !mappedNames.Overlaps(new[] { "Pending", "Total" })) {
            score *= 0.6;
        }
        if (s.Key == "vouchers" && !mappedNames.Contains("VoucherNo")) {
            score *= 0.7; 
        }

        return m;
    }

    // Code cannot be missing: an unbound Code is made up at import time.
    public static bool AutoCode(Col c) => c.Name == "Code";

    // ------------------------------------------------------------------ columns

    public static (Dictionary<int, string> Cols, Dictionary<int, double> Conf) MapColumns(RawTable t, SectionDef s)
    {
        // Sample the columns: first 400 rows is plenty, Dell files have tens of thousands, thats overkill.
        var samples = new List<string>[t.Headers.Length];
        for (int i = 0; i < samples.Length; i++) {
            samples[i] = new();
        }
        // At most 60 non-blank values per column from the first 400 rows. A short row leaves its
        // trailing columns unsampled.
        foreach (var row in t.Rows.Take(400))
            for (int i = 0; i < samples.Length && i < row.Length; i++)
                if (!string.IsNullOrWhiteSpace(row[i]) && samples[i].Count < 60) {
                    samples[i].Add(row[i]);
                }

        // Score every (column, field) pairing.
        var pairs = new List<(int Idx, Col C, double S)>();
        for (int i = 0; i < t.Headers.Length; i++) {
            // A blank header with data is still scored, because content alone can bind it.
            if (samples[i].Count == 0 && string.IsNullOrWhiteSpace(t.Headers[i])) {
                continue;
            }
            foreach (var c in s.Cols) {
                double sc = Score(t.Headers[i], samples[i], c);
                if (sc >= MinColumnScore) {
                    pairs.Add((i, c, sc));
                }
            }
        }

        // Greedy by score: strongest pairing wins, each column used once.

        var cols = new Dictionary<int, string>();
        var conf = new Dictionary<int, double>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ties go to the leftmost column, so repeated runs give the same binding.
        foreach (var p in pairs.OrderByDescending(p => p.S).ThenBy(p => p.Idx)) {
            if (cols.ContainsKey(p.Idx) || taken.Contains(p.C.Name)) {
                continue;
            }
            cols[p.Idx] = p.C.Name;
            conf[p.Idx] = Math.Round(p.S, 2);
            taken.Add(p.C.Name);
        }

        // --- near-duplicate fields ------------
        // (OpeningDebit and OpeningBalance: two opening fields) keep OpeningDebit. And Debit/Credit preferable 
        // over an Amount column. Opening Balance is the legacy format same with debit credit and Amount column

        if (taken.Contains("OpeningDebit") && taken.Contains("OpeningBalance")) {
            Drop(cols, conf, "OpeningBalance");
        }
        if (taken.Contains("Debit") && taken.Contains("Credit") && taken.Contains("Amount")) {
            Drop(cols, conf, "Amount");
        }

        return (cols, conf);
    }

    static void Drop(Dictionary<int, string> cols, Dictionary<int, double> conf, string target)
    {
        foreach (var k in cols.Where(kv => kv.Value == target).Select(kv => kv.Key).ToList()) {
            cols.Remove(k);
            conf.Remove(k);
        }
    }

    public static double Score(string header, List<string> samples, Col c)
    {
        double h = HeaderScore(header, c);
        double v = ContentScore(samples, c);
        if (v < 0) {
            // v is -1 when there are under two samples or the kind is Text or Choice.
            return h;                                       // no data to judge by
        }

        // Header agrees and the content backs it up.
        if (h >= MinColumnScore) {
            if (v >= 0.8) {
                // Capped at 1. h 0.80 with v 0.9 gives 0.92.
                return Math.Min(1, h + 0.12);
            }
            if (v < 0.25) {
                // Even an exact header (1.0) falls to 0.55 here, and anything under about 0.91
                // ends below MinColumnScore. So only a near-exact header survives contradicting
                // data.
                return h * 0.55;                         // header says one thing,data says another
            }
            return h;
        }

        // Header is useless, content is strong and specific: PIN, Telephone, e-mail, a date column, DrCr.
        if (c.Kind is ColKind.Date or ColKind.Phone or ColKind.Email or ColKind.Pin
       && v >= 0.9 && samples.Count >= 3) {
            // 0.72 clears MinColumnScore but loses to any good header match for the same field.
            return 0.72;
        }
        if (c.Name == "DrCr" && v >= 0.95) {
            return 0.70;
        }

        return h;
    }

    public static double HeaderScore(string header, Col c)
    {
        string h = Text.Key(header);
        // A blank header can only be bound through the content rules in Score.
        if (h.Length == 0) {
            return 0;
        }

        var names = new List<string> { c.Name };
        names.AddRange(c.Aliases);

        double best = 0;
        var hWords = Text.Tokens(header).ToHashSet();

        foreach (var n in names) {
            string k = Text.Key(n);
            if (k.Length == 0) {
                continue;
            }

            // exact match
            if (h == k) {
                return 1;
            }

            // substring: "partyname" in "partyname1", "openingbalancedebit" in "openingbalancedebit_l"
            if (k.Length >= 4 && h.Length >= 4) {
                if (h.Contains(k) || k.Contains(h)) {
                    // Gives 0.68 to under 0.85, scaled by length ratio. "partyname" in
                    // "partyname1": 0.68 + 0.17 × 9/10 ≈ 0.83.
                    best = Math.Max(best, 0.68 + 0.17 * Math.Min(h.Length, k.Length) / Math.Max(h.Length, k.Length));
                }
            }

            // word overlap: off by a token?
            var kWords = Text.Tokens(n).ToHashSet();
            if (kWords.Count > 0 && hWords.Count > 0) {
                double jac = (double)hWords.Intersect(kWords).Count() / hWords.Union(kWords).Count();
                if (jac >= 0.5) {
                    // Gives 0.425 to 0.85. Two of three tokens shared: 0.85 × 2/3 ≈ 0.57.
                    best = Math.Max(best, 0.85 * jac);
                }
            }

            if (h.Length >= 4 && k.Length >= 4) {
                double sim = Text.Similarity(h, k);
                if (sim >= 0.80) {
                    // Gives 0.72 to 0.9, so a fuzzy match never beats an exact one.
                    best = Math.Max(best, 0.9 * sim);
                }
            }
        }

        return best;
    }

    public static double ContentScore(List<string> samples, Col c)
    {
        // -1 means no evidence, which is different from 0, which means the data contradicts the
        // field.
        if (samples.Count < 2) {
            return -1;
        }   // too little to read

        // DrCr: a column of Dr/Cr markers, looks!
        if (c.Name == "DrCr") {
            return (double)samples.Count(v => {
                var k = Text.Key(v);
                return k is "dr" or "cr" or "debit" or "credit" or "d" or "c";
            }) / samples.Count;
        }

        // Ignore kinds whose content has no fixed shape: Text, Choice
        if (c.Kind is ColKind.Text or ColKind.Choice) {
            return -1;
        }

        return (double)samples.Count(v => Text.Looks(c.Kind, v)) / samples.Count;
    }

    // ---------------------------------------------------------------- constants
    // Some targets need a value the sheet does not have in a column - but often DOES contain elsewhere: the sheet title says "Master - Account".
    // We look for those words before asking the person.

    public static Dictionary<string, string> InferConstants(RawTable t, SectionDef s, Dictionary<int, string> cols)
    {
        var c = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var mapped = cols.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Title and origin are searched together, so either can supply the words.
        string name = Text.Key(t.Name + " " + t.Origin);

        bool Has(params string[] w) => w.Any(name.Contains);
       
        switch (s.Key) {
            case "accounts":
                if (!mapped.Contains("RowType")) {
                    // "group" wins only when "ledger" is absent. A title with both, or neither,
                    // gives "Auto".
                    c["RowType"] = Has("group") && !Has("ledger") ? "Group" : "Auto";
                }
                break;

            case "parties":
                if (!mapped.Contains("Type")) {
                    // Customer words are checked first. A title matching both lists becomes
                    // Customer.
                    if (Has("customer", "debtor", "client", "receivable", "sales")) {
                        c["Type"] = "Customer";
                    }
                    else if (Has("vendor", "supplier", "creditor", "payable", "purchase")) {
                        c["Type"] = "Vendor";
                    }
                }
                break;

            case "bills":
                if (!mapped.Contains("Type")) {
                    // A receivables sheet: the customers owe. A payables sheet: we owe the vendors.
                    if (Has("sale", "receivable", "debtor", "customer")) {
                        c["Type"] = "Sales";
                    }
                    else if (Has("purchase", "payable", "creditor", "vendor", "supplier")) {
                        c["Type"] = "Purchase";
                    }
                }
                break;

            case "vouchers":
                if (!mapped.Contains("Type")) {
                    // First match in VoucherWords wins, so the array order decides. "creditnote"
                    // is checked before "sales".
                    foreach (var (word, vt) in VoucherWords) {
                        if (Has(word)) {
                            c["Type"] = vt; break;
                        }
                    }
                }
                break;
        }
        return c;
    }

    static readonly (string Word, string Type)[] VoucherWords = {
        ("receipt","Receipt"),("payment","Payment"),("contra","Contra"),("journal","Journal"),
        ("creditnote","CreditNote"),("debitnote","DebitNote"),("sales","Sales"),("purchase","Purchase")
    };
}
