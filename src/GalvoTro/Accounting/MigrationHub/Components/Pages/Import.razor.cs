/*
 * Drives the final import step of the migration. The page renders one of three states from the
 * shared session: a stored outcome, a locked notice when the session does not allow import, or a
 * confirmation form with a per-section preview. Ticking the confirmation and pressing import runs
 * the injected runner with a per-run cancellation source, streams its progress into the page, and
 * writes the result back into the session. The session's Changed event is subscribed in
 * OnInitialized and released in Dispose, so changes made elsewhere rerender the page. From the
 * outcome view the user can save a text report under Documents, go back to validation, or reset
 * the session and start over.
 */
using GalvoTro.Accounting.MigrationHub.Components.Layout;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

[Route("/import")]
[Layout(typeof(AppLayout))]
public partial class Import : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    [Inject] private MigrationRunner Runner { get; set; } = default!;
    [Inject] private MigrationSession Session { get; set; } = default!;

    /// <summary>
    /// True while ImportAsync awaits the runner. It swaps the confirm form for the progress panel,
    /// and together with the guard at the top of ImportAsync it keeps a second click from starting
    /// a parallel run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Bound two-way to the confirmation checkbox. While it is false, the Import now button is
    /// rendered disabled.
    /// </summary>
    private bool _confirm;
    /// <summary>
    /// Latest stage, percent and detail reported by the runner. Only the progress panel reads it.
    /// </summary>
    private RunProgress _progress = new("Starting", 0, null);
    /// <summary>
    /// Holds the message for a run that produced no sections and no issues, or that threw. It is
    /// shown under the checkbox in the confirm form and cleared when a new run starts.
    /// </summary>
    private string? _failure;
    /// <summary>
    /// Path of the last saved report. Once it is set, the outcome view shows it in a success alert.
    /// </summary>
    private string? _reportPath;
    /// <summary>
    /// Cancellation source of the current or most recent run. It stays null until the first import
    /// starts, so Cancel and Dispose do nothing before then.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Hand-written render tree. The renderer uses the sequence numbers to match frames between
    /// renders, so each must stay unique and tied to its source position; numbers inside loops
    /// repeat for each item. Every OpenElement is paired with a CloseElement, and a missing or
    /// extra one shifts the nesting of everything after it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "page");
        __builder.AddMarkupContent(2, "<header class=\"page-head\"><div><h1>Import</h1>\n            <p class=\"muted\">The final step. Norbeza saves everything together - or nothing, if anything goes wrong.</p></div></header>");

        // A stored outcome takes priority over the other states. Once a result is in the session,
        // the page shows it even if the session would still allow another import.
        var outcome = Session.Imported;
        if (outcome is not null)
        {
            // Only a result that is both successful and committed gets the success panel. Any
            // other stored result, including a success without commit, gets the failure panel,
            // with a fallback message when Failure is null.
            if (outcome.Success && outcome.Committed)
            {
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "gate ok");
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "gi");
                __builder.AddContent(7, (MarkupString)Icons.Check);
                __builder.CloseElement();
                __builder.AddMarkupContent(8, "\n                ");
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "style", "flex:1");
                __builder.AddMarkupContent(11, "<h3>Import complete</h3>");
                __builder.OpenElement(12, "p");
                __builder.AddContent(13, outcome.Summary);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(14, "\n                ");
                __builder.OpenElement(15, "button");
                __builder.AddAttribute(16, "class", "btn btn-line");
                __builder.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveReportAsync));
                __builder.AddContent(18, "Save report");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "class", "gate bad");
                __builder.AddMarkupContent(21, "<div class=\"gi\">!</div>\n                ");
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "style", "flex:1");
                __builder.AddMarkupContent(24, "<h3>The import did not finish</h3>");
                __builder.OpenElement(25, "p");
                __builder.AddContent(26, outcome.Failure ?? "Norbeza reported errors.");
                __builder.AddContent(27, " Nothing was saved - Norbeza rolls back automatically.");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(28, "\n                ");
                __builder.OpenElement(29, "button");
                __builder.AddAttribute(30, "class", "btn btn-primary");
                __builder.AddAttribute(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BackToValidate));
                __builder.AddContent(32, "Back to validation");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Appears only after SaveReportAsync has set the path. The path lives on this
            // component, so a new instance of the page starts without it.
            if (_reportPath is not null)
            {
                __builder.OpenElement(33, "div");
                __builder.AddAttribute(34, "class", "alert alert-ok");
                __builder.AddAttribute(35, "style", "margin-bottom:16px");
                __builder.AddContent(36, "Report saved to ");
                __builder.OpenElement(37, "code");
                __builder.AddContent(38, _reportPath);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "card");
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "card-head");
            __builder.OpenElement(43, "div");
            __builder.AddMarkupContent(44, "<h3>What Norbeza did</h3>");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "sub");
            __builder.AddContent(47, Auth.CompanyName);
            __builder.AddMarkupContent(48, " · ");
            __builder.AddContent(49, Session.Fy?.Name);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Sections with zero rows are left out here, in the preview below and in the saved
            // report. A status of exactly "OK" gets the ok tag; any other string, including a
            // different casing, gets the bad tag.
            foreach (var s in outcome.Sections.Where(s => s.Rows > 0))
            {
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "section-row");
                __builder.OpenElement(52, "div");
                __builder.OpenElement(53, "b");
                __builder.AddContent(54, s.Name);
                __builder.CloseElement();
                __builder.OpenElement(55, "div");
                __builder.AddAttribute(56, "class", "mini");
                __builder.AddContent(57, s.Summary);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(58, "\n                    ");
                __builder.OpenElement(59, "div");
                __builder.AddAttribute(60, "class", "num-r");
                __builder.AddMarkupContent(61, "<div class=\"mini\">records</div>");
                __builder.AddContent(62, s.Rows.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(63, "\n                    ");
                __builder.OpenElement(64, "div");
                __builder.AddAttribute(65, "class", "num-r");
                __builder.AddMarkupContent(66, "<div class=\"mini\">created</div>");
                __builder.AddContent(67, s.Created.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(68, "\n                    ");
                __builder.OpenElement(69, "div");
                __builder.AddAttribute(70, "class", "num-r");
                __builder.AddMarkupContent(71, "<div class=\"mini\">updated</div>");
                __builder.AddContent(72, s.Updated.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(73, "\n                    ");
                __builder.OpenElement(74, "span");
                __builder.AddAttribute(75, "class", "tag " + (s.Status == "OK" ? "tag-ok" : "tag-bad"));
                __builder.AddContent(76, s.Status);
                __builder.CloseElement();
                __builder.CloseElement();
                
            }
            // The trial balance row appears only when the outcome carries a debit total. A missing
            // credit total renders as an empty cell.
            if (outcome.TotalDebit is { } d)
            {
                __builder.OpenElement(77, "div");
                __builder.AddAttribute(78, "class", "section-row");
                __builder.AddAttribute(79, "style", "background:#fbfcfe");
                __builder.AddMarkupContent(80, "<div><b>Opening trial balance</b></div><div class=\"num-r\"></div>");
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "num-r");
                __builder.AddMarkupContent(83, "<div class=\"mini\">debit</div>");
                // N2 groups thousands and keeps two decimals in the current culture; for example,
                // 1234567.5 shows as 1,234,567.50 under an English culture.
                __builder.AddContent(84, d.ToString("N2"));
                __builder.CloseElement();
                __builder.OpenElement(85, "div");
                __builder.AddAttribute(86, "class", "num-r");
                __builder.AddMarkupContent(87, "<div class=\"mini\">credit</div>");
                __builder.AddContent(88, outcome.TotalCredit?.ToString("N2"));
                __builder.CloseElement();
                __builder.AddMarkupContent(89, "<span class=\"tag tag-ok\">tallies</span>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            
            __builder.AddMarkupContent(90, "\n        ");
            __builder.OpenElement(91, "div");
            __builder.AddAttribute(92, "class", "row");
            __builder.AddAttribute(93, "style", "margin-top:18px");
            __builder.OpenElement(94, "button");
            __builder.AddAttribute(95, "class", "btn btn-line");
            __builder.AddAttribute(96, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, StartNew));
            __builder.AddContent(97, "Migrate another company or year");
            __builder.CloseElement();
            __builder.CloseElement();
            
        }
        else if (!Session.CanImport)
        {
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "empty");
            __builder.OpenElement(100, "div");
            __builder.AddAttribute(101, "class", "empty-icon");
            __builder.AddContent(102, (MarkupString)Icons.Lock);
            __builder.CloseElement();
            __builder.AddMarkupContent(103, "\n            ");
            __builder.AddMarkupContent(104, "<h3>Validate first</h3>\n            ");
            __builder.AddMarkupContent(105, "<p class=\"muted\">The import unlocks only when there are 0 errors and Norbeza's dry run passed on your current data.</p>\n            ");
            __builder.OpenElement(106, "button");
            __builder.AddAttribute(107, "class", "btn btn-primary");
            __builder.AddAttribute(108, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Nav.NavigateTo("/validate")));
            __builder.AddContent(109, "Go to validation");
            __builder.CloseElement();
            __builder.CloseElement();
            
        }
        else
        {
            // Ready state. It relies on Server, Fy and Build being non-null whenever CanImport is
            // true; if any of them is null, the member access on it throws during rendering.
            var r = Session.Server!;
            __builder.OpenElement(110, "div");
            __builder.AddAttribute(111, "class", "card");
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "card-pad");
            __builder.OpenElement(114, "h3");
            __builder.AddContent(115, "Ready to import into ");
            __builder.OpenElement(116, "b");
            __builder.AddContent(117, Auth.CompanyName);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(118, "\n                ");
            __builder.OpenElement(119, "p");
            __builder.AddAttribute(120, "class", "muted");
            __builder.AddContent(121, "Financial year ");
            __builder.AddContent(122, Session.Fy!.Name);
            __builder.AddMarkupContent(123, " · ");
            // N0 formats the count with grouping and no decimals; for example, 12345 becomes
            // 12,345 under an English culture.
            __builder.AddContent(124, Session.Build!.Rows.Count.ToString("N0"));
            __builder.AddMarkupContent(125, " records · source ");
            __builder.AddContent(126, Session.SourceName);
            __builder.CloseElement();
            __builder.AddMarkupContent(127, "\n                ");
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "style", "margin-top:14px");
            // Previews what the server result reports per section. Every tag here uses the ok
            // style, whatever the status text.
            foreach (var s in r.Sections.Where(s => s.Rows > 0))
            {
                __builder.OpenElement(130, "div");
                __builder.AddAttribute(131, "class", "section-row");
                __builder.AddAttribute(132, "style", "padding-left:0;padding-right:0");
                __builder.OpenElement(133, "div");
                __builder.OpenElement(134, "b");
                __builder.AddContent(135, s.Name);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(136, "\n                            ");
                __builder.OpenElement(137, "div");
                __builder.AddAttribute(138, "class", "num-r");
                __builder.AddMarkupContent(139, "<div class=\"mini\">records</div>");
                __builder.AddContent(140, s.Rows.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(141, "\n                            ");
                __builder.OpenElement(142, "div");
                __builder.AddAttribute(143, "class", "num-r");
                __builder.AddMarkupContent(144, "<div class=\"mini\">create</div>");
                __builder.AddContent(145, s.Created.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(146, "\n                            ");
                __builder.OpenElement(147, "div");
                __builder.AddAttribute(148, "class", "num-r");
                __builder.AddMarkupContent(149, "<div class=\"mini\">update</div>");
                __builder.AddContent(150, s.Updated.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(151, "\n                            ");
                __builder.OpenElement(152, "span");
                __builder.AddAttribute(153, "class", "tag tag-ok");
                __builder.AddContent(154, s.Status);
                __builder.CloseElement();
                __builder.CloseElement();
                
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(155, "\n                ");
            __builder.AddMarkupContent(156, "<div class=\"alert alert-warn\" style=\"margin-top:16px\">Importing writes to the live company. Existing records with the same code are updated. Large imports can take a few minutes - keep this window open.</div>");
            // While a run is active, the checkbox and import button are replaced by the progress
            // panel, so the run cannot be restarted from the form.
            if (_running)
            {
                __builder.OpenElement(157, "div");
                __builder.AddAttribute(158, "style", "margin-top:18px");
                __builder.OpenElement(159, "div");
                __builder.AddAttribute(160, "class", "row");
                __builder.OpenElement(161, "b");
                __builder.AddContent(162, _progress.Stage);
                __builder.CloseElement();
                __builder.AddMarkupContent(163, "<span class=\"spacer\"></span>");
                __builder.OpenElement(164, "span");
                __builder.AddAttribute(165, "class", "mini");
                __builder.AddContent(166, _progress.Detail);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(167, "\n                        ");
                __builder.OpenElement(168, "div");
                __builder.AddAttribute(169, "class", "bar");
                __builder.AddAttribute(170, "style", "margin-top:8px");
                __builder.OpenElement(171, "i");
                // The bar is never drawn narrower than 3 percent, so it stays visible at the
                // start. A Percent of 0 gives width:3%, and 45 gives width:45%.
                __builder.AddAttribute(172, "style", "width:" + Math.Max(3, _progress.Percent) + "%");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(173, "\n                        ");
                __builder.OpenElement(174, "div");
                __builder.AddAttribute(175, "class", "row");
                __builder.AddAttribute(176, "style", "margin-top:14px");
                __builder.OpenElement(177, "button");
                __builder.AddAttribute(178, "class", "btn btn-line");
                // Cancel only signals the token. The run ends when the runner observes it, and
                // ImportAsync then handles whatever the runner returns or throws.
                __builder.AddAttribute(179, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
                __builder.AddContent(180, "Cancel import");
                __builder.CloseElement();
                __builder.AddMarkupContent(181, "<span class=\"mini\">Cancelling makes Norbeza roll everything back.</span>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(182, "label");
                __builder.AddAttribute(183, "class", "row");
                __builder.AddAttribute(184, "style", "margin-top:18px;cursor:pointer");
                __builder.OpenElement(185, "input");
                __builder.AddAttribute(186, "type", "checkbox");
                // The checkbox's checked attribute is written from _confirm, and the onchange
                // binder assigns the new bool back to it. SetUpdatesAttributeName tells the
                // renderer that the browser itself updates checked, so the tree stays in step with
                // user clicks.
                __builder.AddAttribute(187, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_confirm));
                __builder.AddAttribute(188, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, value => _confirm = value, _confirm, null));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddContent(189, " ");
                __builder.OpenElement(190, "span");
                __builder.AddContent(191, "I have reviewed the preview and want to import into ");
                __builder.OpenElement(192, "b");
                __builder.AddContent(193, Auth.CompanyName);
                __builder.CloseElement();
                __builder.AddContent(194, " (");
                __builder.AddContent(195, Session.Fy.Name);
                __builder.AddContent(196, ").");
                __builder.CloseElement();
                __builder.CloseElement();
                if (_failure is not null)
                {
                    __builder.OpenElement(197, "div");
                    __builder.AddAttribute(198, "class", "alert alert-danger");
                    __builder.AddAttribute(199, "style", "margin-top:12px");
                    __builder.AddContent(200, _failure);
                    __builder.CloseElement();
                }
                __builder.OpenElement(201, "div");
                __builder.AddAttribute(202, "class", "row");
                __builder.AddAttribute(203, "style", "margin-top:16px");
                __builder.OpenElement(204, "button");
                __builder.AddAttribute(205, "class", "btn btn-ok btn-lg");
                // The button stays disabled until the box is ticked. ImportAsync still checks
                // CanImport and _running on its own.
                __builder.AddAttribute(206, "disabled", !_confirm);
                __builder.AddAttribute(207, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImportAsync));
                __builder.AddContent(208, (MarkupString)Icons.Rocket);
                __builder.AddContent(209, " Import now");
                __builder.CloseElement();
                __builder.AddMarkupContent(210, "\n                        ");
                __builder.OpenElement(211, "button");
                __builder.AddAttribute(212, "class", "btn btn-line");
                __builder.AddAttribute(213, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Nav.NavigateTo("/validate")));
                __builder.AddContent(214, "Back");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Subscribes once per component instance; Dispose removes the same handler.
    /// </summary>
    protected override void OnInitialized()
    {
        Session.Changed += OnChanged;
    }

    /// <summary>
    /// The event may be raised outside the renderer's synchronization context, so the rerender is
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private async Task ImportAsync()
    {
        // Silently ignores a click when the session no longer allows import or a run is already
        // active.
        if (!Session.CanImport || _running) return;
        _failure = null;
        _running = true;
        // A new run starts from the first stage, not where the last one stopped.
        _progress = new("Starting", 0, null);
        // A fresh source for each run, the ended run's released. Cancel and Dispose act on whichever
        // run is current.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        try
        {
            // Progress posts its callbacks to the synchronization context captured here. Each
            // report stores the new progress and requests a rerender.
            var progress = new Progress<RunProgress>(p =>
            {
                _progress = p;
                InvokeAsync(StateHasChanged);
            });
            // Awaiting here keeps _running true for the whole run. The token ties the run to
            // Cancel and Dispose.
            var result = await Runner.RunAsync(false, progress, _cts.Token);
            // There are three outcomes. A committed success is stored and the view switches to the
            // results panel. A result with no sections and no issues leaves the session untouched
            // and shows Failure inline, so the confirm form stays for another try. Anything else
            // is stored so the failure panel can show what was done, and the server result is
            // cleared.
            if (result.Success && result.Committed)
                Session.Imported = result;
            else if (result.Sections.Count == 0 && result.Issues.Count == 0)
                _failure = result.Failure;
            else
            {
                Session.Imported = result;
                Session.Server = null;
            }
        }
        catch (Exception ex)
        {
            // A thrown exception is shown inline like an empty result and does not touch the
            // session. If the runner throws on cancellation, that also lands here.
            _failure = "The import could not finish: " + ex.Message;
        }
        finally
        {
            // Runs on every path, including an exception, so the form comes back and
            // Session.Notify signals the change.
            _running = false;
            Session.Notify();
        }
    }

    /// <summary>
    /// Does nothing when no run has started. After a run ends, it signals a source that nothing
    /// awaits.
    /// </summary>
    private void Cancel() => _cts?.Cancel();

    private void BackToValidate()
    {
        // Drops both the stored outcome and the server result, so this page leaves the outcome
        // state. Subscribers are notified before moving to validation.
        Session.Imported = null;
        Session.Server = null;
        Session.Notify();
        Nav.NavigateTo("/validate");
    }

    private void StartNew()
    {
        // Clears the whole session before sending the user back to choose a source.
        Session.Reset();
        Nav.NavigateTo("/source");
    }

    private async Task SaveReportAsync()
    {
        // There is nothing to report when no outcome is stored.
        if (Session.Imported is not { } o) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Norbeza Migration Hub - import report");
        sb.AppendLine($"Date           : {DateTime.Now:dd-MMM-yyyy HH:mm}");
        sb.AppendLine($"Source         : {Session.SourceName}");
        sb.AppendLine($"Target company : {Auth.CompanyName}");
        sb.AppendLine($"Financial year : {Session.Fy?.Name}");
        sb.AppendLine($"Result         : {o.Summary}");
        sb.AppendLine();
        // Section lines are comma-separated under a header, one per section that has rows. They
        // include the Skipped count, which the page itself does not show.
        sb.AppendLine("Section,Records,Created,Updated,Skipped,Status");
        foreach (var s in o.Sections.Where(s => s.Rows > 0))
            sb.AppendLine($"{s.Name},{s.Rows},{s.Created},{s.Updated},{s.Skipped},{s.Status}");
        if (o.TotalDebit is { } d)
            sb.AppendLine($"Opening trial balance,Debit {d:N2},Credit {o.TotalCredit:N2}");
        sb.AppendLine();
        sb.AppendLine("Source tables:");
        // Each mapping line names the source table and its row count, then either "skipped" when
        // no section is assigned or the title looked up for its section.
        foreach (var m in Session.Mappings)
            sb.AppendLine($"  {m.Table.Origin} / {m.Table.Name}: {m.Table.Rows.Count} rows -> {(m.Section is null ? "skipped" : DellSchema.Find(m.Section).Title)}");

        // Reports go into a fixed folder under the user's Documents. CreateDirectory does nothing
        // if the folder already exists.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Norbeza Migration Hub");
        Directory.CreateDirectory(folder);
        // The file name carries the time to the second; for example, a save at 14:05:09 gives
        // import-report-yyyyMMdd-140509.txt. Two saves within the same second target the same
        // file, and the later one overwrites it.
        _reportPath = Path.Combine(folder, $"import-report-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(_reportPath, sb.ToString());
    }

    public void Dispose()
    {
        // Unsubscribing stops the session from holding a reference to this page and rerendering it
        // after it is gone. Cancelling signals any run still in progress when the user leaves.
        Session.Changed -= OnChanged;
        _cts?.Cancel();
    }
}
