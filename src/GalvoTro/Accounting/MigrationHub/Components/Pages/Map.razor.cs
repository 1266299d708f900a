/*
 * Renders the review-and-map step: a list of source tables and, for the selected one, an editor
 * for its target section, its column targets and fixed values for required target columns it
 * lacks. Each edit handler changes the selected TableMapping in place and then calls
 * Session.Revalidate, so later steps see the change at once. The selection lives in _cur, a
 * reference to one of the objects in Session.Mappings, and OnInitialized first points it at a
 * table that still needs a decision. Missing decides which required columns are flagged, and
 * Options decides which of those get a fixed-value picker. The button to /validate stays disabled
 * until the session is mapped and a company and financial year are chosen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GalvoTro.Accounting.MigrationHub.Components.Layout;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;
using GalvoTro.Accounting.MigrationHub.Components;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

[Route("/map")]
[Layout(typeof(AppLayout))]
public class Map : ComponentBase
{
    [Inject] MigrationSession Session { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] AuthService Auth { get; set; } = default!;
    /// <summary>
    /// Selected mapping, matched by reference in the list to mark it "on", so it must be one of the
    /// objects in Session.Mappings; while null, no editor card is drawn.
    /// </summary>
    private TableMapping? _cur;

    /// <summary>
    /// Blazor's diff matches frames by these sequence numbers, which stand for positions in the
    /// code, so inside loops the same numbers repeat for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "page");

        __builder.OpenElement(2, "header");
        __builder.AddAttribute(3, "class", "page-head");
        __builder.AddMarkupContent(4, "<div><h1>Review &amp; map</h1>\r\n            <p class=\"muted\">We matched your tables and columns to the Norbeza format. Anything uncertain is marked - change it here, and the checks re-run instantly.</p></div>\r\n        ");
        __builder.OpenElement(5, "button");
        __builder.AddAttribute(6, "class", "btn btn-primary");
        // Any one failing condition disables the button, for example a mapped session with a
        // company but no financial year.
        __builder.AddAttribute(7, "disabled", !Session.Mapped || !Auth.HasCompany || Session.Fy is null);
        __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/validate")));
        __builder.AddContent(9, "Preview & validate ");
        __builder.AddContent(10, (MarkupString)Icons.Arrow);
        __builder.CloseElement();
        __builder.CloseElement();

        // The warning uses the company and year parts of the button's condition but not
        // Session.Mapped, so an unmapped session alone shows no warning.
        if (!Auth.HasCompany || Session.Fy is null)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "alert alert-warn");
            __builder.AddAttribute(13, "style", "margin-bottom:16px");
            __builder.AddMarkupContent(14, "Choose the target company and financial year first (step 2) - then you can preview the posting.\r\n            ");
            __builder.OpenElement(15, "button");
            __builder.AddAttribute(16, "class", "btn btn-link");
            __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/target")));
            __builder.AddContent(18, "Go to step 2");
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "map-layout");

        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "tbl-list");
        foreach (var m in Session.Mappings)
        {
            __builder.OpenElement(23, "button");
            // ReferenceEquals highlights the exact selected object, not merely an equal one.
            __builder.AddAttribute(24, "class", "tbl " + (ReferenceEquals(_cur, m) ? "on" : ""));
            // The lambda captures m from this iteration, and an EventCallback with this as
            // receiver re-renders after it runs, so the click moves the highlight and redraws the
            // editor card.
            __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cur = m));
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "class", "tn");
            __builder.OpenElement(28, "span");
            __builder.AddContent(29, m.Table.Name);
            __builder.CloseElement();
            if (m.Section == null)
            {
                __builder.AddMarkupContent(30, "<span class=\"tag tag-muted\">Skipped</span>");
            }
            else
            {
                __builder.OpenElement(31, "span");
                // Only a section confidence of 0.8 or more gets tag-ok; the "c-mid" and "c-lo"
                // bands both show tag-warn.
                __builder.AddAttribute(32, "class", "tag " + (Level(m.SectionConfidence) == "c-hi" ? "tag-ok" : "tag-warn"));
                __builder.AddContent(33, DellSchema.Find(m.Section)!.Title);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\r\n                    ");
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "class", "ts");
            // "N0" adds group separators with no decimals, so 12345 rows show as "12,345" under an
            // English culture.
            __builder.AddContent(37, m.Table.Rows.Count.ToString("N0"));
            __builder.AddMarkupContent(38, " rows · ");
            __builder.AddContent(39, m.Table.Origin);
            __builder.CloseElement();
            // The red count appears only when Missing finds required target columns with neither a
            // source column nor a fixed value.
            if (Missing(m).Count > 0)
            {
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", "ts");
                __builder.AddAttribute(42, "style", "color:var(--bad)");
                __builder.AddContent(43, Missing(m).Count);
                __builder.AddContent(44, " required field(s) missing");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // Handlers below capture t, so each one edits the mapping that was on screen when the
        // markup was built.
        var t = _cur;
        if (t != null)
        {
            // def is null both for a skipped table and for a key DellSchema cannot find, and
            // either case shows the "will not be imported" panel.
            var def = t.Section == null ? null : DellSchema.Find(t.Section);

            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "card");

            __builder.OpenElement(47, "div");
            __builder.AddAttribute(48, "class", "card-head");
            __builder.OpenElement(49, "div");
            __builder.OpenElement(50, "h3");
            __builder.AddContent(51, t.Table.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\r\n                        ");
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "class", "sub");
            __builder.AddContent(55, t.Reason);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n                    ");
            __builder.OpenElement(57, "div");
            __builder.AddAttribute(58, "class", "row");
            __builder.AddMarkupContent(59, "<label class=\"mini\">This table contains</label>\r\n                        ");
            __builder.OpenElement(60, "select");
            __builder.AddAttribute(61, "class", "input");
            __builder.AddAttribute(62, "style", "width:190px");
            // A skipped table (null Section) selects the "Skip this table" option.
            __builder.AddAttribute(63, "value", t.Section ?? "");
            // The chosen option's value goes to SetSection, which turns an empty value into null,
            // meaning skip.
            __builder.AddAttribute(64, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetSection(t, e.Value?.ToString())));
            __builder.OpenElement(65, "option");
            __builder.AddAttribute(66, "value");
            __builder.AddContent(67, "Skip this table");
            __builder.CloseElement();
            foreach (var section in DellSchema.All)
            {
                __builder.OpenElement(68, "option");
                __builder.AddAttribute(69, "value", section.Key);
                __builder.AddContent(70, section.Title);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\r\n                        ");
            __builder.OpenElement(72, "button");
            __builder.AddAttribute(73, "class", "btn btn-line btn-sm");
            __builder.AddAttribute(74, "title", "Detect again from scratch");
            __builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Redetect(t)));
            __builder.AddContent(76, "Re-detect");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            if (def is null)
            {
                __builder.AddMarkupContent(77, "<div class=\"card-pad\"><div class=\"empty\" style=\"border:0;padding:30px\"><h3>This table will not be imported</h3><p class=\"muted\">Pick what it contains above if you want it migrated.</p></div></div>");
            }
            else
            {
                __builder.OpenElement(78, "div");
                __builder.AddAttribute(79, "class", "card-pad");
                __builder.AddAttribute(80, "style", "padding-bottom:0");
                __builder.OpenElement(81, "p");
                __builder.AddAttribute(82, "class", "mini");
                __builder.AddContent(83, def.Hint);
                __builder.CloseElement();

                var missing = Missing(t);
                if (missing.Count > 0)
                {
                    __builder.OpenElement(84, "div");
                    __builder.AddAttribute(85, "class", "req-miss");
                    __builder.AddAttribute(86, "style", "margin-top:12px");
                    __builder.AddMarkupContent(87, "\r\n                                Required by Norbeza but not found: ");
                    __builder.OpenElement(88, "b");
                    __builder.AddContent(89, string.Join(", ", missing.Select(c => c.Name)));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(90, ".\r\n                                Map a column to it below");
                    // The invitation to give a fixed value appears only if at least one missing
                    // column has a non-empty option list.
                    __builder.AddContent(91, missing.Any(c => Options(def, c).Length > 0) ? ", or give every row one fixed value:" : ".");
                    __builder.AddMarkupContent(92, "\r\n                                ");
                    __builder.OpenElement(93, "div");
                    __builder.AddAttribute(94, "class", "row");
                    __builder.AddAttribute(95, "style", "margin-top:8px");
                    // Only missing columns with options get a picker; the others can only be
                    // filled by mapping a source column below.
                    foreach (var c in missing.Where(c => Options(def, c).Length > 0))
                    {
                        __builder.OpenElement(96, "label");
                        __builder.AddAttribute(97, "class", "row");
                        __builder.OpenElement(98, "b");
                        __builder.AddContent(99, c.Name);
                        __builder.AddContent(100, " =");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(101, "\r\n                                            ");
                        __builder.OpenElement(102, "select");
                        __builder.AddAttribute(103, "class", "input");
                        __builder.AddAttribute(104, "style", "width:170px");
                        // Picking a value stores a constant, which takes the column out of
                        // Missing, so on the next render it leaves this list and shows up as a tag
                        // below.
                        __builder.AddAttribute(105, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetConstant(t, c.Name, e.Value?.ToString())));
                        __builder.OpenElement(106, "option");
                        __builder.AddAttribute(107, "value");
                        __builder.AddMarkupContent(108, "choose…");
                        __builder.CloseElement();
                        foreach (var option in Options(def, c))
                        {
                            __builder.OpenElement(109, "option");
                            __builder.AddAttribute(110, "value", option);
                            __builder.AddContent(111, option);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                if (t.Constants.Count > 0)
                {
                    __builder.OpenElement(112, "div");
                    __builder.AddAttribute(113, "class", "row");
                    __builder.AddAttribute(114, "style", "margin-top:10px");
                    // Each fixed value appears as a tag; its ✕ button calls SetConstant with null,
                    // which removes it.
                    foreach (var (k, v) in t.Constants)
                    {
                        __builder.OpenElement(115, "span");
                        __builder.AddAttribute(116, "class", "tag tag-info");
                        __builder.AddContent(117, k);
                        __builder.AddContent(118, " = ");
                        __builder.AddContent(119, v);
                        __builder.AddContent(120, " for every row ");
                        __builder.OpenElement(121, "button");
                        __builder.AddAttribute(122, "class", "btn-link");
                        __builder.AddAttribute(123, "style", "padding:0 0 0 6px;border:0;background:none;cursor:pointer");
                        __builder.AddAttribute(124, "title", "Remove");
                        __builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetConstant(t, k, null)));
                        __builder.AddMarkupContent(126, "✕");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();

                __builder.OpenElement(127, "table");
                __builder.AddAttribute(128, "class", "map-table");
                __builder.AddAttribute(129, "style", "margin-top:12px");
                __builder.AddMarkupContent(130, "<thead><tr><th style=\"width:22%\">Your column</th><th>Sample values</th><th style=\"width:34px\"></th><th style=\"width:260px\">Norbeza column</th><th style=\"width:76px\">Match</th></tr></thead>\r\n                        ");
                __builder.OpenElement(131, "tbody");
                // One table row per source header; Columns and Confidence are keyed by header
                // index.
                for (var i = 0; i < t.Table.Headers.Length; i++)
                {
                    // The for-loop variable is shared by every iteration, so handlers capture this
                    // per-row copy instead; otherwise every handler would see the final index.
                    var idx = i;
                    // An unmapped column leaves target null and conf 0, giving an "ignore"
                    // selection and no confidence bar.
                    t.Columns.TryGetValue(idx, out var target);
                    t.Confidence.TryGetValue(idx, out var conf);

                    __builder.OpenElement(132, "tr");
                    __builder.OpenElement(133, "td");
                    __builder.OpenElement(134, "b");
                    __builder.AddContent(135, t.Table.Headers[idx]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(136, "\r\n                                    ");
                    __builder.OpenElement(137, "td");
                    __builder.AddAttribute(138, "class", "sample");
                    __builder.AddContent(139, Sample(t, idx));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(140, "\r\n                                    ");
                    __builder.AddMarkupContent(141, "<td class=\"arrow\">→</td>\r\n                                    ");
                    __builder.OpenElement(142, "td");
                    __builder.OpenElement(143, "select");
                    __builder.AddAttribute(144, "class", "input");
                    __builder.AddAttribute(145, "value", target ?? "");
                    __builder.AddAttribute(146, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetColumn(t, idx, e.Value?.ToString())));
                    __builder.OpenElement(147, "option");
                    __builder.AddAttribute(148, "value");
                    __builder.AddMarkupContent(149, "— ignore —");
                    __builder.CloseElement();
                    foreach (var c in def.Cols)
                    {
                        __builder.OpenElement(150, "option");
                        __builder.AddAttribute(151, "value", c.Name);
                        // A target already taken by another source column is disabled in this row;
                        // for example, if column 2 maps to "Date", the Date option is disabled in
                        // every row except row 2.
                        __builder.AddAttribute(152, "disabled", t.Columns.Any(kv => kv.Key != idx && kv.Value == c.Name));
                        __builder.AddContent(153, c.Name);
                        // Required target columns are marked with " *", and Virtual ones with "
                        // (single column)".
                        __builder.AddContent(154, c.Required ? " *" : "");
                        __builder.AddContent(155, c.Virtual ? " (single column)" : "");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(156, "\r\n                                    ");
                    __builder.OpenElement(157, "td");
                    // The bar only appears for mapped columns; conf 0.73 gives the tooltip "73%
                    // sure", a width of 73% and class "c-mid".
                    if (target != null)
                    {
                        __builder.OpenElement(158, "span");
                        __builder.AddAttribute(159, "class", "conf");
                        __builder.AddAttribute(160, "title", (int)(conf * 100) + "% sure");
                        __builder.OpenElement(161, "i");
                        __builder.AddAttribute(162, "class", Level(conf));
                        __builder.AddAttribute(163, "style", "width:" + (int)(conf * 100) + "%");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Without a source the page redirects to /source, replacing the history entry so Back does not
    /// come here again. Otherwise it selects the first table that is skipped or has missing
    /// required columns, falls back to the first table, and stays null when there are none.
    /// </summary>
    protected override void OnInitialized()
    {
        if (!Session.HasSource) { Nav.NavigateTo("/source", false, true); return; }
        // Start where a human would: at the first table with something for them to decide.
        _cur = Session.Mappings.FirstOrDefault(m => Missing(m).Count > 0 || m.Section == null)
               ?? Session.Mappings.FirstOrDefault();
    }

    /// <summary>
    /// 0.8 or more gives "c-hi", from 0.6 to below 0.8 gives "c-mid", and anything lower gives
    /// "c-lo"; for example, 0.59 gives "c-lo".
    /// </summary>
    private static string Level(double c) => c >= 0.8 ? "c-hi" : c >= 0.6 ? "c-mid" : "c-lo";

    /// <summary>
    /// Rows too short to reach idx count as empty, empty values are dropped, and up to three
    /// remain; for example, "", "A", "B", "C", "D" gives "A  ·  B  ·  C".
    /// </summary>
    private static string Sample(TableMapping t, int idx) =>
        string.Join("  ·  ", t.Table.Rows.Select(r => idx < r.Length ? r[idx] : "")
                                          .Where(v => v.Length > 0).Take(3));

    /// <summary>Required Norbeza columns with no mapped source column and no fixed value.</summary>
    private static List<Col> Missing(TableMapping m)
    {
        // A skipped table never has missing columns.
        if (m.Section is null) return new();
        var def = DellSchema.Find(m.Section);
        // A section key the schema cannot find also yields no missing columns.
        if (def is null) return new();
        // The targets mapped so far are compared case-insensitively, so a column mapped as "date"
        // counts as covering "Date".
        var mapped = m.Columns.Values.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return def.Cols.Where(c => c.Required
            && !MappingEngine.AutoCode(c)
            && !mapped.Contains(c.Name)
            && !m.Constants.ContainsKey(c.Name)).ToList();
    }

    /// <summary>Values someone could plausibly pick for a Norbeza column the file doesn't have.</summary>
    private static string[] Options(SectionDef def, Col c) => (def.Key, c.Name) switch
    {
        ("parties", "Type") => new[] { "Customer", "Vendor" },
        ("bills",   "Type") => new[] { "Sales", "Purchase" },
        ("vouchers","Type") => new[] { "Receipt", "Payment", "Journal", "Contra", "Sales", "Purchase", "CreditNote", "DebitNote" },
        ("accounts","RowType") => new[] { "Ledger", "Group" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// An empty or null key becomes null, which skips the table; MappingEngine.Reassign applies the
    /// change, and then the session is revalidated.
    /// </summary>
    void SetSection(TableMapping t, string? key)
    {
        MappingEngine.Reassign(t, string.IsNullOrEmpty(key) ? null : key);
        Session.Revalidate();
    }

    /// <summary>
    /// Analyse runs again on the raw table, and its results are copied field by field into the
    /// existing object instead of replacing it. That keeps _cur and the Session.Mappings entry the
    /// same reference, and Edited is reset to false.
    /// </summary>
    void Redetect(TableMapping t)
    {
        var fresh = MappingEngine.Analyse(t.Table);
        t.Section = fresh.Section; t.Columns = fresh.Columns; t.Confidence = fresh.Confidence;
        t.Constants = fresh.Constants; t.SectionConfidence = fresh.SectionConfidence;
        t.Reason = fresh.Reason; t.Edited = false;
        Session.Revalidate();
    }

    /// <summary>
    /// Enforces one source column per target: it clears this index's mapping and any other column
    /// that holds the same target. For example, with {0:"Date", 3:"Amount"}, calling SetColumn(t,
    /// 3, "Date") removes keys 0 and 3 and then sets 3 to "Date".
    /// </summary>
    void SetColumn(TableMapping t, int idx, string? target)
    {
        t.Edited = true;
        // One source column per Norbeza column: taking one over frees the previous owner.
        foreach (var k in t.Columns.Where(kv => kv.Key == idx || (target != null && kv.Value == target))
                                   .Select(kv => kv.Key).ToList())
        { t.Columns.Remove(k); t.Confidence.Remove(k); }
        // A manual choice counts as fully certain (1.0, shown as "c-hi"), and it drops any fixed
        // value for that target because the mapped column now supplies it. An empty target
        // (ignore) only clears the old mapping.
        if (!string.IsNullOrEmpty(target)) { t.Columns[idx] = target; t.Confidence[idx] = 1.0; t.Constants.Remove(target); }
        Session.Revalidate();
    }

    /// <summary>
    /// An empty or null value removes the fixed value for col; otherwise the value is stored or
    /// overwritten. Either way the mapping is marked as edited and then revalidated.
    /// </summary>
    void SetConstant(TableMapping t, string col, string? value)
    {
        t.Edited = true;
        if (string.IsNullOrEmpty(value)) t.Constants.Remove(col);
        else t.Constants[col] = value;
        Session.Revalidate();
    }
}
