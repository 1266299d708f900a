/*
 * Shows each column of an uploaded file beside the field it will fill, and lets the user change
 * that field through a modal picker. The field a column uses comes from the shared Pending
 * dictionary when it holds an entry for that column, and otherwise from the column's own Field.
 * Opening a row's button sets picking and a focus flag. The next render draws the dialog, and
 * after that render the search box gets focus. A click or Enter in the dialog calls PickAsync,
 * which edits Pending in place, frees any other column holding the same field, closes the dialog
 * and raises OnChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;


namespace UploadFlow;


/// <summary>
/// Columns to fields. Each column shows its samples and how it was matched; its button opens
/// a searchable dialog of fields, grouped, with required ones first in each group. Clicking
/// outside the dialog or pressing Escape closes it.
/// </summary>
public class ColumnMatcher : ComponentBase
{
    /// <summary>
    /// Field is the matched field name or null. Confidence is compared against 90 for the "Sure"
    /// tag. Suggested is offered only while the column has no usable field and no pending change.
    /// </summary>
    public sealed record Column(int Index, string Header, List<string> Samples,
        string? Field, int Confidence, string Reason, string? Suggested);

    public sealed record Option(string Name, string Label, string Group, string Meaning,
        string Example, bool Required);

    [Parameter, EditorRequired] public IReadOnlyList<Column> Columns { get; set; } = Array.Empty<Column>();
    [Parameter, EditorRequired] public IReadOnlyList<Option> Options { get; set; } = Array.Empty<Option>();
    /// <summary>column index -> chosen field ("" is explicitly "leave out").</summary>
    [Parameter, EditorRequired] public Dictionary<int, string> Pending { get; set; } = new();
    /// <summary>
    /// Raised once after every pick. It is not raised when the dialog closes without a choice.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Markup-only whitespace placed between sibling elements.
    /// </summary>
    const string Gap = "\n";

    string search = "";
    /// <summary>
    /// A non-null value means the dialog is open for that column.
    /// </summary>
    Column? picking;
    /// <summary>
    /// Index into the list Matches returns for the current search. The dialog's "Do not use" button
    /// has no index here.
    /// </summary>
    int cursor;
    /// <summary>
    /// Set by Open and cleared by the first OnAfterRenderAsync that sees it, so focus is moved only
    /// once per opening.
    /// </summary>
    bool focus;
    ElementReference searchBox;

    /// <summary>
    /// An entry in Pending wins even when it is "". For example, Field "date" with Pending[3] = ""
    /// resolves to "", so the column is left out.
    /// </summary>
    string Current(Column c) => Pending.TryGetValue(c.Index, out var f) ? f : c.Field ?? "";

    static string SampleText(List<string> samples) =>
        samples.Count == 0 ? "(empty)" : string.Join(" · ", samples);

    /// <summary>
    /// The dialog is emitted after the table closes, so it is never nested inside the table markup.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "upl-table-wrap");
        b.OpenElement(2, "table");
        b.AddAttribute(3, "class", "upl-table upl-map");
        b.AddMarkupContent(4, "<thead><tr><th>Column in your file</th><th>Examples</th><th>Used as</th><th>How it was matched</th></tr></thead>" + Gap);
        b.OpenElement(5, "tbody");
        foreach (var c in Columns)
            RenderRow(b, c);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (picking is { } p)
            RenderDialog(b, p);
    }

    void RenderRow(RenderTreeBuilder b, Column c)
    {
        var chosen = Current(c);
        // A chosen name that is missing from Options also gives null, so the row shows as not
        // used.
        var option = chosen.Length == 0 ? null : Options.FirstOrDefault(o => o.Name == chosen);
        var changed = Pending.ContainsKey(c.Index);

        b.OpenElement(6, "tr");
        // "is-changed" takes priority over "is-unused" when a column was explicitly left out.
        b.AddAttribute(7, "class", changed ? "is-changed" : option is null ? "is-unused" : "");
        // Keying by column index keeps each row's element identity stable when the Columns order
        // or count changes.
        b.SetKey(c.Index);

        b.OpenElement(8, "td");
        b.OpenElement(9, "strong");
        b.AddContent(10, c.Header);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(11, Gap);

        b.OpenElement(12, "td");
        b.AddAttribute(13, "class", "upl-muted upl-small");
        b.AddContent(14, SampleText(c.Samples));
        b.CloseElement();
        b.AddMarkupContent(15, Gap);

        b.OpenElement(16, "td");
        b.OpenElement(17, "button");
        b.AddAttribute(18, "type", "button");
        b.AddAttribute(19, "class", "upl-pick");
        // Blazor drops a bool attribute when its value is false, so the button is only disabled
        // when Disabled is true.
        b.AddAttribute(20, "disabled", Disabled);
        b.AddAttribute(21, "aria-haspopup", "dialog");
        b.AddAttribute(22, "aria-label", "Field for column " + c.Header);
        b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(c)));
        if (option is null)
        {
            b.AddMarkupContent(24, "<span class=\"upl-muted\">Not used (kept as extra)</span>");
        }
        else
        {
            b.OpenElement(25, "span");
            b.OpenElement(26, "strong");
            b.AddContent(27, option.Label);
            b.CloseElement();
            if (option.Required)
                b.AddMarkupContent(28, "<em class=\"upl-req\">required</em>");
            b.OpenElement(29, "small");
            b.AddContent(30, option.Meaning);
            b.CloseElement();
            b.CloseElement();
        }
        b.AddMarkupContent(31, "<span aria-hidden=\"true\">▾</span>");
        b.CloseElement();

        // The shortcut appears only when the column currently has no known field, the user has not
        // touched it, and the suggested name exists in Options. A column left out through Pending
        // counts as changed, so it gets no suggestion.
        if (option is null && !changed && c.Suggested is { } suggested
            && Options.FirstOrDefault(o => o.Name == suggested) is { } maybe)
        {
            b.OpenElement(32, "button");
            b.AddAttribute(33, "type", "button");
            b.AddAttribute(34, "class", "upl-suggest");
            b.AddAttribute(35, "disabled", Disabled);
            b.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(c.Index, maybe.Name)));
            b.AddMarkupContent(37, Gap + "Is this “");
            b.AddContent(38, maybe.Label);
            b.AddMarkupContent(39, "”? ");
            b.AddMarkupContent(40, "<b>Use it</b>");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(41, Gap);

        b.OpenElement(42, "td");
        if (changed)
        {
            b.AddMarkupContent(43, "<span class=\"upl-tag info\">Your change, not checked yet</span>");
        }
        else if (option is not null)
        {
            // A confidence of 90 is shown as "Sure · 90%", while 89 gives "Please check · 89%".
            var sure = c.Confidence >= 90;
            b.OpenElement(44, "span");
            b.AddAttribute(45, "class", "upl-tag " + (sure ? "ok" : "warn"));
            b.AddContent(46, sure ? "Sure" : "Please check");
            b.AddMarkupContent(47, " · ");
            b.AddContent(48, c.Confidence);
            b.AddContent(49, "%");
            b.CloseElement();
            b.AddMarkupContent(50, Gap);
            b.OpenElement(51, "small");
            b.AddAttribute(52, "class", "upl-muted");
            b.AddContent(53, c.Reason);
            b.CloseElement();
        }
        else if (c.Suggested is not null)
        {
            b.OpenElement(54, "small");
            b.AddAttribute(55, "class", "upl-muted");
            b.AddContent(56, c.Reason);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    void RenderDialog(RenderTreeBuilder b, Column p)
    {
        // Recomputed on every render so that it matches the list KeyAsync builds from the same
        // search text.
        var list = Matches();
        var current = Current(p);

        b.OpenElement(57, "div");
        b.AddAttribute(58, "class", "upl-modal");
        // A click on the backdrop closes the dialog without picking anything.
        b.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

        b.OpenElement(60, "div");
        b.AddAttribute(61, "class", "upl-dialog");
        b.AddAttribute(62, "role", "dialog");
        b.AddAttribute(63, "aria-modal", "true");
        b.AddAttribute(64, "aria-label", "Choose a field");
        // Stopping propagation keeps clicks inside the dialog from reaching the backdrop's close
        // handler.
        b.AddEventStopPropagationAttribute(65, "onclick", true);

        b.OpenElement(66, "header");
        b.OpenElement(67, "div");
        b.OpenElement(68, "h3");
        b.AddMarkupContent(69, "What is “");
        b.AddContent(70, p.Header);
        b.AddMarkupContent(71, "”?");
        b.CloseElement();
        b.AddMarkupContent(72, Gap);
        b.OpenElement(73, "p");
        b.AddAttribute(74, "class", "upl-muted upl-small");
        b.AddContent(75, "In your file: ");
        b.AddContent(76, SampleText(p.Samples));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(77, Gap);
        b.OpenElement(78, "button");
        b.AddAttribute(79, "type", "button");
        b.AddAttribute(80, "class", "upl-x");
        b.AddAttribute(81, "aria-label", "Close");
        b.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        b.AddMarkupContent(83, "✕");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(84, Gap);

        b.OpenElement(85, "input");
        b.AddAttribute(86, "type", "search");
        b.AddAttribute(87, "class", "upl-input");
        b.AddAttribute(88, "placeholder", "Search: date, party, amount, GST…");
        b.AddAttribute(89, "aria-label", "Search fields");
        b.AddAttribute(90, "value", search);
        // A new search changes the list, so the cursor goes back to the first match. The component
        // then re-renders with the filtered options.
        b.AddAttribute(91, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            search = e.Value?.ToString() ?? "";
            cursor = 0;
        }));
        b.AddAttribute(92, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyAsync));
        // Captured so that OnAfterRenderAsync can focus this input once the dialog exists.
        b.AddElementReferenceCapture(93, r => searchBox = r);
        b.CloseElement();
        b.AddMarkupContent(94, Gap);

        b.OpenElement(95, "div");
        b.AddAttribute(96, "class", "upl-options");
        b.AddAttribute(97, "role", "listbox");

        // Picking "" here can never free other columns, because PickAsync makes only non-empty
        // fields exclusive.
        b.OpenElement(98, "button");
        b.AddAttribute(99, "type", "button");
        b.AddAttribute(100, "role", "option");
        b.AddAttribute(101, "aria-selected", current.Length == 0 ? "true" : "false");
        b.AddAttribute(102, "class", "upl-option none");
        b.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(p.Index, "")));
        b.AddMarkupContent(104, "<strong>Do not use this column</strong>");
        b.AddMarkupContent(105, "<small>It is kept with the row as extra information.</small>");
        b.CloseElement();

        // A group heading is written whenever the group differs from the previous option's.
        // Matches keeps each group contiguous, so each group gets one heading.
        string? group = null;
        for (int i = 0; i < list.Count; i++)
        {
            var o = list[i];
            if (o.Group != group)
            {
                group = o.Group;
                b.OpenElement(106, "div");
                b.AddAttribute(107, "class", "upl-group");
                b.AddContent(108, group);
                b.CloseElement();
            }

            var on = o.Name == current;
            // Finds another column that resolves to this field, so the user is warned that picking
            // it will move the field away from that column.
            var taken = on ? null : Columns.FirstOrDefault(c => c.Index != p.Index && Current(c) == o.Name);

            b.OpenElement(109, "button");
            b.AddAttribute(110, "type", "button");
            b.AddAttribute(111, "role", "option");
            b.AddAttribute(112, "aria-selected", on ? "true" : "false");
            b.AddAttribute(113, "class", "upl-option " + (i == cursor ? "is-cursor" : "") + " " + (on ? "is-on" : ""));
            b.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(p.Index, o.Name)));
            b.OpenElement(115, "strong");
            b.AddContent(116, o.Label);
            if (o.Required)
                b.AddMarkupContent(117, "<em class=\"upl-req\">required</em>");
            b.CloseElement();
            b.AddMarkupContent(118, Gap);
            b.OpenElement(119, "small");
            b.AddContent(120, o.Meaning);
            // The example is appended only when one is given. For example, Example "GST" adds " —
            // e.g. GST".
            b.AddContent(121, o.Example.Length > 0 ? " — e.g. " + o.Example : "");
            b.CloseElement();
            if (taken is not null)
            {
                b.OpenElement(122, "small");
                b.AddAttribute(123, "class", "upl-taken");
                b.AddMarkupContent(124, "Now taken from “");
                b.AddContent(125, taken.Header);
                b.AddMarkupContent(126, "”; choosing it moves it here.");
                b.CloseElement();
            }
            b.CloseElement();
        }

        // Shown only when the search filters out every option. The "Do not use this column" choice
        // is still offered.
        if (list.Count == 0)
        {
            b.OpenElement(127, "p");
            b.AddAttribute(128, "class", "upl-muted");
            b.AddAttribute(129, "style", "padding:12px");
            b.AddMarkupContent(130, "Nothing matches “");
            b.AddContent(131, search);
            b.AddMarkupContent(132, "”.");
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    List<Option> Matches()
    {
        // Every space-separated word must appear, ignoring case, in the option's label, name,
        // meaning or group. "gst amount" keeps only options containing both words. An empty search
        // gives no words, so All is true and every option is kept.
        var words = search.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // GroupBy keeps groups in the order they first appear. OrderByDescending is a stable sort,
        // so within each group the required options come first and otherwise keep their given
        // order.
        return Options
            .Where(o => words.All(w =>
                $"{o.Label} {o.Name} {o.Meaning} {o.Group}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(o => o.Group)
            .SelectMany(g => g.OrderByDescending(o => o.Required))
            .ToList();
    }

    /// <summary>
    /// Each opening starts with an empty search and the cursor on the first option.
    /// </summary>
    void Open(Column c) { picking = c; search = ""; cursor = 0; focus = true; }
    void Close() => picking = null;

    /// <summary>
    /// Runs after every render but acts only on the render that follows Open.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!focus || picking is null) return;
        focus = false;
        // Any exception from focusing is ignored, so a failed focus leaves the dialog open and
        // usable.
        try { await searchBox.FocusAsync(); } catch (Exception) { }
    }

    /// <summary>
    /// Rebuilds the list the dialog shows, so the cursor indexes the same options. ArrowDown with 3
    /// matches stops at index 2, and with 0 matches stays at 0. Enter with no matches does nothing.
    /// </summary>
    async Task KeyAsync(KeyboardEventArgs e)
    {
        var list = Matches();
        if (e.Key == "Escape") Close();
        else if (e.Key == "ArrowDown") cursor = Math.Min(cursor + 1, Math.Max(0, list.Count - 1));
        else if (e.Key == "ArrowUp") cursor = Math.Max(cursor - 1, 0);
        else if (e.Key == "Enter" && picking is not null && cursor < list.Count)
            await PickAsync(picking.Index, list[cursor].Name);
    }

    /// <summary>Two columns cannot claim the same field, so taking one frees the other
    /// (it is set to "").</summary>
    async Task PickAsync(int index, string field)
    {
        // Only a non-empty field is exclusive. Any number of columns may be left out with "", so
        // "" never frees other columns. A freed column with no own Field is back to its own value,
        // so like the pick below it keeps no entry.
        if (field.Length > 0)
            foreach (var other in Columns.Where(c => c.Index != index && Current(c) == field))
                if ((other.Field ?? "") == "") Pending.Remove(other.Index); else Pending[other.Index] = "";

        // The pick is stored first and then dropped if it equals the column's own Field. For
        // example, Field "date" re-picked as "date", or a null Field picked as "", leaves no
        // entry, so the row is no longer marked as changed.
        Pending[index] = field;
        if ((Columns.FirstOrDefault(c => c.Index == index)?.Field ?? "") == field) Pending.Remove(index);
        // The dialog is closed before the parent is notified, so any re-render caused by OnChanged
        // no longer shows it.
        picking = null;
        await OnChanged.InvokeAsync();
    }
}
