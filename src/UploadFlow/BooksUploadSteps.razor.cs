/*
 * Runs the books import journey as a Blazor component that builds its own render tree. A picked
 * file goes to the server, which returns a plan of sheets with matched columns; the user adjusts
 * layouts, fixed values and column matches, and each round of edits is stored in choices or
 * pending and sent back through PrepareAsync for a fresh plan. A dry-run job then checks
 * everything, and its result and the settings it ran with decide whether a second job, with dryRun
 * false, may commit. Long calls go through WaitAsync or RunJobAsync, which set live and busy so
 * BuildRenderTree shows only the progress view and the action buttons are disabled. The page is
 * told the current step through OnStep: 3 at start and after a reset, 4 for matching, 5 for the
 * check, 6 for the import screen and 7 once committed.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace UploadFlow;


/// <summary>
/// IDisposable is used only to raise a flag that the polling loops in WaitAsync and RunJobAsync
/// read before each wait, so they stop redrawing a component that is gone.
/// </summary>
public class BooksUploadSteps : ComponentBase, IDisposable
{
    /// <summary>
    /// Gives the results link on the done screen and the optional migration link on the start
    /// screen, and is passed on to the file picker.
    /// </summary>
    [Parameter] [EditorRequired] public IUploadHost Host { get; set; } = default!;
    /// <summary>
    /// Every server call goes through this client: the section list, preparing a plan, starting,
    /// polling and cancelling a job.
    /// </summary>
    [Parameter] [EditorRequired] public UploadClient Client { get; set; } = default!;
    /// <summary>
    /// Its Id is written into every package as financialYearId, and its YearName is shown on the
    /// ready screen.
    /// </summary>
    [Parameter] [EditorRequired] public YearChoice Year { get; set; } = default!;

    /// <summary>The company the books belong to, named on the import summary and when the import is done.</summary>
    [Parameter] public string CompanyName { get; set; } = "";

    /// <summary>Tells the page which numbered step is showing.</summary>
    [Parameter] public EventCallback<int> OnStep { get; set; }

    /// <summary>
    /// Shown as a dismissable alert above whatever screen follows, the progress view included;
    /// WaitAsync and RunJobAsync clear it when they start, and Dismiss clears it on request.
    /// </summary>
    private string? error;
    /// <summary>
    /// True while WaitAsync or RunJobAsync runs; PickedAsync, CheckAsync and ImportAsync return at
    /// once when it is set, and most buttons are disabled by it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set by Dispose and read by both waiting loops before each delay.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Set when a cancel request is sent; it stays true until the next RunJobAsync starts or the
    /// request fails, and keeps the cancel button disabled with its "Cancelling…" label meanwhile.
    /// </summary>
    private bool cancelling;
    /// <summary>
    /// The confirmation tick on the ready screen; ToImportAsync resets it on each entry, and
    /// ImportAsync refuses to run without it.
    /// </summary>
    private bool sure;

    /// <summary>What is shown while something is running.</summary>
    private LiveState? live;

    /// <summary>
    /// The job being polled. RunJobAsync sets it and clears it in its finally, so CancelAsync and
    /// LiveActions can act on it only while a run is under way.
    /// </summary>
    private Job? job;

    /// <summary>
    /// Kept after the pick so PrepareAsync can send the same name and content again after each
    /// change; null before a pick and after Reset.
    /// </summary>
    private UploadSourceFile? file;
    /// <summary>
    /// The latest plan from the server; while it is null, and nothing else takes priority, the
    /// start screen is drawn.
    /// </summary>
    private BooksPlan? plan;
    /// <summary>
    /// Loaded once at start; stays empty until the answer arrives or when the server sends no list,
    /// and the start screen uses its emptiness to show a spinner.
    /// </summary>
    private List<BooksSection> sections = [];

    /// <summary>The sheet being looked at.</summary>
    private string? current;

    /// <summary>"match", "check" or "import".</summary>
    private string view = "match";

    /// <summary>One chosen layout per sheet, keyed by its exact name.</summary>
    private readonly Dictionary<string, BooksChoice> choices = new(StringComparer.Ordinal);

    /// <summary>Columns the user has still to confirm, one set per sheet, kept even when the other sheet is being looked at.</summary>
    private readonly Dictionary<string, Dictionary<int, string>> pending = new(StringComparer.Ordinal);

    /// <summary>
    /// Sent as duplicateMode; the select offers only Update and Skip.
    /// </summary>
    private string duplicateMode = "Update";
    /// <summary>
    /// Sent as missingItemPolicy; the select offers only AutoCreate and Reject.
    /// </summary>
    private string missingItems = "AutoCreate";
    /// <summary>
    /// Set by SetFixed and cleared by PrepareAsync and Reset; while true, HasChanges is true and
    /// the matching screen offers Apply in place of Check.
    /// </summary>
    private bool fixedChanged;

    /// <summary>What the books answered to the current settings.</summary>
    private JobResult? checkedResult;

    /// <summary>The settings the check was run with. Changing any of them makes the check old.</summary>
    private string checkedWith = "";

    /// <summary>
    /// The result of a committed import; once set, the done screen is drawn in place of every
    /// screen except the alert and the progress view.
    /// </summary>
    private JobResult? imported;

    /// <summary>
    /// Reports step 3 before the section list is requested, so the page shows the step while the
    /// list loads.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await OnStep.InvokeAsync(3);

        var answer = await Client.BooksSectionsAsync();
        // Keeps whatever value the answer carries even if it also reports a failure; a null value
        // becomes an empty list so later lookups need no null checks.
        sections = answer.Value ?? [];
        // With an error set and no sections, the start screen drops its "Getting ready" spinner.
        if (!answer.Ok) error = answer.Error;
    }

    /// <summary>
    /// Draws one screen by priority: the error alert on top, then either the progress view, the
    /// done screen, the start screen, the matching screen, or the check or ready card. Sequence
    /// numbers are fixed per call site and each helper uses its own range, so the renderer can
    /// match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (error is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "upl-alert bad");
            builder.AddAttribute(2, "role", "alert");
            builder.OpenElement(3, "span");
            builder.AddContent(4, error);
            builder.CloseElement();
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "upl-x");
            builder.AddAttribute(8, "aria-label", "Dismiss");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
            builder.AddMarkupContent(10, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }

        // While a long call runs the progress component replaces every other screen; LiveActions
        // goes in as its child content so a running job can be cancelled from there.
        if (live is not null)
        {
            builder.OpenComponent<UploadLive>(11);
            builder.AddComponentParameter(12, "State", live);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)LiveActions);
            builder.CloseComponent();
            return;
        }

        // Checked before plan, so after a committed import the done screen stays until Reset
        // clears imported.
        if (imported is not null)
        {
            RenderDone(builder, imported);
            return;
        }

        if (plan is null)
        {
            RenderStart(builder);
            return;
        }

        if (view == "match")
        {
            RenderMatch(builder, plan);
            return;
        }

        // The check and ready cards need a check result; CheckAsync and ImportAsync set
        // checkedResult before they switch the view away from match.
        if (checkedResult is not null)
        {
            builder.OpenElement(247, "section");
            builder.AddAttribute(248, "class", "upl-card");
            // Any view other than match and check, in practice "import", draws the ready screen.
            if (view == "check") RenderCheck(builder, plan, checkedResult);
            else RenderReady(builder, plan);
            builder.CloseElement();
        }
    }


    /// <summary>
    /// Falls back to the first sheet when current is null or names a sheet the plan no longer has;
    /// null only with no plan or a plan without sheets.
    /// </summary>
    private BooksSheet? Sheet =>
        plan?.Sheets.FirstOrDefault(s => s.Name == current) ?? plan?.Sheets.FirstOrDefault();

    /// <summary>
    /// A null key, or a key not in the loaded sections, gives null.
    /// </summary>
    private BooksSection? SectionOf(string? key) =>
        sections.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Creates and stores an empty set on first use, so every call for a sheet returns the same
    /// dictionary: the one handed to ColumnMatcher and later read by Source and ApplyAsync.
    /// </summary>
    private Dictionary<int, string> PendingOf(string name) =>
        pending.TryGetValue(name, out var values) ? values : pending[name] = [];


    /// <summary>
    /// An edited fixed value, or at least one pending column on any sheet, counts; the matching
    /// screen then offers only Apply, so the check runs only on a plan that already holds these
    /// edits.
    /// </summary>
    private bool HasChanges => fixedChanged || pending.Values.Any(p => p.Count > 0);

    /// <summary>Ready to run the check: something to save, a section chosen, and every required column matched.</summary>
    private bool CanCheck =>
        plan is { Records: > 0 } && plan.Records <= plan.MaxRecords &&
        plan.Sheets.All(s => s.Section is null || s.Missing.Count == 0);

    /// <summary>The check passed with the current settings and nothing changed since.</summary>
    private bool CheckPassed =>
        checkedResult is { Success: true, ErrorCount: 0 } && checkedWith == Settings;

    /// <summary>Everything that can change what the books do with the records.</summary>
    private string Settings => $"{duplicateMode}|{missingItems}";

    /// <summary>Which of the detected columns holds a required field, in the user's words.</summary>
    private string? Source(BooksSheet s, string field)
    {
        // A pending choice for a column overrides the field the server matched it to, and a column
        // with neither compares as empty. Example: column 2, headed "Code", was matched to Name
        // but pending maps 2 to Code; asking for Code returns "Code" and asking for Name no longer
        // finds it. The first matching column's header wins; no match gives null.
        var changes = PendingOf(s.Name);
        return s.Columns.FirstOrDefault(c => (changes.GetValueOrDefault(c.Index) ?? c.Field ?? "") == field)?.Header;
    }

    /// <summary>
    /// Copies each plan column into the shape ColumnMatcher takes, field for field, as a new list
    /// on every render.
    /// </summary>
    private static IReadOnlyList<ColumnMatcher.Column> ColumnsOf(BooksSheet s) =>
        s.Columns.Select(c => new ColumnMatcher.Column(
            c.Index, c.Header, c.Samples, c.Field, c.Confidence, c.Reason, c.Suggested)).ToList();

    /// <summary>
    /// Each column of the section becomes one option, tagged with the section's title.
    /// </summary>
    private static IReadOnlyList<ColumnMatcher.Option> OptionsOf(BooksSection s) =>
        s.Columns.Select(c => new ColumnMatcher.Option(
            c.Name, c.Label, s.Title, c.Meaning, c.Example, c.Required)).ToList();

    /// <summary>Fields with a fixed set of allowed values, matching what the books accept.</summary>
    private static string[]? FixedChoices(string? section, string column) => (section, column) switch
    {
        ("accounts", "RowType") => ["Ledger", "Group"],
        ("parties", "Type") => ["Customer", "Vendor"],
        ("bills", "Type") => ["Sales", "Purchase"],
        ("vouchers", "Type") => ["Receipt", "Payment", "Journal", "Contra", "Sales", "Purchase", "CreditNote", "DebitNote"],
        _ => null
    };

    /// <summary>
    /// Creates a choice holding only the sheet name on first use and stores it; callers set Section
    /// themselves where needed.
    /// </summary>
    private BooksChoice ChoiceOf(BooksSheet s) =>
        choices.TryGetValue(s.Name, out var c) ? c : choices[s.Name] = new BooksChoice { Sheet = s.Name };

    /// <summary>
    /// Prefers a value set in this session, then the value the plan reports for the sheet, else the
    /// empty string, which selects the "(from a column)" option.
    /// </summary>
    private string FixedValue(BooksSheet s, string name) =>
        choices.TryGetValue(s.Name, out var c) && c.Fixed.TryGetValue(name, out var value)
            ? value : s.Fixed.GetValueOrDefault(name) ?? "";

    private void SetFixed(BooksSheet s, string name, string? value)
    {
        // The choice takes the sheet's current section if it has none yet, so it is sent with the
        // same layout as the fixed value.
        var c = ChoiceOf(s);
        c.Section ??= s.Section;
        // Blank or whitespace input is stored as the empty string, the same value the "(from a
        // column)" option carries.
        c.Fixed[name] = value?.Trim() ?? "";
        fixedChanged = true;
    }


    /// <summary>
    /// Only clears the message; the screen underneath is left as it was.
    /// </summary>
    private void Dismiss()
    {
        error = null;
    }

    /// <summary>Work that can take minutes is shown the same way in every journey.</summary>
    private async Task<T> WaitAsync<T>(string title, string stage, Task<T> task)
    {
        // Switches to the progress view and locks the buttons before the first redraw.
        live = new LiveState { Title = title, Stage = stage };
        busy = true;
        error = null;
        try
        {
            StateHasChanged();
            // Redraws at least once a second while the task runs; once the component is disposed
            // the loop stops but the task is still awaited.
            while (!task.IsCompleted && !disposed)
            {
                await Task.WhenAny(task, Task.Delay(1000));
                StateHasChanged();
            }
            // Returns the task's result or rethrows its failure; either way the finally clears the
            // progress view and unlocks the buttons.
            return await task;
        }
        finally
        {
            live = null;
            busy = false;
        }
    }

    /// <summary>Reads the file and makes the first matching pass.</summary>
    private async Task PickedAsync(UploadSourceFile picked)
    {
        // Ignored while another call runs. Clearing choices makes the first pass on a new file
        // start from the server's own guesses only.
        if (busy) return;
        file = picked;
        choices.Clear();
        await PrepareAsync("Reading your file");
    }

    /// <summary>
    /// Builds the plan, matching any columns the user has already confirmed so a second pass
    /// starts from their answers rather than from the guesses again.
    /// </summary>
    private async Task PrepareAsync(string title)
    {
        // Sends the whole file again, with every stored choice, on each pass. The file must
        // already be set; PickedAsync sets it before the first call and every later call comes
        // from a screen that needs a plan, which exists only after a pick.
        var answer = await WaitAsync(title, "Finding sheets and matching columns",
            Client.BooksPrepareAsync(file!.Name, file.Content, choices.Values));
        var prepared = answer.Value;
        // On failure the old plan, pending edits and check result stay as they were and only the
        // error is shown.
        if (prepared is null)
        {
            error = answer.Error;
            return;
        }

        plan = prepared;
        // Pending edits are dropped because ApplyAsync has already copied them into choices, and
        // the check result is dropped because it belonged to the old plan, which also makes
        // CheckPassed false.
        pending.Clear();
        fixedChanged = false;
        checkedResult = null;
        // Keep the sheet being looked at if it still exists; otherwise take the first sheet with a
        // section, or else the first sheet, or none when the plan has no sheets.
        if (prepared.Sheets.All(s => s.Name != current))
            current = (prepared.Sheets.FirstOrDefault(s => s.Section is not null) ?? prepared.Sheets.FirstOrDefault())?.Name;
        // Every successful prepare lands on the matching screen and reports step 4.
        await ShowAsync("match");
    }

    /// <summary>Changing the layout is the only way a section is ever taken away from a sheet.</summary>
    private async Task SetSectionAsync(BooksSheet s, string? section)
    {
        // Replaces the whole choice, dropping any column matches or fixed values chosen for this
        // sheet under its old layout. The "leave it out" option sends an empty string, and a null
        // value is stored as an empty string too.
        choices[s.Name] = new BooksChoice { Sheet = s.Name, Section = section ?? "" };
        await PrepareAsync("Matching the columns again");
    }

    /// <summary>Uses what was confirmed on the columns screen, on one sheet or several.</summary>
    private async Task ApplyAsync()
    {
        // Only sheets with pending edits gain or change a choice. Each edit replaces the field for
        // that column index; for example pending {3: "Amount"} on sheet "Sales" sets
        // choices["Sales"].Columns[3] to "Amount". Fixed values set through SetFixed already sit
        // in choices and go out with the same prepare call.
        foreach (var s in plan!.Sheets)
        {
            var changes = PendingOf(s.Name);
            if (changes.Count == 0) continue;
            var c = ChoiceOf(s);
            // A sheet without a stored section keeps the one the plan gave it.
            c.Section ??= s.Section;
            foreach (var (column, field) in changes) c.Columns[column] = field;
        }
        await PrepareAsync("Applying your changes");
    }

    /// <summary>
    /// Maps the view to a step: match is 4, check is 5, anything else 6.
    /// </summary>
    private async Task ShowAsync(string show)
    {
        view = show;
        await OnStep.InvokeAsync(show == "match" ? 4 : show == "check" ? 5 : 6);
    }

    private async Task BackToMatchAsync() => await ShowAsync("match");

    /// <summary>
    /// Clears the tick on every entry, so one given before going back to the check does not carry
    /// over.
    /// </summary>
    private async Task ToImportAsync()
    {
        sure = false;
        await ShowAsync("import");
    }

    /// <summary>The whole workbook with the chosen layouts, with <c>dryRun</c> set.</summary>
    private JsonObject Package(bool dryRun)
    {
        // Parsing the package's JSON text gives a separate copy, so setting the four fields below
        // leaves plan.Package unchanged; each field replaces any value of the same name in the
        // copy.
        var package = (JsonObject)JsonNode.Parse(plan!.Package.ToJsonString())!;
        package["dryRun"] = dryRun;
        package["financialYearId"] = Year.Id;
        package["duplicateMode"] = duplicateMode;
        package["missingItemPolicy"] = missingItems;
        return package;
    }

    /// <summary>
    /// Sends the job and waits for it, showing what the books answer while it works.
    /// A poll that gets no answer is tried again; only after more than twenty misses
    /// in a row does the wait end.
    /// </summary>
    private async Task<Job?> RunJobAsync(string title, bool dryRun)
    {
        // Runs its own progress state, not WaitAsync, because the stage shown changes with each
        // poll.
        busy = true;
        error = null;
        cancelling = false;
        var state = new LiveState { Title = title, Stage = "Sending the records" };
        live = state;
        StateHasChanged();

        try
        {
            // The package is built now, so it holds the settings as they are when the run starts.
            var started = await Client.StartJobAsync(Package(dryRun));
            job = started.Value;
            if (job is null)
            {
                error = started.Error;
                return null;
            }

            // Counts polls in a row that brought no job back; any answer resets it. With a 900 ms
            // pause per round, the 21st miss in a row, at least about 19 seconds of silence, ends
            // the wait with a message.
            var lost = 0;
            while (job.Running && !disposed)
            {
                // The progress state is refreshed from the latest reading before each pause.
                state.Apply(job);
                StateHasChanged();
                await Task.Delay(900);

                var seen = (await Client.JobAsync(job.Id)).Value;
                if (seen is not null)
                {
                    job = seen;
                    lost = 0;
                }
                else if (++lost > 20)
                {
                    error = "The connection to the server was lost. The import continues there; " +
                            "check the data before sending it again.";
                    return null;
                }
            }
            // Null here means the loop ended because the component was disposed while the job
            // still ran.
            return job.Running ? null : job;
        }
        finally
        {
            live = null;
            // Clearing job hides the cancel button and makes CancelAsync do nothing once the run
            // is over.
            job = null;
            busy = false;
        }
    }

    /// <summary>Runs the real importer's checks over everything without saving anything.</summary>
    private async Task CheckAsync()
    {
        // Settings is captured before the run and stored with the result, so CheckPassed later
        // compares against the settings this check actually used.
        if (busy) return;
        var settings = Settings;
        var finished = await RunJobAsync("Trying your data against the books (nothing is saved)", dryRun: true);
        // A null from RunJobAsync means the error is already set or the component is gone.
        if (finished is null) return;

        if (finished.Result is not { } result)
        {
            error = finished.Error ?? "The check could not finish.";
            return;
        }

        // Stored even when the check found errors; the check screen then shows the problems and
        // keeps Continue disabled.
        checkedResult = result;
        checkedWith = settings;
        await ShowAsync("check");
    }

    private async Task ImportAsync()
    {
        // Repeats in code what the button does not test: the import needs a passed check under the
        // current settings as well as the tick, and no other run in progress.
        if (busy || !CheckPassed || !sure) return;
        var finished = await RunJobAsync("Importing into your books", dryRun: false);
        if (finished is null) return;

        // Only a committed result counts as done; it opens the done screen and reports step 7.
        if (finished.Result is { Committed: true } result)
        {
            imported = result;
            await OnStep.InvokeAsync(7);
        }
        else if (finished.Result is { } partial)
        {
            checkedResult = partial;
            await ShowAsync("check");
        }
        else error = finished.Error ?? "The import did not finish. Nothing was saved.";
    }

    /// <summary>Signals the job; the run that polls it sees the request at the next check.</summary>
    private async Task CancelAsync()
    {
        // Only works while a polled job is still running. On success cancelling stays set, keeping
        // the button disabled; on failure it is cleared so the user can try again.
        if (job is not { Running: true } running) return;
        cancelling = true;
        var answer = await Client.CancelJobAsync(running.Id);
        if (!answer.Ok) { error = answer.Error; cancelling = false; }
    }

    /// <summary>
    /// Clearing plan and imported brings back the start screen. The loaded sections, the two
    /// setting selects and any error are kept.
    /// </summary>
    private async Task Reset()
    {
        plan = null;
        file = null;
        current = null;
        checkedResult = imported = null;
        choices.Clear();
        pending.Clear();
        fixedChanged = false;
        view = "match";
        await OnStep.InvokeAsync(3);
    }

    /// <summary>The cancel button shown under the running job.</summary>
    private void LiveActions(RenderTreeBuilder builder)
    {
        // Draws nothing when no job is running, for example during a prepare shown through
        // WaitAsync.
        if (job is not { Running: true }) return;
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "upl-actions");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "class", "upl-btn danger");
        builder.AddAttribute(19, "disabled", cancelling);
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddContent(21, cancelling ? "Cancelling…" : "Cancel (nothing is saved)");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Without a summary from the result, the plan's record count is shown in its place.
    /// </summary>
    private void RenderDone(RenderTreeBuilder builder, JobResult result)
    {
        builder.OpenElement(22, "section");
        builder.AddAttribute(23, "class", "upl-card upl-done");
        builder.AddMarkupContent(24, "<div class=\"upl-done-mark\" aria-hidden=\"true\">✓</div>\n");
        builder.OpenElement(25, "h3");
        builder.AddContent(26, "Imported into the books of ");
        builder.AddContent(27, CompanyName);
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");
        builder.OpenElement(29, "p");
        builder.AddAttribute(30, "class", "upl-muted");
        builder.AddContent(31, result.Summary ?? $"{plan!.Records:N0} records saved.");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");
        builder.AddContent(33, SectionTable(result));
        builder.AddMarkupContent(34, "\n");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "upl-actions center");
        var results = Host.ResultsHref("books");
        // The host may give no results link, and then only the "Upload another file" button is
        // drawn.
        if (results is not null)
        {
            builder.OpenElement(37, "a");
            builder.AddAttribute(38, "class", "upl-btn primary");
            builder.AddAttribute(39, "href", results);
            builder.AddContent(40, "Open the books");
            builder.CloseElement();
        }
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "type", "button");
        builder.AddAttribute(43, "class", "upl-btn");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(45, "Upload another file");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderStart(RenderTreeBuilder builder)
    {
        builder.OpenElement(46, "section");
        builder.AddAttribute(47, "class", "upl-card");
        builder.AddMarkupContent(48, "<h3>Add your data</h3>\n");
        builder.AddMarkupContent(49, "<p class=\"upl-muted\">Accounts, parties, items, bills or vouchers. One file may hold several sheets. Nothing is saved until the check passes and you press Import.</p>");
        // Each section appears as a chip with its description as tooltip.
        if (sections.Count > 0)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "upl-chips");
            foreach (var s in sections)
            {
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "upl-chip");
                builder.AddAttribute(54, "title", s.Description);
                builder.AddContent(55, s.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // The spinner shows only while sections are still empty and no error has arrived.
        if (sections.Count == 0 && error is null)
            builder.AddMarkupContent(56, "<div class=\"upl-busy\" role=\"status\"><span class=\"upl-spin\" aria-hidden=\"true\"></span>Getting ready…</div>");

        builder.OpenComponent<UploadFilePicker>(57);
        builder.AddComponentParameter(58, "Host", Host);
        builder.AddComponentParameter(59, "OnPicked", EventCallback.Factory.Create<UploadSourceFile>(this, PickedAsync));
        // The picker is disabled while a call runs, matching the busy guard in PickedAsync.
        builder.AddComponentParameter(60, "Disabled", busy);
        builder.CloseComponent();

        var wizard = Host.MigrationWizardHref;
        // The migration link appears only when the host provides one.
        if (wizard is not null)
        {
            builder.OpenElement(61, "p");
            builder.AddAttribute(62, "class", "upl-small upl-muted");
            builder.AddContent(63, "Moving a whole system from Tally, Busy or similar? The ");
            builder.OpenElement(64, "a");
            builder.AddAttribute(65, "href", wizard);
            builder.AddContent(66, "migration wizard");
            builder.CloseElement();
            builder.AddContent(67, " reads it directly.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the plan's header, sheet tabs, the current sheet, the two setting selects, the record
    /// limit alert and the Apply or Check button.
    /// </summary>
    private void RenderMatch(RenderTreeBuilder builder, BooksPlan books)
    {
        builder.OpenElement(68, "section");
        builder.AddAttribute(69, "class", "upl-card");
        builder.OpenElement(70, "header");
        builder.AddAttribute(71, "class", "upl-head");
        builder.OpenElement(72, "div");
        builder.AddMarkupContent(73, "<h3>Match your sheets and columns</h3>\n");
        builder.OpenElement(74, "p");
        builder.AddAttribute(75, "class", "upl-muted");
        builder.AddContent(76, books.FileName);
        builder.AddMarkupContent(77, " · ");
        builder.AddContent(78, books.Records.ToString("N0"));
        builder.AddContent(79, " records will be sent");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Tabs appear only with more than one sheet; a single sheet is shown directly.
        if (books.Sheets.Count > 1)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "upl-cards");
            foreach (var s in books.Sheets)
            {
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "type", "button");
                builder.AddAttribute(84, "class", "upl-choice " + (s.Name == current ? "is-on" : ""));
                // Clicking a tab only changes current; nothing is sent to the server and pending
                // edits of other sheets are kept.
                builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => current = s.Name));
                builder.OpenElement(86, "strong");
                builder.AddContent(87, s.Name);
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n");
                builder.OpenElement(89, "small");
                builder.AddContent(90, s.Section is not null
                    ? $"{SectionOf(s.Section)?.Title} · {s.Rows:N0} records"
                    : "Left out");
                builder.CloseElement();
                // The missing count shows only for sheets that are used, since left-out sheets do
                // not block the check.
                if (s.Section is not null && s.Missing.Count > 0)
                {
                    builder.OpenElement(91, "small");
                    builder.AddAttribute(92, "class", "upl-bad-text");
                    builder.AddContent(93, s.Missing.Count);
                    builder.AddContent(94, " required missing");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        var sheet = Sheet;
        if (sheet is not null) RenderSheet(builder, books, sheet);

        builder.AddMarkupContent(187, "<h4 class=\"upl-sub\">When data is already there</h4>\n");
        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "upl-row");
        builder.OpenElement(190, "label");
        builder.AddAttribute(191, "class", "upl-field");
        builder.AddMarkupContent(192, "<span>A record that already exists</span>\n");
        builder.OpenElement(193, "select");
        builder.AddAttribute(194, "class", "upl-input");
        // The value and onchange pair with SetUpdatesAttributeName is two-way binding; a change
        // after a check makes Settings differ from checkedWith, so CheckPassed turns false.
        builder.AddAttribute(195, "value", BindConverter.FormatValue(duplicateMode));
        builder.AddAttribute(196, "onchange", EventCallback.Factory.CreateBinder(this, value => duplicateMode = value, duplicateMode));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(197, "option");
        builder.AddAttribute(198, "value", "Update");
        builder.AddContent(199, "Update it");
        builder.CloseElement();
        builder.OpenElement(200, "option");
        builder.AddAttribute(201, "value", "Skip");
        builder.AddContent(202, "Leave it as it is");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(203, "\n");
        builder.OpenElement(204, "label");
        builder.AddAttribute(205, "class", "upl-field");
        builder.AddMarkupContent(206, "<span>A bill line with an unknown item</span>\n");
        builder.OpenElement(207, "select");
        builder.AddAttribute(208, "class", "upl-input");
        builder.AddAttribute(209, "value", BindConverter.FormatValue(missingItems));
        builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, value => missingItems = value, missingItems));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(211, "option");
        builder.AddAttribute(212, "value", "AutoCreate");
        builder.AddContent(213, "Create the item");
        builder.CloseElement();
        builder.OpenElement(214, "option");
        builder.AddAttribute(215, "value", "Reject");
        builder.AddContent(216, "Treat as an error");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Over the limit, CanCheck is false and this alert explains why.
        if (books.Records > books.MaxRecords)
        {
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "upl-alert bad");
            builder.AddContent(219, "One import holds ");
            builder.AddContent(220, books.MaxRecords.ToString("N0"));
            builder.AddContent(221, " records; this file has ");
            builder.AddContent(222, books.Records.ToString("N0"));
            builder.AddContent(223, ". Split it, for example by month.");
            builder.CloseElement();
        }

        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "upl-actions");
        builder.OpenElement(226, "button");
        builder.AddAttribute(227, "type", "button");
        builder.AddAttribute(228, "class", "upl-btn");
        builder.AddAttribute(229, "disabled", busy);
        builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(231, "Choose another file");
        builder.CloseElement();
        // While edits are waiting, Apply replaces Check, so the check always runs against a plan
        // that holds them.
        if (HasChanges)
        {
            builder.OpenElement(232, "button");
            builder.AddAttribute(233, "type", "button");
            builder.AddAttribute(234, "class", "upl-btn primary");
            builder.AddAttribute(235, "disabled", busy);
            builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
            builder.AddContent(237, "Apply my changes");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "type", "button");
            builder.AddAttribute(240, "class", "upl-btn primary");
            builder.AddAttribute(241, "disabled", busy || !CanCheck);
            builder.AddAttribute(242, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            builder.AddContent(243, "Check with the books (nothing is saved)");
            builder.CloseElement();
        }
        builder.CloseElement();

        // The hint shows only when nothing waits to be applied, the check is blocked and the
        // record limit is not the cause, which has its own alert. Zero records gives the first
        // message; otherwise some used sheet still lacks a required column.
        if (!HasChanges && !CanCheck && books.Records <= books.MaxRecords)
        {
            builder.OpenElement(244, "p");
            builder.AddAttribute(245, "class", "upl-small upl-bad-text");
            builder.AddContent(246, books.Records == 0
                ? "Choose what at least one sheet holds."
                : "Fill the information marked “!” on every sheet that is used.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The layout, required fields, column matching and preview of the sheet being looked at.</summary>
    private void RenderSheet(RenderTreeBuilder builder, BooksPlan books, BooksSheet sheet)
    {
        // Null when the sheet is left out or its key is not among the loaded sections.
        var section = sheet.Section is null ? null : SectionOf(sheet.Section);

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "upl-row");
        builder.OpenElement(97, "label");
        builder.AddAttribute(98, "class", "upl-field");
        builder.OpenElement(99, "span");
        builder.AddContent(100, books.Sheets.Count > 1 ? "Sheet “" + sheet.Name + "” holds" : "This file holds");
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n");
        builder.OpenElement(102, "select");
        builder.AddAttribute(103, "class", "upl-input");
        // A sheet without a section selects the empty "leave it out" option.
        builder.AddAttribute(104, "value", sheet.Section ?? "");
        builder.AddAttribute(105, "disabled", busy);
        // Any change of layout runs a full prepare through SetSectionAsync.
        builder.AddAttribute(106, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetSectionAsync(sheet, e.Value?.ToString())));
        builder.OpenElement(107, "option");
        builder.AddAttribute(108, "value");
        builder.AddContent(109, "Nothing: leave it out");
        builder.CloseElement();
        foreach (var s in sections)
        {
            builder.OpenElement(110, "option");
            builder.AddAttribute(111, "value", s.Key);
            builder.AddContent(112, s.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n");
        builder.OpenElement(114, "p");
        builder.AddAttribute(115, "class", "upl-small upl-muted");
        builder.OpenElement(116, "span");
        // A confidence of 80 or more is shown as "Sure"; 79 or less as "Please check".
        builder.AddAttribute(117, "class", "upl-tag " + (sheet.Confidence >= 80 ? "ok" : "warn"));
        builder.AddContent(118, sheet.Confidence >= 80 ? "Sure" : "Please check");
        builder.CloseElement();
        builder.AddContent(119, " ");
        builder.AddContent(120, sheet.Reason);
        if (sheet.TotalLinesSkipped > 0)
        {
            builder.AddMarkupContent(121, " · ");
            builder.AddContent(122, sheet.TotalLinesSkipped);
            builder.AddContent(123, " total line(s) left out");
        }
        builder.CloseElement();
        builder.CloseElement();

        // For a left-out sheet only the layout selector and the reason are drawn.
        if (section is null) return;

        builder.OpenElement(124, "p");
        builder.AddAttribute(125, "class", "upl-small upl-muted");
        builder.AddContent(126, section.Description);
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "upl-checklist");
        builder.AddAttribute(130, "aria-label", "Required information");
        foreach (var need in section.Columns.Where(c => c.Required))
        {
            // A required field counts as found when a column is matched to it, pending edits
            // included, or when the plan has a fixed value for it, shown as always and the value
            // in quotes.
            var found = Source(sheet, need.Name) ??
                        (sheet.Fixed.TryGetValue(need.Name, out var always) ? "always “" + always + "”" : null);
            builder.OpenElement(131, "span");
            builder.AddAttribute(132, "class", "upl-need " + (found is null ? "bad" : "ok"));
            builder.AddAttribute(133, "title", need.Meaning);
            builder.OpenElement(134, "b");
            builder.AddAttribute(135, "aria-hidden", "true");
            builder.AddContent(136, found is null ? "!" : "✓");
            builder.CloseElement();
            builder.AddContent(137, need.Label);
            builder.OpenElement(138, "small");
            builder.AddContent(139, found ?? "needs a column");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Missing fields and fields that already have a fixed value can both take a selector, but
        // only where FixedChoices knows the allowed values for this section.
        var fixable = sheet.Missing.Concat(sheet.Fixed.Keys);
        if (fixable.Any(n => FixedChoices(sheet.Section, n) is not null))
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "upl-row");
            // Distinct keeps a field that is both missing and fixed from getting two selectors.
            foreach (var name in fixable.Distinct().Where(n => FixedChoices(sheet.Section, n) is not null))
            {
                // Falls back to the raw field name when the section has no column of that name.
                var info = section.Columns.FirstOrDefault(c => c.Name == name);
                builder.OpenElement(142, "label");
                builder.AddAttribute(143, "class", "upl-field");
                builder.OpenElement(144, "span");
                builder.AddContent(145, info?.Label ?? name);
                builder.AddContent(146, " for every row");
                builder.CloseElement();
                builder.AddMarkupContent(147, "\n");
                builder.OpenElement(148, "select");
                builder.AddAttribute(149, "class", "upl-input");
                builder.AddAttribute(150, "value", FixedValue(sheet, name));
                builder.AddAttribute(151, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFixed(sheet, name, e.Value?.ToString())));
                builder.OpenElement(152, "option");
                builder.AddAttribute(153, "value");
                builder.AddContent(154, "(from a column)");
                builder.CloseElement();
                foreach (var allowed in FixedChoices(sheet.Section, name)!)
                {
                    builder.OpenElement(155, "option");
                    builder.AddAttribute(156, "value", allowed);
                    builder.AddContent(157, allowed);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The matcher gets the sheet's pending dictionary and re-renders this component through
        // OnChanged, so the checklist and HasChanges follow each edit.
        builder.OpenComponent<ColumnMatcher>(158);
        builder.AddComponentParameter(159, "Columns", ColumnsOf(sheet));
        builder.AddComponentParameter(160, "Options", OptionsOf(section));
        builder.AddComponentParameter(161, "Pending", PendingOf(sheet.Name));
        builder.AddComponentParameter(162, "Disabled", busy);
        builder.AddComponentParameter(163, "OnChanged", EventCallback.Factory.Create(this, StateHasChanged));
        // Keyed by sheet and section, so switching either gives a new matcher instance instead of
        // reusing one that holds the old sheet's state.
        builder.SetKey(sheet.Name + "|" + sheet.Section);
        builder.CloseComponent();

        if (sheet.Preview.Count == 0) return;

        // Only section columns that appear in at least one preview row become table columns, in
        // the section's order.
        var shown = section.Columns.Where(c => sheet.Preview.Any(r => r.ContainsKey(c.Name))).ToList();
        builder.OpenElement(164, "details");
        builder.AddAttribute(165, "class", "upl-details");
        builder.OpenElement(166, "summary");
        builder.AddContent(167, "Preview the first ");
        builder.AddContent(168, sheet.Preview.Count);
        builder.AddContent(169, " records as they will be sent");
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "upl-table-wrap tall");
        builder.OpenElement(173, "table");
        builder.AddAttribute(174, "class", "upl-table nowrap");
        builder.OpenElement(175, "thead");
        builder.OpenElement(176, "tr");
        builder.AddMarkupContent(177, "<th>Row</th>");
        foreach (var c in shown)
        {
            builder.OpenElement(178, "th");
            builder.AddContent(179, c.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(180, "\n");
        builder.OpenElement(181, "tbody");
        foreach (var row in sheet.Preview)
        {
            builder.OpenElement(182, "tr");
            builder.OpenElement(183, "td");
            // The "_row" entry of each preview row fills the Row column.
            builder.AddContent(184, row.GetValueOrDefault("_row"));
            builder.CloseElement();
            foreach (var c in shown)
            {
                builder.OpenElement(185, "td");
                builder.AddContent(186, row.GetValueOrDefault(c.Name));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the check outcome: a headline, counts, opening totals, per-section table, error and
    /// warning lists, the record preview and the navigation buttons.
    /// </summary>
    private void RenderCheck(RenderTreeBuilder builder, BooksPlan books, JobResult result)
    {
        builder.OpenElement(249, "h3");
        builder.AddContent(250, CheckPassed ? "The check passed" : "The check found problems");
        builder.CloseElement();
        builder.AddMarkupContent(251, "\n");
        builder.OpenElement(252, "p");
        builder.AddAttribute(253, "class", "upl-muted");
        builder.AddContent(254, result.Summary ?? (CheckPassed
            ? "Nothing was saved yet."
            : "Nothing was saved. Correct the file or the matching and check again."));
        builder.CloseElement();
        builder.AddMarkupContent(255, "\n");
        builder.OpenElement(256, "div");
        builder.AddAttribute(257, "class", "upl-counts big");
        // New, Updated and Left counts are sums over all sections of the result; Records comes
        // from the plan.
        CountBox(builder, 258, "upl-count", books.Records, "Records");
        builder.AddMarkupContent(263, "\n");
        CountBox(builder, 264, "upl-count ok", result.Sections.Sum(s => s.Created), "New");
        builder.AddMarkupContent(269, "\n");
        CountBox(builder, 270, "upl-count info", result.Sections.Sum(s => s.Updated), "Updated");
        builder.AddMarkupContent(275, "\n");
        CountBox(builder, 276, "upl-count", result.Sections.Sum(s => s.Skipped), "Left as they are");
        builder.AddMarkupContent(281, "\n");
        CountBox(builder, 282, "upl-count warn", result.WarningCount, "Warnings");
        builder.AddMarkupContent(287, "\n");
        CountBox(builder, 288, "upl-count bad", result.ErrorCount, "Errors");
        builder.CloseElement();

        // Opening totals appear only when a debit total exists; a missing credit total is shown as
        // 0.00.
        if (result.TotalDebit is { } debit)
        {
            builder.OpenElement(293, "p");
            builder.AddAttribute(294, "class", "upl-small");
            builder.AddContent(295, "Opening totals: debit ");
            builder.AddContent(296, debit.ToString("N2"));
            builder.AddMarkupContent(297, " · credit ");
            builder.AddContent(298, result.TotalCredit.GetValueOrDefault().ToString("N2"));
            builder.CloseElement();
        }

        builder.AddContent(299, SectionTable(result));
        // Each list is limited to 200 rows by Messages, while its heading shows the full count.
        builder.AddContent(300, Messages("Errors: all must be corrected", result.Errors, "bad", result.ErrorCount));
        builder.AddContent(301, Messages("Warnings", result.Warnings, "warn", result.WarningCount));

        if (result.Preview.Count > 0)
        {
            builder.OpenElement(302, "details");
            builder.AddAttribute(303, "class", "upl-details");
            builder.OpenElement(304, "summary");
            builder.AddContent(305, "What will happen, record by record (first ");
            // The heading reports at most 200; with 350 preview entries it reads "(first 200)".
            builder.AddContent(306, Math.Min(200, result.Preview.Count));
            builder.AddContent(307, ")");
            builder.CloseElement();
            builder.AddMarkupContent(308, "\n");
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "upl-table-wrap tall");
            builder.OpenElement(311, "table");
            builder.AddAttribute(312, "class", "upl-table");
            builder.AddMarkupContent(313, "<thead><tr><th>Part</th><th>Row</th><th>Action</th><th>Record</th><th>Detail</th></tr></thead>\n");
            builder.OpenElement(314, "tbody");
            foreach (var p in result.Preview.Take(200))
            {
                builder.OpenElement(315, "tr");
                builder.OpenElement(316, "td");
                builder.AddContent(317, p.Section);
                builder.CloseElement();
                builder.OpenElement(318, "td");
                builder.AddContent(319, p.Row);
                builder.CloseElement();
                builder.OpenElement(320, "td");
                builder.OpenElement(321, "span");
                // Error rows are tagged bad, Create rows ok, and any other action info.
                builder.AddAttribute(322, "class", "upl-tag " + (p.Action == "Error" ? "bad" : p.Action == "Create" ? "ok" : "info"));
                builder.AddContent(323, p.Action);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(324, "td");
                builder.AddContent(325, p.Key);
                builder.CloseElement();
                builder.OpenElement(326, "td");
                builder.AddContent(327, p.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "class", "upl-actions");
        builder.OpenElement(330, "button");
        builder.AddAttribute(331, "type", "button");
        builder.AddAttribute(332, "class", "upl-btn");
        builder.AddAttribute(333, "disabled", busy);
        builder.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToMatchAsync));
        builder.AddContent(335, "Back to columns");
        builder.CloseElement();
        builder.AddMarkupContent(336, "\n");
        builder.OpenElement(337, "button");
        builder.AddAttribute(338, "type", "button");
        builder.AddAttribute(339, "class", "upl-btn primary");
        // Continue is offered only when the check passed under the current settings.
        builder.AddAttribute(340, "disabled", busy || !CheckPassed);
        builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToImportAsync));
        builder.AddContent(342, "Continue to import");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>One number with its label in the row of counts.</summary>
    private static void CountBox(RenderTreeBuilder builder, int sequence, string css, int value, string label)
    {
        // Uses five sequence numbers from the one given; callers leave a sixth for the separator
        // after it, so calls sit six apart, for example 258 to 262 with 263 for the separator.
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", css);
        builder.OpenElement(sequence + 2, "strong");
        builder.AddContent(sequence + 3, value.ToString("N0"));
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 4, "<span>" + label + "</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Shows where the import goes, the confirmation tick and the Import button; ImportAsync still
    /// rechecks the check before running.
    /// </summary>
    private void RenderReady(RenderTreeBuilder builder, BooksPlan books)
    {
        builder.AddMarkupContent(343, "<h3>Ready to import</h3>\n");
        builder.OpenElement(344, "dl");
        builder.AddAttribute(345, "class", "upl-summary");
        builder.OpenElement(346, "div");
        builder.AddMarkupContent(347, "<dt>Into</dt>");
        builder.OpenElement(348, "dd");
        builder.AddContent(349, "Accounting books of ");
        builder.AddContent(350, CompanyName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(351, "\n");
        builder.OpenElement(352, "div");
        builder.AddMarkupContent(353, "<dt>Financial year</dt>");
        builder.OpenElement(354, "dd");
        builder.AddContent(355, Year.YearName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(356, "\n");
        builder.OpenElement(357, "div");
        builder.AddMarkupContent(358, "<dt>File</dt>");
        builder.OpenElement(359, "dd");
        builder.AddContent(360, books.FileName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(361, "\n");
        builder.OpenElement(362, "div");
        builder.AddMarkupContent(363, "<dt>Records</dt>");
        builder.OpenElement(364, "dd");
        builder.AddContent(365, books.Records.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(366, "\n");
        builder.AddMarkupContent(367, "<div class=\"upl-alert warn\">This changes your books. It is saved all together or not at all, and there is no one-click undo after it finishes.</div>\n");
        builder.OpenElement(368, "label");
        builder.AddAttribute(369, "class", "upl-check");
        builder.OpenElement(370, "input");
        builder.AddAttribute(371, "type", "checkbox");
        builder.AddAttribute(372, "checked", BindConverter.FormatValue(sure));
        // Two-way binding of the tick; the Import button below is enabled only while it is set.
        builder.AddAttribute(373, "onchange", EventCallback.Factory.CreateBinder(this, value => sure = value, sure));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(374, " I have checked the preview and want to import into ");
        builder.AddContent(375, CompanyName);
        builder.AddContent(376, ".");
        builder.CloseElement();
        builder.AddMarkupContent(377, "\n");
        builder.OpenElement(378, "div");
        builder.AddAttribute(379, "class", "upl-actions");
        builder.OpenElement(380, "button");
        builder.AddAttribute(381, "type", "button");
        builder.AddAttribute(382, "class", "upl-btn");
        builder.AddAttribute(383, "disabled", busy);
        // Going back does not clear the tick; ToImportAsync clears it when the import screen is
        // entered again.
        builder.AddAttribute(384, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowAsync("check")));
        builder.AddContent(385, "Back to the check");
        builder.CloseElement();
        builder.AddMarkupContent(386, "\n");
        builder.OpenElement(387, "button");
        builder.AddAttribute(388, "type", "button");
        builder.AddAttribute(389, "class", "upl-btn primary");
        builder.AddAttribute(390, "disabled", busy || !sure);
        builder.AddAttribute(391, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportAsync));
        builder.AddContent(392, "Import ");
        builder.AddContent(393, books.Records.ToString("N0"));
        builder.AddContent(394, " records");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment so both the done and check screens can draw it; sections with no rows are
    /// left out, and nothing is drawn when none remain.
    /// </summary>
    private RenderFragment SectionTable(JobResult result) => builder =>
    {
        var sectionRows = result.Sections.Where(s => s.Rows > 0).ToList();
        if (sectionRows.Count > 0)
        {
            builder.OpenElement(395, "div");
            builder.AddAttribute(396, "class", "upl-table-wrap");
            builder.OpenElement(397, "table");
            builder.AddAttribute(398, "class", "upl-table");
            builder.AddMarkupContent(399, "<thead><tr><th>Part</th><th class=\"num\">Rows</th><th class=\"num\">New</th><th class=\"num\">Updated</th><th class=\"num\">Left</th><th>State</th></tr></thead>\n");
            builder.OpenElement(400, "tbody");
            foreach (var s in sectionRows)
            {
                builder.OpenElement(401, "tr");
                builder.OpenElement(402, "td");
                builder.OpenElement(403, "strong");
                builder.AddContent(404, s.Name);
                builder.CloseElement();
                builder.OpenElement(405, "small");
                builder.AddAttribute(406, "class", "upl-muted");
                builder.AddContent(407, s.Summary);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(408, "td");
                builder.AddAttribute(409, "class", "num");
                builder.AddContent(410, s.Rows.ToString("N0"));
                builder.CloseElement();
                builder.OpenElement(411, "td");
                builder.AddAttribute(412, "class", "num");
                builder.AddContent(413, s.Created.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(414, "\n");
                builder.OpenElement(415, "td");
                builder.AddAttribute(416, "class", "num");
                builder.AddContent(417, s.Updated.ToString("N0"));
                builder.CloseElement();
                builder.OpenElement(418, "td");
                builder.AddAttribute(419, "class", "num");
                builder.AddContent(420, s.Skipped.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(421, "\n");
                builder.OpenElement(422, "td");
                builder.OpenElement(423, "span");
                // OK is tagged ok, Errors bad, and any other status warn; NotChecked is shown as
                // "Not checked yet".
                builder.AddAttribute(424, "class", "upl-tag " + (s.Status == "OK" ? "ok" : s.Status == "Errors" ? "bad" : "warn"));
                builder.AddContent(425, s.Status == "NotChecked" ? "Not checked yet" : s.Status);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    };

    /// <summary>
    /// An empty list draws nothing, even if the total is above zero; up to 200 messages are listed.
    /// </summary>
    private RenderFragment Messages(string title, List<JobMessage> list, string tone, int total) => builder =>
    {
        if (list.Count == 0) return;
        builder.OpenElement(426, "h4");
        builder.AddAttribute(427, "class", "upl-sub");
        builder.AddContent(428, title);
        builder.AddContent(429, " (");
        builder.AddContent(430, total.ToString("N0"));
        builder.AddContent(431, ")");
        builder.CloseElement();
        builder.AddMarkupContent(432, "\n");
        builder.OpenElement(433, "div");
        builder.AddAttribute(434, "class", "upl-table-wrap tall");
        builder.OpenElement(435, "table");
        builder.AddAttribute(436, "class", "upl-table");
        builder.AddMarkupContent(437, "<thead><tr><th>Part</th><th>Row</th><th>Field</th><th>What is wrong</th></tr></thead>\n");
        builder.OpenElement(438, "tbody");
        foreach (var m in list.Take(200))
        {
            builder.OpenElement(439, "tr");
            builder.OpenElement(440, "td");
            builder.AddContent(441, m.Section);
            builder.CloseElement();
            builder.OpenElement(442, "td");
            // A row of zero or less leaves the cell blank; the cast lets both branches share one
            // type.
            builder.AddContent(443, m.Row > 0 ? m.Row : (object?)null);
            builder.CloseElement();
            builder.OpenElement(444, "td");
            builder.AddContent(445, m.Field);
            builder.CloseElement();
            builder.OpenElement(446, "td");
            // The tone builds the text class, for example "bad" gives "upl-bad-text".
            builder.AddAttribute(447, "class", "upl-" + tone + "-text");
            builder.AddContent(448, m.Message);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Only raises the flag; a job already sent keeps running on the server.
    /// </summary>
    public void Dispose() => disposed = true;
}
