/*
 * Runs the Business Insights upload as one Blazor component that moves through stages: pick a
 * file, confirm the detected sheet and format, match columns, check the rows, import, then undo or
 * go on. BuildRenderTree chooses the stage from the shared fields: done first, then review, then
 * view. The server calls go through Client. Short calls run through LoadingAsync, which re-renders
 * about once a second. Longer calls run through FollowAsync, which polls BiProgressAsync for live
 * progress and holds the busy flag. Each stage reports its number to the parent through OnStep: 3
 * at the start, 4 to 6 for match, check and import, and 7 once imported.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace UploadFlow;

/// <summary>
/// The Business Insights upload inside the Import area: choose what the file
/// is, we find the columns, you confirm.  Nothing reaches the reports until
/// Import is pressed.
/// </summary>
public class BiUploadSteps : ComponentBase, IDisposable
{
    /// <summary>
    /// Passed to the file picker, and used for the link to the reports (ResultsHref) and for the
    /// sample downloads (DownloadAsync).
    /// </summary>
    [Parameter, EditorRequired] public IUploadHost Host { get; set; } = null!;
    /// <summary>
    /// Every server call in this component goes through this client: detection, fields, start,
    /// change, rows, progress, commit, undo and resume.
    /// </summary>
    [Parameter, EditorRequired] public UploadClient Client { get; set; } = null!;

    /// <summary>
    /// The financial year the person was working in.  Only lines dated in
    /// it are loaded;  the rest are reported, never loaded.
    /// </summary>
    [Parameter] public YearChoice? Year { get; set; }

    /// <summary>
    /// The reserved upload this step has to return to, when the Import area is
    /// being restored after a reload.  Null for a brand new upload.
    /// </summary>
    [Parameter] public long? ResumeBatch { get; set; }

    /// <summary>0..7 – drives where you are on the list above.</summary>
    [Parameter] public EventCallback<int> OnStep { get; set; }

    /// <summary>Something was imported or removed, so the reports have to reload.</summary>
    [Parameter] public EventCallback OnDataChanged { get; set; }

    /// <summary>
    /// The text shown in the alert at the top. Failed calls set it. It is cleared when a new pick,
    /// start or followed task begins, and when the person presses ✕.
    /// </summary>
    string? error;
    /// <summary>
    /// The label that Working shows while LoadingAsync waits. While it is not null, the row filter,
    /// the count buttons and the pager are also disabled.
    /// </summary>
    string? loading;
    /// <summary>
    /// When the current LoadingAsync began. Working uses it to show the seconds that have passed.
    /// </summary>
    DateTime loadingSince;
    /// <summary>
    /// Keeps actions from overlapping. Buttons render disabled while it is set, and most handlers
    /// return at once if it is already true.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set only by Dispose. It ends the polling loops in LoadingAsync and FollowAsync, which then
    /// await their task without rendering again.
    /// </summary>
    bool disposed;

    /// <summary>
    /// Shows the work on the server while a long task waits for it.
    /// </summary>
    LiveState? live;
    /// <summary>
    /// The LiveState of the last FollowAsync that finished without throwing. Log reads its Feed,
    /// and Reset clears it.
    /// </summary>
    LiveState? lastLive;

    /// <summary>
    /// The picked file. Its name and content are sent to the server again by StartAsync, so it has
    /// to survive the sheet choice.
    /// </summary>
    UploadSourceFile? file;
    /// <summary>
    /// The sheets that BiDetectAsync found. Once it is set, RenderStart shows the sheet and format
    /// choice instead of the file picker.
    /// </summary>
    BiDetection? detection;
    /// <summary>
    /// The sheet chosen on the start card. Its name goes to BiStartAsync, and its row count limits
    /// the start button.
    /// </summary>
    BiSheet? sheet;
    /// <summary>
    /// The server's current view of the reserved upload. Null means the start card is shown. Each
    /// successful change replaces it as a whole.
    /// </summary>
    BiReview? review;
    /// <summary>
    /// Sent with the commit. Reset sets it back to false, so a new upload does not inherit a
    /// replace request.
    /// </summary>
    bool replacePeriod;
    /// <summary>
    /// The page of rows shown in the check view. A failed reload leaves the previous page in place.
    /// </summary>
    Page<BiRow>? rows;
    /// <summary>
    /// The result of a successful commit. While it is set, the done card is drawn ahead of any
    /// review.
    /// </summary>
    BiBatch? done;
    /// <summary>
    /// Set after a successful undo. The done card then says the upload was removed and drops the
    /// reports link and the undo button.
    /// </summary>
    bool undone;

    /// <summary>Which sheets this upload has already loaded.</summary>
    readonly HashSet<string> loadedSheets = [];

    /// <summary>
    /// The field descriptions for the current format, from BiFieldsAsync. It becomes an empty list
    /// when the server returns no value.
    /// </summary>
    List<BiField> fields = [];

    /// <summary>
    /// Fixed values typed by the person but not yet applied, keyed by field name. SetFixedDate
    /// keeps only the values that differ from the review's FixedValues.
    /// </summary>
    readonly Dictionary<string, string> pendingFixed = [];

    /// <summary>
    /// The format chosen on the start card. "A" selects BusinessKinds and the DocDate and RowType
    /// fields; any other value selects the account lists.
    /// </summary>
    string format = "A";
    /// <summary>
    /// The line type code picked on the start card. An empty string means the file has a type
    /// column of its own.
    /// </summary>
    string defaultType = "";
    /// <summary>
    /// "match" and "check" pick those views; any other value renders the import card. It is set
    /// through ShowAsync, and Reset puts it back to "match".
    /// </summary>
    string view = "match";

    /// <summary>
    /// Column index mapped to a field name, for edits not yet applied. ColumnMatcher receives this
    /// same dictionary as Pending. It is cleared when a review is opened or updated.
    /// </summary>
    readonly Dictionary<int, string> pending = [];
    /// <summary>
    /// A working copy of review.DefaultType. Any difference from it counts toward HasChanges and is
    /// sent by ApplyMatchAsync.
    /// </summary>
    string pendingType = "";
    /// <summary>
    /// A working copy of review.DateOrder: "DMY" or "MDY".
    /// </summary>
    string pendingDate = "DMY";
    /// <summary>
    /// Sent with every change, whether it comes from matching, merging or correcting.
    /// </summary>
    bool remember = true;

    /// <summary>
    /// The status sent to BiRowsAsync. An empty string asks for every row.
    /// </summary>
    string filter = "";

    /// <summary>
    /// The three inputs of the "Correct a value" form. fixField holds a field name; fixFrom and
    /// fixTo hold the values typed by the person.
    /// </summary>
    string fixField = "";
    string fixFrom = "";
    string fixTo = "";

    /// <summary>The recognised values of the line type, as people see them.</summary>
    static readonly (string Code, string Label)[] BusinessKinds =
    [
        ("SALE", "Sales bill lines"), ("SALE_RETURN", "Sales returns"),
        ("PURCHASE", "Purchase bill lines"), ("PURCHASE_RETURN", "Purchase returns"),
        ("SALE_CREDIT_NOTE", "Sales credit notes"), ("SALE_DEBIT_NOTE", "Sales debit notes"),
        ("PURCHASE_CREDIT_NOTE", "Purchase credit notes"), ("PURCHASE_DEBIT_NOTE", "Purchase debit notes"),
        ("OPENING_STOCK", "Opening stock"), ("STOCK_IN", "Other stock received"),
        ("STOCK_OUT", "Other stock issued"), ("TRANSFER", "Warehouse transfers"),
        ("SALES_ORDER", "Sales orders"), ("PURCHASE_ORDER", "Purchase orders"),
        ("GOODS_RECEIPT", "Goods receipts"), ("QUOTATION", "Quotations"),
        ("TARGET", "Sales targets"), ("ITEM_INFO", "Item details"), ("PARTY_INFO", "Party details"),
    ];

    /// <summary>
    /// The line types offered when the format is not "A". The type column for these is EntryType.
    /// </summary>
    static readonly (string Code, string Label)[] AccountKinds =
    [
        ("OPENING", "Opening balances"), ("SALE", "Sales entries"), ("PURCHASE", "Purchase entries"),
        ("RECEIPT", "Receipts"), ("PAYMENT", "Payments"), ("JOURNAL", "Journal entries"),
        ("CONTRA", "Contra entries"), ("CREDIT_NOTE", "Credit notes"), ("DEBIT_NOTE", "Debit notes"),
        ("BUDGET", "Budget"),
    ];

    /// <summary>
    /// Any format code other than "A" gets the account list. The start card passes format; the
    /// later views pass review.Format.
    /// </summary>
    static (string Code, string Label)[] Kinds(string f) => f == "A" ? BusinessKinds : AccountKinds;

    /// <summary>
    /// Turns a type code into its label in the review's format. FirstOrDefault on a tuple array
    /// returns a default tuple whose Label is null, so an unknown code such as "XYZ" falls back to
    /// itself, while "SALE" in format A becomes "Sales bill lines".
    /// </summary>
    string KindText(string code) =>
        Kinds(review!.Format).FirstOrDefault(k => k.Code == code).Label ?? code;

    /// <summary>The column that holds what kind of line it is.</summary>
    string TypeField => review!.Format == "A" ? "RowType" : "EntryType";

    /// <summary>
    /// Looks the name up in the loaded fields and falls back to the name itself, for example when
    /// fields is empty after a failed load.
    /// </summary>
    string Label(string name) => fields.FirstOrDefault(f => f.Name == name)?.Label ?? name;

    /// <summary>
    /// A null start gives "no dates". A null end repeats the start, so from 1 Apr 2025 with no end
    /// reads "01 Apr 2025 – 01 Apr 2025".
    /// </summary>
    static string Period(DateOnly? from, DateOnly? to) =>
        from is null ? "no dates" : $"{from:dd MMM yyyy} – {to ?? from:dd MMM yyyy}";

    /// <summary>
    /// The CSS tone for a row status. Skipped gets no tone, and every status not listed, "Ok" among
    /// them, gets "ok".
    /// </summary>
    static string Tone(string status) => status switch
    {
        "Error" => "bad",
        "Warning" => "warn",
        "Fixed" => "info",
        "Skipped" => "",
        _ => "ok"
    };

    /// <summary>
    /// The words match the row filter options. "Error" and any unknown status fall through and show
    /// unchanged.
    /// </summary>
    static string StatusText(string status) => status switch
    {
        "Warning" => "To check",
        "Fixed" => "Cleaned",
        "Skipped" => "Left out",
        "Ok" => "Ready",
        _ => status
    };

    // ---------------------------------------------------------------- view

    IReadOnlyList<ColumnMatcher.Column> Columns =>
        review!.Columns.Select(c => new ColumnMatcher.Column(
            c.Index, c.Header, c.Samples, c.Field, c.Confidence, c.Reason, c.Suggested)).ToList();

    /// <summary>
    /// Rebuilt on each render from the loaded fields. A field counts as required only when its Need
    /// is exactly "Required".
    /// </summary>
    IReadOnlyList<ColumnMatcher.Option> Options =>
        fields.Select(f => new ColumnMatcher.Option(
            f.Name, f.Label, f.Group, f.Meaning, f.Example, f.Need == "Required")).ToList();

    /// <summary>
    /// Finds the header of the first column whose effective mapping is the given field. A pending
    /// edit takes the place of the server's mapping, so if column 3 is mapped to DocDate on the
    /// server but pending[3] is "Party", column 3 no longer counts as the source of DocDate.
    /// Returns null when no column maps to the field.
    /// </summary>
    string? Source(string field)
    {
        foreach (var c in review!.Columns)
        {
            // A column with neither an edit nor a server mapping becomes "", which matches no
            // field name.
            var mapped = pending.TryGetValue(c.Index, out var s) ? s : c.Field ?? "";
            if (mapped == field) return c.Header;
        }
        return null;
    }

    /// <summary>
    /// Comes from the server and is not worked out again from pending edits; those only count once
    /// applied.
    /// </summary>
    IReadOnlyList<string> StillMissing => review!.Missing;

    /// <summary>
    /// True when any column edit or fixed value is pending, or the type or date order differs from
    /// the review. It decides between the apply button and the continue button on the match card.
    /// </summary>
    bool HasChanges => review is not null
        && (pending.Count > 0 || pendingFixed.Count > 0 || pendingType != (review.DefaultType ?? "")
            || pendingDate != review.DateOrder);

    /// <summary>The field that holds the date of a line, in either format.</summary>
    string? DateField => review is null ? null : review.Format == "A" ? "DocDate" : "VoucherDate";

    /// <summary>The date to put on every line, in case the file has no date column.</summary>
    string FixedDate =>
        DateField is { } f
        && (pendingFixed.TryGetValue(f, out var typed) ? typed : review!.FixedValues?.GetValueOrDefault(f)) is { } date
            ? date
            : "";

    /// <summary>
    /// Records a fixed value only when it differs from what the server already holds. Typing back
    /// the server's value removes the pending entry, so HasChanges can go false again. A null value
    /// is treated as "", so clearing a value the server has stores "" as a change.
    /// </summary>
    void SetFixedDate(string field, string? value)
    {
        var next = value ?? "";
        if (next == (review!.FixedValues?.GetValueOrDefault(field) ?? ""))
        {
            pendingFixed.Remove(field);
            return;
        }
        pendingFixed[field] = next;
    }

    /// <summary>
    /// Draws nothing unless a LoadingAsync is running. The seconds counter advances only because
    /// LoadingAsync calls StateHasChanged once a second.
    /// </summary>
    RenderFragment Working => b =>
    {
        if (loading is null) return;
        b.OpenElement(600, "div");
        b.AddAttribute(601, "class", "upl-busy");
        b.AddAttribute(602, "role", "status");
        b.AddMarkupContent(603, "<span class=\"upl-spin\" aria-hidden=\"true\"></span>");
        b.AddContent(604, loading + "…");
        b.OpenElement(605, "small");
        b.AddContent(606, $"{(int)(DateTime.UtcNow - loadingSince).TotalSeconds}s");
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>
    /// Shows a labelled waiting note for a task the caller has already started. It renders at once
    /// and again at least once a second until the task ends or the component is disposed, then
    /// awaits the task, so its result or exception reaches the caller. It leaves busy alone;
    /// callers set busy themselves. The label is cleared even when the task throws.
    /// </summary>
    async Task<T> LoadingAsync<T>(string what, Task<T> task)
    {
        loading = what;
        loadingSince = DateTime.UtcNow;
        try
        {
            StateHasChanged();
            while (!task.IsCompleted && !disposed)
            {
                // Wakes on whichever comes first, the task or one second, so a slow call still
                // moves the counter.
                await Task.WhenAny(task, Task.Delay(1000));
                StateHasChanged();
            }
            // Awaiting the task here rethrows its failure. After disposal this is the only wait
            // left, with no further rendering.
            return await task;
        }
        finally
        {
            loading = null;
        }
    }

    /// <summary>The next sheet that has not been loaded, so a workbook is read one sheet at a time.</summary>
    BiSheet? NextSheet =>
        detection?.Sheets.Count > 1
            ? detection.Sheets.FirstOrDefault(s => s.Rows > 0 && !loadedSheets.Contains(s.Name))
            : null;

    /// <summary>Rows whose date falls outside the selected year.  They are reported, never loaded.</summary>
    string? OutsideYear => review is { OutsideYear: > 0 } r
        ? $"{r.OutsideYear:N0} rows are dated outside {r.YearName ?? "the chosen financial year"} and are left out. To load them, start again and choose their year."
        : null;

    /// <summary>What the server has done since the last check, one quiet line a step.</summary>
    RenderFragment Log => b =>
    {
        // Nothing is drawn until a followed task has finished with at least one feed entry.
        if (lastLive is not { Feed.Count: > 0 }) return;
        b.OpenElement(620, "details");
        b.AddAttribute(621, "class", "upl-details");
        b.AddMarkupContent(622, "<summary>What happened during the last check</summary>");
        b.OpenElement(623, "ul");
        b.AddAttribute(624, "class", "upl-feed");
        foreach (var f in lastLive.Feed)
        {
            b.OpenElement(625, "li");
            // Each entry's status, lowercased, becomes part of the class name; "Warning", for
            // example, gives upl-feed-warning.
            b.AddAttribute(626, "class", "upl-feed-" + f.Status.ToLowerInvariant());
            b.AddMarkupContent(627, "<span class=\"upl-dot\" aria-hidden=\"true\"></span>");
            b.OpenElement(628, "span");
            b.AddAttribute(629, "class", "upl-feed-row");
            // Entries without a row number keep an empty row cell, so the text lines up.
            b.AddContent(630, f.RowNo is null ? "" : $"Row {f.RowNo}");
            b.CloseElement();
            b.OpenElement(631, "span");
            b.AddContent(632, f.Text);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    };

    /// <summary>
    /// The error alert comes first, above any stage. While a followed task runs, only its live view
    /// is drawn. Otherwise the stage is chosen in this order: done, then no review (start), then
    /// view.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (error is not null)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "upl-alert bad");
            b.AddAttribute(2, "role", "alert");
            b.OpenElement(3, "span");
            b.AddContent(4, error);
            b.CloseElement();
            b.OpenElement(5, "button");
            b.AddAttribute(6, "type", "button");
            b.AddAttribute(7, "class", "upl-x");
            b.AddAttribute(8, "aria-label", "Dismiss");
            // Only hides the message; no state other than error changes.
            b.AddAttribute(9, "onclick", Click(() => { error = null; }));
            b.AddContent(10, "✕");
            b.CloseElement();
            b.CloseElement();
        }
        if (live is not null)
        {
            b.OpenComponent<UploadLive>(11);
            b.AddComponentParameter(12, "State", live);
            b.CloseComponent();
            // Returning here keeps the stage card out of the tree, so its buttons cannot be used
            // while the server works.
            return;
        }

        // done wins over review because CommitAsync keeps review set; UndoAsync needs its sheet
        // name.
        if (done is not null) RenderDone(b, done);
        else if (review is null) RenderStart(b);
        else if (view == "match") RenderMatch(b, review);
        else if (view == "check") RenderCheck(b, review);
        else RenderImport(b, review);
    }

    /// <summary>
    /// The result card. Working shows the progress of an undo. After an undo the counts give way to
    /// a removal notice, but the next-sheet and new-file buttons stay.
    /// </summary>
    void RenderDone(RenderTreeBuilder b, BiBatch d)
    {
        b.AddContent(20, Working);
        b.OpenElement(21, "section");
        b.AddAttribute(22, "class", "upl-card upl-done");
        b.AddMarkupContent(23, "<div class=\"upl-done-mark\" aria-hidden=\"true\">✓</div>");
        b.OpenElement(24, "h3");
        b.AddContent(25, undone ? "The upload was removed" : $"{d.RowsLoaded:N0} rows are in Business Insights");
        b.CloseElement();
        b.OpenElement(26, "p");
        b.AddAttribute(27, "class", "upl-muted");
        if (undone)
        {
            b.AddContent(28, "The reports no longer include this file.");
        }
        else
        {
            b.AddContent(29, d.FileName);
            b.AddContent(30, " · ");
            b.AddContent(31, Period(d.PeriodFrom, d.PeriodTo));
            b.AddContent(32, d.RowsRejected > 0 ? $" · {d.RowsRejected:N0} rows left out (errors or skipped)" : "");
            b.AddContent(33, ". Your books were not changed.");
        }
        b.CloseElement();
        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "upl-actions center");
        if (!undone)
        {
            // The reports link appears only when the host gives an address for "insights".
            if (Host.ResultsHref("insights") is { } href)
            {
                b.OpenElement(36, "a");
                b.AddAttribute(37, "class", "upl-btn primary");
                b.AddAttribute(38, "href", href);
                b.AddContent(39, "See the reports");
                b.CloseElement();
            }
            Button(b, "upl-btn danger", busy, Click(UndoAsync), "Undo this upload");
        }
        // Offered while a workbook with more than one sheet still has a sheet with rows that this
        // upload has not loaded. An undone sheet counts as not loaded again.
        if (NextSheet is { } next)
        {
            Button(b, "upl-btn", busy, Click(() => TakeSheetAsync(next)), "Next sheet: " + next.Name);
        }
        Button(b, "upl-btn", busy, Click(Reset), "Upload another file");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Either the file picker or, after detection, the sheet, format and type choice. Both are
    /// inside one card.
    /// </summary>
    void RenderStart(RenderTreeBuilder b)
    {
        b.OpenElement(100, "section");
        b.AddAttribute(101, "class", "upl-card");
        if (detection is null)
        {
            b.AddMarkupContent(102, "<h3>Add your data</h3>");
            b.AddMarkupContent(103, "<p class=\"upl-muted\">Nothing reaches the reports until you have checked it and pressed Import.</p>");
            b.AddContent(104, Working);
            b.OpenComponent<UploadFilePicker>(105);
            b.AddComponentParameter(106, "Host", Host);
            b.AddComponentParameter(107, "OnPicked", EventCallback.Factory.Create<UploadSourceFile>(this, PickedAsync));
            b.AddComponentParameter(108, "Disabled", busy);
            b.AddComponentParameter(109, "ShowSourceFiles", true);
            b.CloseComponent();
            // The sample links appear only when the host allows downloads. "A" and "B" select the
            // business and account samples.
            if (Host.CanDownload)
            {
                b.OpenElement(110, "p");
                b.AddAttribute(111, "class", "upl-small");
                b.AddContent(112, "Starting from nothing? Download a sample: ");
                Button(b, "upl-link", false, Click(() => TemplateAsync("A")), "Business data");
                b.AddContent(113, " · ");
                Button(b, "upl-link", false, Click(() => TemplateAsync("B")), "Account data");
                b.CloseElement();
            }
        }
        else
        {
            b.OpenElement(120, "h3");
            b.AddContent(121, $"We looked at “{file?.Name}”");
            b.CloseElement();
            b.AddMarkupContent(122, "<p class=\"upl-muted\">Confirm what the data is, then start. You can still change the columns afterwards.</p>");
            // Sheet cards are shown only for a workbook with more than one sheet. A single sheet
            // is chosen by PickedAsync without asking.
            if (detection.Sheets.Count > 1)
            {
                b.OpenElement(123, "div");
                b.AddAttribute(124, "class", "upl-cards");
                foreach (var s in detection.Sheets)
                {
                    b.OpenElement(125, "button");
                    b.AddAttribute(126, "type", "button");
                    b.AddAttribute(127, "class", "upl-choice " + (s.Name == sheet?.Name ? "is-on" : ""));
                    b.AddAttribute(128, "onclick", Click(() => Choose(s)));
                    b.OpenElement(129, "strong");
                    // The tick marks sheets that this upload has already imported.
                    b.AddContent(130, s.Name + " " + (loadedSheets.Contains(s.Name) ? "✓" : ""));
                    b.CloseElement();
                    b.OpenElement(131, "small");
                    b.AddContent(132, $"{s.Rows:N0} rows");
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
            }
            if (sheet is not null)
            {
                b.AddMarkupContent(140, "<h4 class=\"upl-sub\">This data is</h4>");
                b.OpenElement(141, "div");
                b.AddAttribute(142, "class", "upl-cards");
                FormatChoice(b, "A", "<strong>Business data</strong><small>Sales, purchases, returns, stock, orders, items, parties and targets: one row per bill line.</small>");
                FormatChoice(b, "B", "<strong>Account data</strong><small>Ledger entries: opening balances, vouchers, receipts, payments and budgets.</small>");
                b.CloseElement();
                b.OpenElement(143, "p");
                b.AddAttribute(144, "class", "upl-muted upl-small");
                b.OpenElement(145, "span");
                // Below 80 the detection is called a guess; for example, confidence 79 shows "Our
                // guess" in the warn tone.
                b.AddAttribute(146, "class", "upl-tag " + (sheet.Confidence >= 80 ? "ok" : "warn"));
                b.AddContent(147, sheet.Confidence >= 80 ? "Detected" : "Our guess");
                b.CloseElement();
                b.AddContent(148, " ");
                b.AddContent(149, sheet.Reason);
                b.CloseElement();
                b.OpenElement(150, "label");
                b.AddAttribute(151, "class", "upl-field");
                b.AddMarkupContent(152, "<span>If the file has no type column, every row is</span>");
                b.OpenElement(153, "select");
                b.AddAttribute(154, "class", "upl-input");
                b.AddAttribute(155, "value", BindConverter.FormatValue(defaultType));
                // The binder, together with SetUpdatesAttributeName, makes this a two-way binding
                // of value to defaultType. A null value is stored as "".
                b.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder(this, v => defaultType = v ?? "", defaultType));
                b.SetUpdatesAttributeName("value");
                Option(b, "", "(the file has a type column)");
                // The options follow the current format. SetFormat clears defaultType, so the
                // selected code is always one from this list or empty.
                foreach (var k in Kinds(format)) Option(b, k.Code, k.Label);
                b.CloseElement();
                b.CloseElement();
            }
            b.OpenElement(160, "div");
            b.AddAttribute(161, "class", "upl-actions");
            Button(b, "upl-btn", busy, Click(Reset), "Choose another file");
            // Disabled while busy, before a sheet is chosen, or when the sheet has no rows.
            Button(b, "upl-btn primary", busy || sheet is null || sheet.Rows == 0, Click(StartAsync),
                $"Read and check {sheet?.Rows.ToString("N0")} rows");
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The column matching card: a checklist of required fields, the whole-file type and date
    /// choices, the ColumnMatcher, and either an apply button or a continue button.
    /// </summary>
    void RenderMatch(RenderTreeBuilder b, BiReview r)
    {
        b.OpenElement(200, "section");
        b.AddAttribute(201, "class", "upl-card");
        b.OpenElement(202, "header");
        b.AddAttribute(203, "class", "upl-head");
        b.OpenElement(204, "div");
        b.AddMarkupContent(205, "<h3>Match your columns</h3>");
        b.OpenElement(206, "p");
        b.AddAttribute(207, "class", "upl-muted");
        b.AddContent(208, r.FileName);
        b.AddContent(209, r.Sheets.Count > 1 ? " · sheet " + r.Sheet : "");
        // Counts only the mappings the server has applied. Pending edits show here after
        // ApplyMatchAsync.
        b.AddContent(210, $" · {r.Rows:N0} rows · {r.Columns.Count(c => c.Field is not null)} of {r.Columns.Count} columns used");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(211, "div");
        b.AddAttribute(212, "class", "upl-checklist");
        b.AddAttribute(213, "aria-label", "Required information");
        // A required field is shown as satisfied when a column supplies it, pending edits
        // included, or when the server no longer lists it as missing, for example because a fixed
        // value or default fills it.
        foreach (var need in fields.Where(f => f.Need == "Required"))
        {
            var from = Source(need.Name);
            var ok = from is not null || !StillMissing.Contains(need.Name);
            b.OpenElement(214, "span");
            b.AddAttribute(215, "class", "upl-need " + (ok ? "ok" : "bad"));
            b.AddAttribute(216, "title", need.Meaning);
            b.OpenElement(217, "b");
            b.AddAttribute(218, "aria-hidden", "true");
            b.AddContent(219, ok ? "✓" : "!");
            b.CloseElement();
            b.AddContent(220, need.Label);
            b.OpenElement(221, "small");
            b.AddContent(222, from ?? (ok ? "filled another way" : "needs a column"));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(230, "div");
        b.AddAttribute(231, "class", "upl-row");
        // The whole-file type choice appears only when no column, pending edits included, supplies
        // the type field.
        if (Source(TypeField) is null)
        {
            b.OpenElement(232, "label");
            b.AddAttribute(233, "class", "upl-field");
            b.AddMarkupContent(234, "<span>Every row is</span>");
            b.OpenElement(235, "select");
            b.AddAttribute(236, "class", "upl-input");
            b.AddAttribute(237, "value", pendingType);
            // Updated straight from the change event. An empty value means no type was chosen,
            // which ApplyMatchAsync sends as a change only if the review had a type.
            b.AddAttribute(238, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { pendingType = e.Value?.ToString() ?? ""; }));
            Option(b, "", "Choose…");
            foreach (var k in Kinds(r.Format)) Option(b, k.Code, k.Label);
            b.CloseElement();
            b.CloseElement();
        }
        b.OpenElement(240, "label");
        b.AddAttribute(241, "class", "upl-field");
        b.AddMarkupContent(242, "<span>Dates like 04/05/2026 mean</span>");
        b.OpenElement(243, "select");
        b.AddAttribute(244, "class", "upl-input");
        b.AddAttribute(245, "value", pendingDate);
        // Falls back to the review's own order when the event carries no value.
        b.AddAttribute(246, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { pendingDate = e.Value?.ToString() ?? r.DateOrder; }));
        Option(b, "DMY", "4 May (day first)");
        Option(b, "MDY", "5 April (month first)");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The server's remark about the dates it read is shown as given.
        if (r.DateNote is { } note)
        {
            b.OpenElement(250, "div");
            b.AddAttribute(251, "class", "upl-alert warn");
            b.AddContent(252, note);
            b.CloseElement();
        }
        // The fixed date box appears when no column supplies the date field, and it stays while a
        // typed date is pending, even if a date column has been matched in the meantime.
        if (DateField is { } dateField && (Source(dateField) is null || pendingFixed.ContainsKey(dateField)))
        {
            b.OpenElement(253, "div");
            b.AddAttribute(254, "class", "upl-row");
            b.OpenElement(255, "label");
            b.AddAttribute(256, "class", "upl-field");
            b.OpenElement(257, "span");
            b.AddContent(258, Label(dateField) + " for every row (the file has no date column)");
            b.CloseElement();
            b.OpenElement(259, "input");
            b.AddAttribute(260, "type", "date");
            b.AddAttribute(261, "class", "upl-input");
            b.AddAttribute(262, "value", FixedDate);
            b.AddAttribute(263, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFixedDate(dateField, e.Value?.ToString())));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // ColumnMatcher works on the same pending dictionary. OnChanged only re-renders this
        // component, so HasChanges and Source see the new entries.
        b.OpenComponent<ColumnMatcher>(265);
        b.AddComponentParameter(266, "Columns", Columns);
        b.AddComponentParameter(267, "Options", Options);
        b.AddComponentParameter(268, "Pending", pending);
        b.AddComponentParameter(269, "Disabled", busy);
        b.AddComponentParameter(270, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
        b.CloseComponent();

        b.OpenElement(272, "label");
        b.AddAttribute(273, "class", "upl-check");
        b.OpenElement(274, "input");
        b.AddAttribute(275, "type", "checkbox");
        b.AddAttribute(276, "checked", BindConverter.FormatValue(remember));
        b.AddAttribute(277, "onchange", EventCallback.Factory.CreateBinder(this, v => remember = v, remember));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(278, " Remember my choices for the next upload");
        b.CloseElement();
        b.AddContent(279, Working);

        b.OpenElement(280, "div");
        b.AddAttribute(281, "class", "upl-actions");
        Button(b, "upl-btn danger", busy, Click(DiscardAsync), "Discard");
        // Unapplied edits must go to the server before the check can be trusted, so continuing is
        // offered only when nothing is pending.
        if (HasChanges)
        {
            Button(b, "upl-btn primary", busy, Click(ApplyMatchAsync), "Apply my changes and check again");
        }
        else
        {
            // Continuing is blocked while the server still lists any required field as missing.
            Button(b, "upl-btn primary", busy || r.Missing.Count > 0, Click(() => ShowAsync("check")), "Columns are right: see the check");
        }
        b.CloseElement();
        if (!HasChanges && r.Missing.Count > 0)
        {
            b.AddMarkupContent(285, "<p class=\"upl-small upl-bad-text\">Match the information marked “!” to continue.</p>");
        }
        b.CloseElement();
    }

    /// <summary>
    /// The check card: counts, totals, issues, repeated names, a correction form and a paged table
    /// of rows, then the buttons to go back or go on.
    /// </summary>
    void RenderCheck(RenderTreeBuilder b, BiReview r)
    {
        b.OpenElement(300, "section");
        b.AddAttribute(301, "class", "upl-card");
        b.OpenElement(302, "header");
        b.AddAttribute(303, "class", "upl-head");
        b.OpenElement(304, "div");
        b.AddMarkupContent(305, "<h3>Check your data</h3>");
        b.OpenElement(306, "p");
        b.AddAttribute(307, "class", "upl-muted");
        b.AddContent(308, r.FileName);
        b.AddContent(309, " · ");
        b.AddContent(310, Period(r.PeriodFrom, r.PeriodTo));
        b.CloseElement();
        if (OutsideYear is { } outside)
        {
            b.OpenElement(311, "div");
            b.AddAttribute(312, "class", "upl-alert info");
            b.AddContent(313, outside);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(320, "div");
        b.AddAttribute(321, "class", "upl-counts big");
        b.OpenElement(322, "div");
        b.AddAttribute(323, "class", "upl-count");
        b.OpenElement(324, "strong");
        b.AddContent(325, r.Rows.ToString("N0"));
        b.CloseElement();
        b.AddMarkupContent(326, "<span>Rows read</span>");
        b.CloseElement();
        // Each count except "Rows read" is a button that filters the row table by that status.
        Count(b, "upl-count ok", "Ok", r.Ok, "Ready");
        Count(b, "upl-count info", "Fixed", r.Fixed, "Cleaned");
        Count(b, "upl-count warn", "Warning", r.Warnings, "To check");
        Count(b, "upl-count bad", "Error", r.Errors, "Errors");
        Count(b, "upl-count", "Skipped", r.Skipped, "Left out");
        b.CloseElement();

        // Shown only when at least one new item, party or ledger name was seen.
        if (r.NewItems + r.NewParties + r.NewLedgers > 0)
        {
            b.OpenElement(330, "p");
            b.AddAttribute(331, "class", "upl-small upl-muted");
            b.AddContent(332, $"Names not seen before: items {r.NewItems:N0}, parties {r.NewParties:N0}, ledgers {r.NewLedgers:N0}.");
            b.CloseElement();
        }

        // Format "A" has one amount column; any other format shows debit and credit.
        if (r.Totals.Count > 0)
        {
            b.AddMarkupContent(340, "<h4 class=\"upl-sub\">Totals to compare with your software</h4>");
            b.OpenElement(341, "div");
            b.AddAttribute(342, "class", "upl-table-wrap");
            b.OpenElement(343, "table");
            b.AddAttribute(344, "class", "upl-table");
            b.OpenElement(345, "thead");
            b.OpenElement(346, "tr");
            b.AddMarkupContent(347, "<th>Type</th><th class=\"num\">Rows</th><th class=\"num\">Documents</th>");
            b.AddMarkupContent(348, r.Format == "A"
                ? "<th class=\"num\">Value before tax</th>"
                : "<th class=\"num\">Debit</th><th class=\"num\">Credit</th>");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(349, "tbody");
            foreach (var t in r.Totals)
            {
                b.OpenElement(350, "tr");
                Cell(b, null, KindText(t.Kind));
                Cell(b, "num", t.Rows.ToString("N0"));
                Cell(b, "num", t.Documents.ToString("N0"));
                if (r.Format == "A")
                {
                    Cell(b, "num", t.Amount.ToString("N2"));
                }
                else
                {
                    Cell(b, "num", t.Debit.ToString("N2"));
                    Cell(b, "num", t.Credit.ToString("N2"));
                }
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        if (r.Issues.Count > 0)
        {
            b.AddMarkupContent(360, "<h4 class=\"upl-sub\">What was found</h4>");
            b.OpenElement(361, "div");
            b.AddAttribute(362, "class", "upl-table-wrap tall");
            b.OpenElement(363, "table");
            b.AddAttribute(364, "class", "upl-table");
            b.OpenElement(365, "tbody");
            foreach (var issue in r.Issues)
            {
                b.OpenElement(366, "tr");
                b.OpenElement(367, "td");
                b.OpenElement(368, "span");
                // "Error" is shown in the bad tone; every other severity is shown as a warning.
                b.AddAttribute(369, "class", "upl-tag " + (issue.Severity == "Error" ? "bad" : "warn"));
                b.AddContent(370, issue.Severity);
                b.CloseElement();
                b.CloseElement();
                Cell(b, null, issue.Message);
                Cell(b, "num", $"{issue.Rows:N0} {(issue.Rows == 1 ? "row" : "rows")}");
                // Lists the sample row numbers, and adds an ellipsis when more rows are affected
                // than sampled: 12 rows with samples 3, 7 and 9 read "row 3, 7, 9…".
                Cell(b, "upl-muted upl-small",
                    "row " + string.Join(", ", issue.SampleRows) + (issue.Rows > issue.SampleRows.Count ? "…" : ""));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        if (r.SameNames.Count > 0)
        {
            b.AddMarkupContent(380, "<h4 class=\"upl-sub\">Same name written differently</h4>");
            b.OpenElement(381, "div");
            b.AddAttribute(382, "class", "upl-table-wrap tall");
            b.OpenElement(383, "table");
            b.AddAttribute(384, "class", "upl-table");
            b.OpenElement(385, "tbody");
            foreach (var same in r.SameNames)
            {
                b.OpenElement(386, "tr");
                Cell(b, "upl-muted", Label(same.Field));
                Cell(b, null, string.Join("  |  ", same.Spellings));
                Cell(b, "num", $"{same.Rows:N0} {(same.Rows == 1 ? "row" : "rows")}");
                b.OpenElement(387, "td");
                b.AddAttribute(388, "class", "num");
                // Joins every other spelling into the suggested one through MergeAsync.
                Button(b, "upl-btn small", busy, Click(() => MergeAsync(same)), $"Use “{same.Suggested}”");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(400, "details");
        b.AddAttribute(401, "class", "upl-details");
        b.AddMarkupContent(402, "<summary>Correct a value</summary>");
        b.OpenElement(403, "div");
        b.AddAttribute(404, "class", "upl-row");
        b.OpenElement(405, "label");
        b.AddAttribute(406, "class", "upl-field");
        b.AddMarkupContent(407, "<span>Field</span>");
        b.OpenElement(408, "select");
        b.AddAttribute(409, "class", "upl-input");
        b.AddAttribute(410, "value", BindConverter.FormatValue(fixField));
        b.AddAttribute(411, "onchange", EventCallback.Factory.CreateBinder(this, v => fixField = v ?? "", fixField));
        b.SetUpdatesAttributeName("value");
        Option(b, "", "Choose…");
        // Only fields whose Kind is "Text" are offered, which matches the note that other values
        // are corrected in the file.
        foreach (var f in fields.Where(f => f.Kind == "Text")) Option(b, f.Name, f.Label);
        b.CloseElement();
        b.CloseElement();
        TextBox(b, "Where the value is", fixFrom, v => fixFrom = v ?? "");
        TextBox(b, "Change it to", fixTo, v => fixTo = v ?? "");
        // Both buttons go through FixAsync. The second sends the value as a row to leave out
        // instead of a replacement.
        Button(b, "upl-btn", busy, Click(() => FixAsync(false)), "Change");
        Button(b, "upl-btn", busy, Click(() => FixAsync(true)), "Leave these rows out");
        b.CloseElement();
        b.AddMarkupContent(412, "<p class=\"upl-small upl-muted\">Amounts, quantities and dates are corrected in the file itself.</p>");
        b.CloseElement();

        b.OpenElement(420, "div");
        b.AddAttribute(421, "class", "upl-head");
        b.AddMarkupContent(422, "<h4 class=\"upl-sub\">Rows</h4>");
        b.OpenElement(423, "select");
        b.AddAttribute(424, "class", "upl-input narrow");
        b.AddAttribute(425, "aria-label", "Rows to show");
        b.AddAttribute(426, "value", filter);
        b.AddAttribute(427, "disabled", loading is not null);
        // A new filter always reloads from page 1.
        b.AddAttribute(428, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => FilterAsync(e.Value?.ToString() ?? "")));
        Option(b, "", "All rows");
        Option(b, "Error", "Errors");
        Option(b, "Warning", "To check");
        Option(b, "Fixed", "Cleaned");
        Option(b, "Skipped", "Left out");
        Option(b, "Ok", "Ready");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(430, "div");
        b.AddAttribute(431, "class", loading is null ? "" : "upl-loading");
        b.AddAttribute(432, "aria-busy", loading is null ? "false" : "true");
        if (loading is not null)
        {
            b.OpenElement(433, "div");
            b.AddAttribute(434, "class", "upl-loading-over");
            b.AddContent(435, Working);
            b.CloseElement();
        }
        // An empty box of fixed height keeps the space while the first page of rows loads.
        if (rows is null && loading is not null)
        {
            b.AddMarkupContent(436, "<div class=\"upl-table-wrap\" style=\"height:140px\"></div>");
        }
        if (rows is { } page)
        {
            RenderRows(b, r, page);
        }
        b.CloseElement();

        // Shows what the server reported during the last check, when there is anything to show.
        b.AddContent(440, Log);

        b.OpenElement(441, "div");
        b.AddAttribute(442, "class", "upl-actions");
        Button(b, "upl-btn danger", busy, Click(DiscardAsync), "Discard");
        Button(b, "upl-btn", busy, Click(() => ShowAsync("match")), "Back to columns");
        // Going on is blocked while busy or when no row can be loaded.
        Button(b, "upl-btn primary", busy || r.Loadable <= 0, Click(() => ShowAsync("import")), $"Continue with {r.Loadable:N0} rows");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Draws one page of rows with a column for each field the server has mapped, then a pager. The
    /// clean value is looked up by field name and the raw value by column header.
    /// </summary>
    void RenderRows(RenderTreeBuilder b, BiReview r, Page<BiRow> page)
    {
        var used = r.Columns.Where(c => c.Field is not null).ToList();
        b.OpenElement(450, "div");
        b.AddAttribute(451, "class", "upl-table-wrap tall");
        b.OpenElement(452, "table");
        b.AddAttribute(453, "class", "upl-table nowrap");
        b.OpenElement(454, "thead");
        b.OpenElement(455, "tr");
        b.AddMarkupContent(456, "<th>Row</th><th>State</th><th>Notes</th>");
        foreach (var c in used)
        {
            b.OpenElement(457, "th");
            b.AddContent(458, Label(c.Field!));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(459, "tbody");
        foreach (var row in page.Data)
        {
            b.OpenElement(460, "tr");
            b.OpenElement(461, "td");
            b.AddContent(462, row.RowNo);
            b.CloseElement();
            b.OpenElement(463, "td");
            b.OpenElement(464, "span");
            b.AddAttribute(465, "class", "upl-tag " + Tone(row.Status));
            b.AddContent(466, StatusText(row.Status));
            b.CloseElement();
            b.CloseElement();
            Cell(b, "upl-small", string.Join("; ", row.Issues));
            foreach (var c in used)
            {
                var clean = row.Clean.GetValueOrDefault(c.Field!);
                var raw = row.Raw.GetValueOrDefault(c.Header);
                b.OpenElement(467, "td");
                // The cleaned style marks a cell only when both values exist and differ; for
                // example, a raw " acme " with a clean "ACME".
                b.AddAttribute(468, "class", clean is not null && raw is not null && raw != clean ? "upl-cleaned" : "");
                // The tooltip appears whenever raw and clean differ, including when either is
                // missing.
                b.AddAttribute(469, "title", raw != clean ? "In the file: " + raw : null);
                // The cleaned value is shown when there is one; otherwise the file's own value.
                b.AddContent(470, clean ?? raw);
                b.CloseElement();
            }
            b.CloseElement();
        }
        if (page.Data.Count == 0)
        {
            b.OpenElement(471, "tr");
            b.OpenElement(472, "td");
            // The three fixed columns (row, state, notes) plus the mapped columns, so the message
            // spans the whole table.
            b.AddAttribute(473, "colspan", used.Count + 3);
            b.AddAttribute(474, "class", "upl-muted");
            b.AddContent(475, "No rows here.");
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // Pages are the total divided by the page size, rounded up, with both the size and the
        // result kept at least 1. 205 rows at 50 a page give 5 pages; 0 rows give 1, and the pager
        // is hidden.
        var pages = Math.Max(1, (int)Math.Ceiling((double)page.TotalCount / Math.Max(1, page.PageSize)));
        if (pages > 1)
        {
            b.OpenElement(480, "div");
            b.AddAttribute(481, "class", "upl-pager");
            Button(b, "upl-btn small", loading is not null || page.CurrentPage <= 1,
                Click(() => LoadRowsAsync(rows!.CurrentPage - 1)), "Previous");
            b.OpenElement(482, "span");
            b.AddAttribute(483, "class", "upl-small");
            b.AddContent(484, $"Page {page.CurrentPage} of {pages}");
            b.CloseElement();
            Button(b, "upl-btn small", loading is not null || page.CurrentPage >= pages,
                Click(() => LoadRowsAsync(rows!.CurrentPage + 1)), "Next");
            b.CloseElement();
        }
    }

    /// <summary>
    /// The final confirmation. "Left out" adds errors and skipped rows, and the replace choice is
    /// sent with the commit.
    /// </summary>
    void RenderImport(RenderTreeBuilder b, BiReview r)
    {
        b.OpenElement(500, "section");
        b.AddAttribute(501, "class", "upl-card");
        b.AddMarkupContent(502, "<h3>Ready to import</h3>");
        b.OpenElement(503, "dl");
        b.AddAttribute(504, "class", "upl-summary");
        b.AddMarkupContent(505, "<div><dt>Into</dt><dd>Business Insights only (books are not changed)</dd></div>");
        Summary(b, "File", r.FileName);
        Summary(b, "Period", Period(r.PeriodFrom, r.PeriodTo));
        Summary(b, "Rows to load", r.Loadable.ToString("N0"));
        Summary(b, "Left out", (r.Errors + r.Skipped).ToString("N0"));
        b.CloseElement();
        if (OutsideYear is { } outside)
        {
            b.OpenElement(506, "div");
            b.AddAttribute(507, "class", "upl-alert info");
            b.AddContent(508, outside);
            b.CloseElement();
        }
        b.OpenElement(510, "label");
        b.AddAttribute(511, "class", "upl-check");
        b.OpenElement(512, "input");
        b.AddAttribute(513, "type", "checkbox");
        b.AddAttribute(514, "checked", BindConverter.FormatValue(replacePeriod));
        b.AddAttribute(515, "onchange", EventCallback.Factory.CreateBinder(this, v => replacePeriod = v, replacePeriod));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(516, " Replace the whole period: first remove earlier uploaded rows of these types between these dates");
        b.CloseElement();
        b.OpenElement(520, "div");
        b.AddAttribute(521, "class", "upl-actions");
        Button(b, "upl-btn", busy, Click(() => ShowAsync("check")), "Back to the check");
        Button(b, "upl-btn primary", busy, Click(CommitAsync), $"Import {r.Loadable:N0} rows");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Both overloads bind to this component, so a handler's completion re-renders it. One takes
    /// async handlers, the other synchronous ones.
    /// </summary>
    EventCallback<MouseEventArgs> Click(Func<Task> handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    EventCallback<MouseEventArgs> Click(Action handler) => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// A plain button. Each helper uses its own fixed range of sequence numbers, so repeated calls
    /// still line up between renders.
    /// </summary>
    static void Button(RenderTreeBuilder b, string css, bool disabled, EventCallback<MouseEventArgs> click, string? text)
    {
        b.OpenElement(700, "button");
        b.AddAttribute(701, "type", "button");
        b.AddAttribute(702, "class", css);
        // Blazor leaves out a boolean attribute whose value is false, so enabled buttons carry no
        // disabled attribute.
        b.AddAttribute(703, "disabled", disabled);
        b.AddAttribute(704, "onclick", click);
        b.AddContent(705, text);
        b.CloseElement();
    }

    /// <summary>
    /// One select option with the given value and visible text.
    /// </summary>
    static void Option(RenderTreeBuilder b, string value, string text)
    {
        b.OpenElement(710, "option");
        b.AddAttribute(711, "value", value);
        b.AddContent(712, text);
        b.CloseElement();
    }

    /// <summary>
    /// A format card. The is-on class and aria-pressed both follow the current format.
    /// </summary>
    void FormatChoice(RenderTreeBuilder b, string f, string markup)
    {
        b.OpenElement(720, "button");
        b.AddAttribute(721, "type", "button");
        b.AddAttribute(722, "class", "upl-choice " + (format == f ? "is-on" : ""));
        b.AddAttribute(723, "aria-pressed", format == f ? "true" : "false");
        b.AddAttribute(724, "onclick", Click(() => SetFormat(f)));
        b.AddMarkupContent(725, markup);
        b.CloseElement();
    }

    /// <summary>
    /// A count button that filters the rows by its status. Like the row filter, it waits while a
    /// page of rows is loading.
    /// </summary>
    void Count(RenderTreeBuilder b, string css, string status, int value, string text)
    {
        b.OpenElement(730, "button");
        b.AddAttribute(731, "type", "button");
        b.AddAttribute(732, "class", css);
        b.AddAttribute(733, "onclick", Click(() => FilterAsync(status)));
        // Like the row filter, it waits for the page of rows being loaded.
        b.AddAttribute(738, "disabled", loading is not null);
        b.OpenElement(734, "strong");
        b.AddContent(735, value.ToString("N0"));
        b.CloseElement();
        b.OpenElement(736, "span");
        b.AddContent(737, text);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The class attribute is added only when a class is given.
    /// </summary>
    static void Cell(RenderTreeBuilder b, string? css, string? text)
    {
        b.OpenElement(740, "td");
        if (css is not null) b.AddAttribute(741, "class", css);
        b.AddContent(742, text);
        b.CloseElement();
    }

    /// <summary>
    /// A labelled text input bound two ways through the given setter, and limited to 300
    /// characters.
    /// </summary>
    void TextBox(RenderTreeBuilder b, string label, string value, Action<string?> set)
    {
        b.OpenElement(750, "label");
        b.AddAttribute(751, "class", "upl-field");
        b.OpenElement(752, "span");
        b.AddContent(753, label);
        b.CloseElement();
        b.OpenElement(754, "input");
        b.AddAttribute(755, "class", "upl-input");
        b.AddAttribute(756, "maxlength", "300");
        b.AddAttribute(757, "value", BindConverter.FormatValue(value));
        b.AddAttribute(758, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// One term and value pair of the import summary.
    /// </summary>
    static void Summary(RenderTreeBuilder b, string term, string? value)
    {
        b.OpenElement(760, "div");
        b.OpenElement(761, "dt");
        b.AddContent(762, term);
        b.CloseElement();
        b.OpenElement(763, "dd");
        b.AddContent(764, value);
        b.CloseElement();
        b.CloseElement();
    }

    // -------------------------------------------------------------- flow

    /// <summary>
    /// Shows where the work stands while the file is being read, and fetches
    /// what the server reports between checks so a long check is not a blank
    /// screen.
    /// </summary>
    async Task<T> FollowAsync<T>(string title, Func<string, Task<T>> work)
    {
        // A fresh state for each task. Its LastSequence lets each poll ask only for what came
        // after the last event it received.
        var state = new LiveState { Title = title };
        // A 32-digit hex operation id is given to the work, so progress can be asked for by the
        // same id.
        var operation = Guid.NewGuid().ToString("N");
        live = state;
        busy = true;
        error = null;
        StateHasChanged();
        try
        {
            var task = work(operation);
            while (!task.IsCompleted && !disposed)
            {
                // Waits at most 600 ms before polling again, or less if the work finishes first.
                await Task.WhenAny(task, Task.Delay(600));
                var p = await Client.BiProgressAsync(operation, state.LastSequence);
                if (p is not null) state.Apply(p);
                StateHasChanged();
            }
            var result = await task;
            // One last poll after the work ends picks up the events sent at the very end.
            var final = await Client.BiProgressAsync(operation, state.LastSequence);
            if (final is not null) state.Apply(final);
            // Kept only when the work succeeded. On failure the exception passes through and the
            // earlier lastLive remains.
            lastLive = state;
            return result;
        }
        finally
        {
            // Runs on success and on failure, so the live view never stays on screen and busy is
            // always released.
            live = null;
            busy = false;
        }
    }

    /// <summary>
    /// Sends the picked file for detection and prepares the sheet and format choice.
    /// </summary>
    async Task PickedAsync(UploadSourceFile picked)
    {
        if (busy) return;
        busy = true;
        error = null;
        file = picked;
        var answer = await LoadingAsync("Looking at your file", Client.BiDetectAsync(picked.Name, picked.Content));
        busy = false;

        // Both no answer and a workbook with no sheets end here. The server's message is used if
        // there is one, and file is cleared so the picker returns.
        if (answer.Value is not { Sheets.Count: > 0 } found)
        {
            error = answer.Error ?? "The file has no sheet with data.";
            file = null;
            return;
        }
        detection = found;
        // A new workbook starts with no sheets loaded.
        loadedSheets.Clear();
        // The first sheet with rows is preferred; if none has rows, the first sheet is chosen and
        // the start button stays disabled.
        Choose(found.Sheets.FirstOrDefault(s => s.Rows > 0) ?? found.Sheets[0]);
        // These come after Choose, which would otherwise overwrite the file's own format and type
        // with the sheet's detection.
        if (picked.Format is not null) format = picked.Format;
        if (picked.DefaultType is not null) defaultType = picked.DefaultType;
    }

    /// <summary>
    /// Choosing a sheet adopts its detected format and default type, replacing any choice made for
    /// the previous sheet.
    /// </summary>
    void Choose(BiSheet s)
    {
        sheet = s;
        format = s.Format;
        defaultType = s.DefaultType ?? "";
    }

    /// <summary>
    /// Picking the current format keeps the chosen type. Switching clears it, because type codes
    /// belong to one format's list.
    /// </summary>
    void SetFormat(string f)
    {
        if (format == f) return;
        format = f;
        defaultType = "";
    }

    /// <summary>
    /// Returns to the start card with the same file and detection, with the next sheet already
    /// chosen, so that sheet can be read as a new upload.
    /// </summary>
    async Task TakeSheetAsync(BiSheet next)
    {
        done = null;
        review = null;
        Choose(next);
        await OnStep.InvokeAsync(3);
    }

    /// <summary>
    /// Replaces the field list for the given format, with an empty list if there is no value. error
    /// is set only when the answer is not Ok.
    /// </summary>
    async Task LoadFieldsAsync(string f)
    {
        var answer = await LoadingAsync("Getting ready", Client.BiFieldsAsync(f));
        fields = answer.Value ?? [];
        if (!answer.Ok) error = answer.Error;
    }

    async Task StartAsync()
    {
        if (file is null || sheet is null || busy) return;
        // Busy while the fields load, so a second click cannot start a second upload; an earlier
        // failure's message is cleared, so only this load's failure stops the work.
        busy = true;
        error = null;
        await LoadFieldsAsync(format);
        busy = false;
        // Stops when loading the fields failed; the cleared error above means only this load's
        // failure counts.
        if (error is not null) return;

        // FollowAsync takes busy over from here. file and sheet were checked for null at the top,
        // so the closure can use them.
        var answer = await FollowAsync("Reading and checking your file", op =>
            Client.BiStartAsync(file.Name, file.Content, format, sheet.Name, defaultType, op, Year));

        if (answer.Value is not { } found)
        {
            error = answer.Error;
            return;
        }
        // A new upload always opens on column matching.
        await OpenAsync(found, "match");
    }

    /// <summary>
    /// Takes a review as the current one and resets every working copy to it. The row filter starts
    /// on errors when there are any.
    /// </summary>
    async Task OpenAsync(BiReview found, string show)
    {
        review = found;
        pending.Clear();
        pendingFixed.Clear();
        pendingType = found.DefaultType ?? "";
        pendingDate = found.DateOrder;
        fixField = fixFrom = fixTo = "";
        filter = found.Errors > 0 ? "Error" : "";
        await ShowAsync(show);
    }

    /// <summary>
    /// Switches the view and reports its step: 4 for match, 5 for check, and 6 for anything else.
    /// Entering the check view loads page 1 of the rows.
    /// </summary>
    async Task ShowAsync(string show)
    {
        view = show;
        await OnStep.InvokeAsync(show == "match" ? 4 : show == "check" ? 5 : 6);
        if (show == "check") await LoadRowsAsync(1);
    }

    async Task FilterAsync(string status)
    {
        filter = status;
        await LoadRowsAsync(1);
    }

    /// <summary>
    /// Loads a page with the current filter. On failure the error is set and the page already shown
    /// stays.
    /// </summary>
    async Task LoadRowsAsync(int page)
    {
        if (review is null) return;
        var answer = await LoadingAsync("Loading rows", Client.BiRowsAsync(review.BatchId, filter, page));
        if (answer.Value is { } got) rows = got;
        else error = answer.Error;
    }

    /// <summary>
    /// Sends one change to the server's batch while following its progress. It returns true only
    /// when an updated review comes back. The working copies are then reset to that review, and in
    /// the check view the rows are reloaded from page 1 so they match it.
    /// </summary>
    async Task<bool> ChangeAsync(string title, object change)
    {
        if (busy || review is null) return false;
        var answer = await FollowAsync(title, op => Client.BiChangeAsync(review.BatchId, change, op));
        if (answer.Value is not { } updated)
        {
            error = answer.Error;
            return false;
        }
        review = updated;
        pending.Clear();
        pendingFixed.Clear();
        pendingType = updated.DefaultType ?? "";
        pendingDate = updated.DateOrder;
        if (view == "check") await LoadRowsAsync(1);
        return true;
    }

    /// <summary>
    /// The column edits and fixed values are always sent, even when empty. The type and date order
    /// are sent only when changed; for example, pendingDate "MDY" against a review order of "DMY"
    /// sends defaultDate "MDY", and an unchanged order sends null.
    /// </summary>
    Task ApplyMatchAsync() => ChangeAsync("Checking again with your columns",
        new
        {
            columns = pending.ToDictionary(p => p.Key, p => p.Value),
            defaultType = pendingType == (review!.DefaultType ?? "") ? null : pendingType,
            defaultDate = pendingDate == review.DateOrder ? null : pendingDate,
            defaults = pendingFixed.ToDictionary(p => p.Key, p => p.Value),
            remember
        });

    /// <summary>
    /// Maps each spelling other than the suggested one onto it. Spellings "Acme Ltd", "ACME LTD"
    /// and "Acme Ltd." with "Acme Ltd" suggested give two merge entries.
    /// </summary>
    Task MergeAsync(BiSame same) => ChangeAsync("Joining the spellings",
        new
        {
            merge = same.Spellings.Where(s => s != same.Suggested)
                .Select(s => new { field = same.Field, from = s, to = same.Suggested }).ToArray(),
            remember
        });

    /// <summary>
    /// A field and the value to find are needed for both actions, and a replacement only for a
    /// change. Values are trimmed before checking and before sending. Leaving rows out is sent as a
    /// fix with an empty target; a change is sent as a merge.
    /// </summary>
    async Task FixAsync(bool skip)
    {
        if (fixField.Length == 0 || fixFrom.Trim().Length == 0 || (!skip && fixTo.Trim().Length == 0))
        {
            error = skip ? "Choose the field and type the value to leave out." : "Choose the field and type both values.";
            return;
        }
        object change = skip
            ? new { fix = new[] { new { field = fixField, from = fixFrom.Trim(), to = "" } }, remember }
            : new { merge = new[] { new { field = fixField, from = fixFrom.Trim(), to = fixTo.Trim() } }, remember };
        if (await ChangeAsync("Checking again with your correction", change))
        {
            // Only the values are cleared after success; the chosen field stays for the next
            // correction.
            fixFrom = fixTo = "";
        }
    }

    /// <summary>
    /// Imports the reviewed batch. The batch id is read before the await. On success the sheet is
    /// recorded as loaded, the parent moves to step 7 and is told the data changed. review stays
    /// set so an undo can find its sheet.
    /// </summary>
    async Task CommitAsync()
    {
        if (busy || review is null) return;
        var batch = review.BatchId;
        var answer = await FollowAsync("Importing into Business Insights", op => Client.BiCommitAsync(batch, replacePeriod, op));
        if (answer.Value is not { } imported)
        {
            error = answer.Error;
            return;
        }
        done = imported;
        undone = false;
        loadedSheets.Add(review.Sheet);
        await OnStep.InvokeAsync(7);
        await OnDataChanged.InvokeAsync();
    }

    /// <summary>
    /// Removes the imported batch from the reports. The sheet is taken off the loaded list, so
    /// NextSheet can offer it again, and the parent is told to reload.
    /// </summary>
    async Task UndoAsync()
    {
        if (busy || done is null) return;
        busy = true;
        var answer = await LoadingAsync("Removing the rows from the reports", Client.BiUndoAsync(done.BatchId));
        busy = false;
        if (!answer.Ok)
        {
            error = answer.Error;
            return;
        }
        undone = true;
        if (review is not null) loadedSheets.Remove(review.Sheet);
        await OnDataChanged.InvokeAsync();
    }

    /// <summary>
    /// Throws away an upload that is still being reviewed, using the same server call as undo, then
    /// starts over.
    /// </summary>
    async Task DiscardAsync()
    {
        if (busy || review is null) return;
        busy = true;
        var answer = await LoadingAsync("Discarding the upload", Client.BiUndoAsync(review.BatchId));
        busy = false;
        if (!answer.Ok)
        {
            error = answer.Error;
            return;
        }
        await Reset();
    }

    /// <summary>
    /// Returns to an empty start card and step 3. format, defaultType, fields and any error text
    /// are left as they are; picking a file sets the first two again.
    /// </summary>
    async Task Reset()
    {
        file = null;
        detection = null;
        sheet = null;
        review = null;
        rows = null;
        done = null;
        lastLive = null;
        replacePeriod = false;
        view = "match";
        loadedSheets.Clear();
        await OnStep.InvokeAsync(3);
    }

    /// <summary>
    /// Asks the host to download the sample for the given format under a matching file name. A
    /// false result shows an error.
    /// </summary>
    async Task TemplateAsync(string f)
    {
        if (!await Host.DownloadAsync("api/bi/import/template?format=" + f,
            f == "B" ? "Insights_AccountData.csv" : "Insights_BusinessData.csv"))
        {
            error = "The sample could not be downloaded.";
        }
    }

    /// <summary>
    /// Opens a long upload that is already on the server being checked.  Used
    /// after a reload, when the Import area has to stand where it was rather
    /// than begin again with nothing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The start step is reported first, so a fresh component and a resumed one both begin from
        // the same place.
        await OnStep.InvokeAsync(3);
        if (ResumeBatch is not { } batch) return;

        busy = true;
        var answer = await LoadingAsync("Opening the upload and checking its rows again", Client.BiReviewAsync(batch));
        busy = false;
        // Only an upload still in "Review" status can be resumed; anything else shows the server's
        // message or a default one.
        if (answer.Value is not { Status: "Review" } found)
        {
            error = answer.Error ?? "That upload is no longer being checked.";
            return;
        }

        // The fields must match the batch's own format before the review opens. The view is the
        // matching card if required fields are still missing, and the check card otherwise.
        await LoadFieldsAsync(found.Format);
        await OpenAsync(found, found.Missing.Count > 0 ? "match" : "check");
    }

    /// <summary>
    /// Only raises the flag that ends the polling loops; calls already sent to the server are not
    /// cancelled.
    /// </summary>
    public void Dispose() => disposed = true;
}
