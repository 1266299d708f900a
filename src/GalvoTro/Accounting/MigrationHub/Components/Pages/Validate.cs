/*
 * Shows the user how their migration data will post and what is wrong with it, and lets them fix
 * single values in place before an import is allowed. The page reads everything from the shared
 * MigrationSession: the local ValidationReport, the combined issue list, the built package rows
 * and the last server dry-run result. ValidateAsync first re-runs the local checks and stops at
 * any error. Only when those are clean does it ask MigrationRunner for a remote dry run, streaming
 * RunProgress into the waiting banner and storing the outcome back on the session. Session.Changed
 * drives re-rendering, and inline fixes go through Session.Overrides followed by a fresh local
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using GalvoTro.Accounting.MigrationHub;
using GalvoTro.Accounting.MigrationHub.Components;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;
namespace GalvoTro.Accounting.MigrationHub.Components.Pages
{
    /// <summary>
    /// Routed at /validate and wrapped in AppLayout; a "tab" query value picked up by TabQuery can
    /// open a specific tab on arrival.
    /// </summary>
    [Microsoft.AspNetCore.Components.RouteAttribute("/validate")]
    [Microsoft.AspNetCore.Components.LayoutAttribute(typeof(global::GalvoTro.Accounting.MigrationHub.Components.Layout.AppLayout))]
    public class Validate : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
    {
        /// <summary>
        /// Used for every page switch: back to /map, on to /import, and the redirect to /source
        /// when the session has no source yet.
        /// </summary>
        [Inject] NavigationManager Nav { get; set; }
        /// <summary>
        /// Consulted only in ValidateAsync, where a missing company blocks the remote dry run.
        /// </summary>
        [Inject] AuthService Auth { get; set; }
        /// <summary>
        /// Injected but not referenced anywhere in this component's own code.
        /// </summary>
        [Inject] MigrationApi Api { get; set; }
        /// <summary>
        /// Performs the remote dry run; ValidateAsync hands it a progress reporter and the current
        /// cancellation token.
        /// </summary>
        [Inject] MigrationRunner Runner { get; set; }
        /// <summary>
        /// Shared state for the whole migration flow, so results computed here remain visible to
        /// the mapping and import pages.
        /// </summary>
        [Inject] MigrationSession Session { get; set; }

        /// <summary>
        /// Selected tab: 0 is issues, 1 is the posting preview, and any other value renders the
        /// server tab. It is set by the tab buttons, by TabQuery and by ValidateAsync.
        /// </summary>
        int _tab;
        /// <summary>
        /// True only from the start of a remote run until ValidateAsync's finally block. While set,
        /// the header shows Cancel and the gate shows the progress banner.
        /// </summary>
        bool _running;
        /// <summary>
        /// Page-level error text from the last ValidateAsync attempt, cleared at the start of each
        /// attempt; null hides the alert.
        /// </summary>
        string _failure;
        /// <summary>
        /// Token source for the run currently in progress, if any; replaced on each run and
        /// signalled by Cancel and Dispose.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Lazily built map from row Id to PackageRow, read through ById; OnChanged sets it back to
        /// null so it is rebuilt from the current build.
        /// </summary>
        Dictionary<int, PackageRow> _byId;
        /// <summary>
        /// How many issues the issues list shows; grows by 200 per click and is never reset, so it
        /// carries across filter changes.
        /// </summary>
        int _limit = 200;
        /// <summary>
        /// How many opening-balance lines are shown; grows by 200 per "Show more" click.
        /// </summary>
        int _openLimit = 200;
        /// <summary>
        /// How many vouchers are listed; grows by 50 per click.
        /// </summary>
        int _vchLimit = 50;
        /// <summary>
        /// Issue filter: "all", "errors", "warnings", or otherwise the exact name of a section. Any
        /// other string is matched against Issue.Section.
        /// </summary>
        string _filter = "all";
        /// <summary>
        /// Last progress report from the runner, reset to the starting stage at the beginning of
        /// every run.
        /// </summary>
        RunProgress _progress = new RunProgress("Starting", 0, null);
        /// <summary>
        /// Vouchers whose line table is expanded, found through PostingVoucher's own equality;
        /// Toggle adds or removes them.
        /// </summary>
        readonly HashSet<PostingVoucher> _open = new HashSet<PostingVoucher>();
        /// <summary>
        /// Text typed into each inline fix box, keyed by the Issue object's identity rather than
        /// value equality, so two equal-looking issues keep separate buffers.
        /// </summary>
        readonly Dictionary<Issue, string> _edit = new Dictionary<Issue, string>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Builds the page in this order: a header with navigation and validate/cancel buttons,
        /// then (only once a local report exists) one gate banner, any failure alerts, four KPI
        /// cards, the tab strip and the selected tab's content.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The integer passed with every builder call is a fixed sequence number per call site
            // that the renderer uses to diff one render against the next. New elements need their
            // own numbers rather than reused ones.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "page");
            __builder.OpenElement(2, "header");
            __builder.AddAttribute(3, "class", "page-head");
            __builder.AddMarkupContent(4, "<div><h1>Preview &amp; validate</h1>\r\n            <p class=\"muted\">See exactly how your data will post, and fix every problem here - before anything is imported.</p></div>\r\n        ");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "row");
            __builder.OpenElement(7, "button");
            __builder.AddAttribute(8, "class", "btn btn-line");
            // Leaves without touching session state, so the mapping page can be edited and the
            // user returns here to validate again.
            __builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                      () => Nav.NavigateTo("/map")
            ));
            __builder.AddContent(10, "Back to mapping");
            __builder.CloseElement();
            // While a run is active the primary button is swapped for Cancel, so a second run
            // cannot be started from the header.
            if (_running)
            {
                __builder.OpenElement(11, "button");
                __builder.AddAttribute(12, "class", "btn btn-line");
                __builder.AddAttribute(13, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                      Cancel
                ));
                __builder.AddContent(14, "Cancel check");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(15, "button");
                __builder.AddAttribute(16, "class", "btn btn-primary");
                // Starts ValidateAsync; the local checks always run first even when the label
                // suggests a remote check.
                __builder.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                      ValidateAsync
                ));
                __builder.AddContent(18, (Microsoft.AspNetCore.Components.MarkupString)(
                                                             Icons.Shield
                ));
                __builder.AddContent(19, " Validate ");
                // The property pattern fails on a null report, so "again" is also shown before any
                // local report exists. Zero local errors selects the other suffix.
                __builder.AddContent(20, 
                                  Session.Local is { Errors: 0 } ? "with Norbeza" : "again"
                );
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Everything below depends on the local report. When Session.Local is still null (for
            // example right after OnInitialized asked for revalidation), only the header renders.
            if (Session.Local is { } local)
            {
                // The gate banner is chosen by precedence: a running check, then import allowed,
                // then errors outstanding, then clean local checks awaiting or needing a fresh
                // server pass.
                if (_running)
                {
                    __builder.OpenElement(21, "div");
                    __builder.AddAttribute(22, "class", "gate wait");
                    __builder.AddMarkupContent(23, "<div class=\"gi\"><span class=\"spinner\" style=\"width:22px;height:22px\"></span></div>\r\n                ");
                    __builder.OpenElement(24, "div");
                    __builder.AddAttribute(25, "style", "flex:1");
                    __builder.OpenElement(26, "h3");
                    __builder.AddContent(27, 
                      _progress.Stage
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(28, "\r\n                    ");
                    __builder.OpenElement(29, "p");
                    __builder.AddContent(30, 
                     _progress.Detail ?? "Norbeza is checking everything without saving anything."
                    );
                    __builder.CloseElement();
                    __builder.AddMarkupContent(31, "\r\n                    ");
                    __builder.OpenElement(32, "div");
                    __builder.AddAttribute(33, "class", "bar");
                    __builder.AddAttribute(34, "style", "margin-top:10px");
                    __builder.OpenElement(35, "i");
                    __builder.AddAttribute(36, "style", 
                                           "width:" + Math.Max(3, _progress.Percent) + "%"
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (Session.CanImport)
                {
                    __builder.OpenElement(37, "div");
                    __builder.AddAttribute(38, "class", "gate ok");
                    __builder.OpenElement(39, "div");
                    __builder.AddAttribute(40, "class", "gi");
                    __builder.AddContent(41, (Microsoft.AspNetCore.Components.MarkupString)(
                     Icons.Check
                    ));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(42, "\r\n                ");
                    __builder.OpenElement(43, "div");
                    __builder.AddAttribute(44, "style", "flex:1");
                    __builder.AddMarkupContent(45, "<h3>0 errors - ready to import</h3>\r\n                    ");
                    __builder.OpenElement(46, "p");
                    __builder.AddContent(47, "Your checks and Norbeza\'s own dry run both passed on exactly this data. ");
                    __builder.AddContent(48, 
                                                                                       Session.Server!.Summary
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(49, "\r\n                ");
                    __builder.OpenElement(50, "button");
                    __builder.AddAttribute(51, "class", "btn btn-ok btn-lg");
                    // The only route to the import page from here, and it is offered only inside
                    // the CanImport branch.
                    __builder.AddAttribute(52, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                           () => Nav.NavigateTo("/import")
                    ));
                    __builder.AddContent(53, "Continue to import ");
                    __builder.AddContent(54, (Microsoft.AspNetCore.Components.MarkupString)(
                                                                                   Icons.Arrow
                    ));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (Session.ErrorCount > 0)
                {
                    __builder.OpenElement(55, "div");
                    __builder.AddAttribute(56, "class", "gate bad");
                    __builder.AddMarkupContent(57, "<div class=\"gi\">!</div>\r\n                ");
                    __builder.OpenElement(58, "div");
                    __builder.AddAttribute(59, "style", "flex:1");
                    __builder.OpenElement(60, "h3");
                    __builder.AddContent(61, 
                      Session.ErrorCount
                    );
                    __builder.AddContent(62, " error");
                    // Pluralises the heading: a count of 1 reads "1 error to fix", and 2 reads "2
                    // errors to fix".
                    __builder.AddContent(63, 
                                              Session.ErrorCount == 1 ? "" : "s"
                    );
                    __builder.AddContent(64, " to fix before importing");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(65, "\r\n                    ");
                    __builder.AddMarkupContent(66, "<p>Fix them below (or in the mapping), then validate again. The import unlocks only at 0 errors.</p>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    // Fallback gate: no errors counted but import not yet allowed, meaning no
                    // server result or one that no longer counts for the current data.
                    __builder.OpenElement(67, "div");
                    __builder.AddAttribute(68, "class", "gate wait");
                    __builder.OpenElement(69, "div");
                    __builder.AddAttribute(70, "class", "gi");
                    __builder.AddContent(71, (Microsoft.AspNetCore.Components.MarkupString)(
                     Icons.Shield
                    ));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(72, "\r\n                ");
                    __builder.OpenElement(73, "div");
                    __builder.AddAttribute(74, "style", "flex:1");
                    __builder.AddMarkupContent(75, "<h3>Your checks passed - one more step</h3>\r\n                    ");
                    __builder.OpenElement(76, "p");
                    // A null server result means no dry run has happened yet. A non-null one that
                    // did not unlock import is described as stale data.
                    __builder.AddContent(77, 
                     Session.Server is null ? "Press Validate to let Norbeza do its own dry run. Nothing is saved." : "The data changed since Norbeza\'s last check - validate again."
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(78, "\r\n                ");
                    __builder.OpenElement(79, "button");
                    __builder.AddAttribute(80, "class", "btn btn-primary");
                    __builder.AddAttribute(81, "disabled", 
                                                      _running
                    );
                    __builder.AddAttribute(82, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                               ValidateAsync
                    ));
                    __builder.AddContent(83, "Validate with Norbeza");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Shows ValidateAsync's own message, such as the missing-company text or an
                // exception message.
                if (_failure is not null)
                {
                    __builder.OpenElement(84, "div");
                    __builder.AddAttribute(85, "class", "alert alert-danger");
                    __builder.AddAttribute(86, "style", "margin-bottom:16px");
                    __builder.AddContent(87, 
                 _failure
                    );
                    __builder.CloseElement();
                }
                // The server's failure text is repeated only while import stays locked, so a
                // stored failure stays out of view once CanImport is true.
                if (Session.Server?.Failure is { } fail && !Session.CanImport)
                {
                    __builder.OpenElement(88, "div");
                    __builder.AddAttribute(89, "class", "alert alert-danger");
                    __builder.AddAttribute(90, "style", "margin-bottom:16px");
                    __builder.AddContent(91, 
                 fail
                    );
                    __builder.CloseElement();
                }
                __builder.OpenElement(92, "div");
                __builder.AddAttribute(93, "class", "kpis");
                __builder.OpenElement(94, "div");
                __builder.AddAttribute(95, "class", "kpi");
                __builder.OpenElement(96, "div");
                __builder.AddAttribute(97, "class", "v");
                // A missing build shows "0" instead of throwing; N0 adds thousands separators, so
                // 12345 reads "12,345".
                __builder.AddContent(98, 
                      Session.Build?.Rows.Count.ToString("N0") ?? "0"
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(99, "<div class=\"l\">records to import</div>");
                __builder.CloseElement();
                __builder.AddMarkupContent(100, "\r\n            ");
                __builder.OpenElement(101, "div");
                // The card turns red on any error and green otherwise, including when there are
                // zero rows.
                __builder.AddAttribute(102, "class", "kpi " + (
                                                        Session.ErrorCount > 0 ? "bad" : "ok"
                ));
                __builder.OpenElement(103, "div");
                __builder.AddAttribute(104, "class", "v");
                __builder.AddContent(105, 
                      Session.ErrorCount.ToString("N0")
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(106, "<div class=\"l\">errors</div>");
                __builder.CloseElement();
                __builder.AddMarkupContent(107, "\r\n            ");
                __builder.OpenElement(108, "div");
                // Warnings is recounted from Session.AllIssues on each render, so the card always
                // matches the current issue list.
                __builder.AddAttribute(109, "class", "kpi " + (
                                               Warnings > 0 ? "warn" : ""
                ));
                __builder.OpenElement(110, "div");
                __builder.AddAttribute(111, "class", "v");
                __builder.AddContent(112, 
                      Warnings.ToString("N0")
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(113, "<div class=\"l\">warnings (will not block)</div>");
                __builder.CloseElement();
                __builder.AddMarkupContent(114, "\r\n            ");
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "class", "kpi");
                __builder.OpenElement(117, "div");
                __builder.AddAttribute(118, "class", "v");
                // Counts vouchers from the local report's posting preview, not from the server
                // result.
                __builder.AddContent(119, 
                      local.Posting.Vouchers.Count.ToString("N0")
                );
                __builder.CloseElement();
                __builder.AddMarkupContent(120, "<div class=\"l\">vouchers to post</div>");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(121, "div");
                __builder.AddAttribute(122, "class", "tabs");
                // Each tab button only sets _tab; the event callback re-renders the page and the
                // dispatch below picks the content.
                __builder.OpenElement(123, "button");
                __builder.AddAttribute(124, "class", "tab " + (
                                _tab == 0 ? "on" : ""
                ));
                __builder.AddAttribute(125, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                () => _tab = 0
                ));
                __builder.AddContent(126, "Errors & warnings ");
                // The badge counts every non-Info issue, both errors and warnings. It is red when
                // the session has errors and amber when only warnings remain.
                if (Session.AllIssues.Any(i => i.Severity != Severity.Info))
                {
                    __builder.OpenElement(127, "span");
                    __builder.AddAttribute(128, "class", "tag " + (
                                               Session.ErrorCount > 0 ? "tag-bad" : "tag-warn"
                    ));
                    __builder.AddContent(129, 
                                                                                                         Session.AllIssues.Count(i => i.Severity != Severity.Info)
                    );
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(130, "\r\n            ");
                __builder.OpenElement(131, "button");
                __builder.AddAttribute(132, "class", "tab " + (
                                _tab == 1 ? "on" : ""
                ));
                __builder.AddAttribute(133, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                () => _tab = 1
                ));
                __builder.AddContent(134, "How it will post");
                __builder.CloseElement();
                __builder.AddMarkupContent(135, "\r\n            ");
                __builder.OpenElement(136, "button");
                __builder.AddAttribute(137, "class", "tab " + (
                                _tab == 2 ? "on" : ""
                ));
                __builder.AddAttribute(138, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                                                () => _tab = 2
                ));
                __builder.AddContent(139, "Norbeza\'s check");
                __builder.CloseElement();
                __builder.CloseElement();
                // Tab content is produced by the fragment methods below, which read session state
                // at render time rather than when the tab was clicked.
                if (_tab == 0)
                {
                    __builder.AddContent(140, 
                      IssuesTab(local)
                    );
                }
                else if (_tab == 1)
                {
                    __builder.AddContent(141, 
                      PostingTab(local.Posting)
                    );
                }
                else
                {
                    __builder.AddContent(142, 
                      ServerTab()
                    );
                }
            }
            __builder.CloseElement();
        }

        /// <summary>
        /// Returns a fragment that lists errors and warnings for the current filter, with inline
        /// fix boxes where a single stored value can be corrected. The issue list comes from
        /// Session.AllIssues, so the local parameter is not read inside.
        /// </summary>
        RenderFragment IssuesTab(ValidationReport local)
        {
            return __builder =>
            {
                // Info issues are dropped entirely. The rest are ordered by the Severity enum's
                // order and then by section name, so the errors-first layout depends on that enum
                // ordering.
                var visible = Session.AllIssues.Where(i => i.Severity != Severity.Info)
                    .OrderBy(i => i.Severity).ThenBy(i => i.Section).ToList();
                // One entry per section, in the order each section first appears in the sorted
                // list, with its error count and total count.
                var sectionCounts = visible.GroupBy(i => i.Section)
                    .Select(g => (Name: g.Key, Bad: g.Count(i => i.Severity == Severity.Error), Total: g.Count())).ToList();
                // which: severity filter, then section
                var rows = _filter switch
                {
                    "all" => visible,
                    "errors" => visible.Where(i => i.Severity == Severity.Error).ToList(),
                    "warnings" => visible.Where(i => i.Severity == Severity.Warning).ToList(),
                    _ => visible.Where(i => i.Section == _filter).ToList(),
                };

                // Checks the unfiltered list, so the empty state means there are no errors or
                // warnings at all. A filter that matches nothing still shows the bar and an empty
                // card.
                if (visible.Count == 0)
                {
                    __builder.OpenElement(143, "div");
                    __builder.AddAttribute(144, "class", "empty");
                    __builder.OpenElement(145, "div");
                    __builder.AddAttribute(146, "class", "empty-icon");
                    __builder.AddContent(147, (MarkupString)Icons.Check);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(148, "<h3>No errors or warnings</h3>");
                    __builder.AddMarkupContent(149, "<p class=\"muted\">Everything we checked is clean.</p>");
                    __builder.CloseElement();
                    return;
                }

                // Segmented filter bar: fixed All, Errors and Warnings buttons followed by one
                // button per section, each with its count.
                __builder.OpenElement(150, "div");
                __builder.AddAttribute(151, "class", "seg");
                __builder.OpenElement(152, "button");
                __builder.AddAttribute(153, "class", _filter == "all" ? "on" : "");
                __builder.AddAttribute(154, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _filter = "all"));
                __builder.AddContent(155, "All");
                __builder.OpenElement(156, "span");
                __builder.AddAttribute(157, "class", "cnt");
                __builder.AddContent(158, visible.Count);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(159, "\r\n            ");
                __builder.OpenElement(160, "button");
                __builder.AddAttribute(161, "class", _filter == "errors" ? "on" : "");
                __builder.AddAttribute(162, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _filter = "errors"));
                __builder.AddContent(163, "Errors");
                __builder.OpenElement(164, "span");
                __builder.AddAttribute(165, "class", "cnt");
                // Counts come from the unfiltered visible list, so they do not change when another
                // filter is selected.
                __builder.AddContent(166, visible.Count(v => v.Severity == Severity.Error));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(167, "\r\n            ");
                __builder.OpenElement(168, "button");
                __builder.AddAttribute(169, "class", _filter == "warnings" ? "on" : "");
                __builder.AddAttribute(170, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _filter = "warnings"));
                __builder.AddContent(171, "Warnings");
                __builder.OpenElement(172, "span");
                __builder.AddAttribute(173, "class", "cnt");
                __builder.AddContent(174, visible.Count(w => w.Severity == Severity.Warning));
                __builder.CloseElement();
                __builder.CloseElement();
                // The per-section error count is discarded here; only the section name and its
                // total are shown.
                foreach (var (name, _, total) in sectionCounts)
                {
                    __builder.OpenElement(175, "button");
                    // A section button stores the section's raw name, which is why the switch
                    // above sends unknown filter values to a section comparison.
                    __builder.AddAttribute(176, "class", _filter == name ? "on" : "");
                    __builder.AddAttribute(177, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _filter = name));
                    // An empty section name is shown as "General", while the filter still stores
                    // the empty string.
                    __builder.AddContent(178, name.Length == 0 ? "General" : name);
                    __builder.OpenElement(179, "span");
                    __builder.AddAttribute(180, "class", "cnt");
                    __builder.AddContent(181, total);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(182, "\r\n        ");

                __builder.OpenElement(183, "div");
                __builder.AddAttribute(184, "class", "card");
                // Only the first _limit rows of the filtered list are drawn; the button at the end
                // reveals more.
                foreach (var i in rows.Take(_limit))
                {
                    // Resolves the package row behind the issue. A null RowId or an Id absent from
                    // the current build both give null, which hides the inline fix.
                    var row = i.RowId is { } id && ById.TryGetValue(id, out var r) ? r : null;
                    __builder.OpenElement(185, "div");
                    // Anything that is not an error is styled as a warning, since Info issues were
                    // filtered out earlier.
                    __builder.AddAttribute(186, "class", "issue " + (i.Severity == Severity.Error ? "e" : "w"));
                    __builder.OpenElement(187, "div");
                    __builder.AddAttribute(188, "class", "dot");
                    __builder.AddContent(189, i.Severity == Severity.Error ? "!" : "i");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(190, "\r\n                    ");
                    __builder.OpenElement(191, "div");
                    __builder.OpenElement(192, "div");
                    __builder.AddAttribute(193, "class", "msg");
                    __builder.AddContent(194, i.Message);
                    __builder.CloseElement();
                    if (i.Hint is not null)
                    {
                        __builder.OpenElement(195, "div");
                        __builder.AddAttribute(196, "class", "hint");
                        __builder.AddContent(197, i.Hint);
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(198, "div");
                    __builder.AddAttribute(199, "class", "where");
                    __builder.OpenElement(200, "span");
                    __builder.AddAttribute(201, "class", "tag tag-muted");
                    __builder.AddContent(202, i.Section.Length == 0 ? "General" : i.Section);
                    __builder.CloseElement();
                    if (i.Where is not null)
                    {
                        __builder.OpenElement(203, "span");
                        __builder.AddContent(204, i.Where);
                        __builder.CloseElement();
                    }
                    if (i.Field is not null)
                    {
                        __builder.OpenElement(205, "span");
                        __builder.AddMarkupContent(206, "· field ");
                        __builder.OpenElement(207, "code");
                        __builder.AddContent(208, i.Field);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // Issues whose Source equals the server's name carry an extra tag, separating
                    // remote dry-run findings from local ones.
                    if (i.Source == "Norbeza")
                    {
                        __builder.AddMarkupContent(209, "<span class=\"tag tag-info\">Norbeza check</span>");
                    }
                    __builder.CloseElement();
                    // An inline fix is offered only when the row was found, the issue names a
                    // field, and the schema lookup for that row's section finds the field and
                    // marks it non-virtual. A null from either lookup leaves the fix out.
                    if (row is not null && i.Field is not null
                         && DellSchema.Find(row.Section)?.Find(i.Field) is { Virtual: false })
                    {
                        __builder.OpenElement(210, "div");
                        __builder.AddAttribute(211, "class", "fix");
                        __builder.OpenElement(212, "input");
                        __builder.AddAttribute(213, "class", "input");
                        __builder.AddAttribute(214, "placeholder", "Correct value");
                        // Shows the user's unsaved text when there is some, otherwise the issue's
                        // current value, or an empty box when that is null.
                        __builder.AddAttribute(215, "value", Buffer(i));
                        // Each keystroke is stored in _edit but nothing is applied; a null event
                        // value is kept as an empty string.
                        __builder.AddAttribute(216, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => _edit[i] = e.Value?.ToString() ?? string.Empty));
                        // Enter does the same as the Apply button, via OnKey.
                        __builder.AddAttribute(217, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => OnKey(e, i, row)));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(218, "\r\n                                ");
                        __builder.OpenElement(219, "button");
                        __builder.AddAttribute(220, "class", "btn btn-soft btn-sm");
                        // Writes the buffered value into the overrides and re-checks at once; see
                        // Apply.
                        __builder.AddAttribute(221, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Apply(i, row)));
                        __builder.AddContent(222, "Apply & re-check");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(223, "\r\n                    ");
                    __builder.OpenElement(224, "div");
                    // Issues with no row or no field cannot be edited in place, so they get a link
                    // back to the mapping page instead.
                    if (i.RowId is null || i.Field is null)
                    {
                        // batch / general issues are mapping-level - point at the mapping
                        __builder.OpenElement(225, "button");
                        __builder.AddAttribute(226, "class", "btn btn-link btn-sm");
                        __builder.AddAttribute(227, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Nav.NavigateTo("/map")));
                        __builder.AddContent(228, "Fix mapping");
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Paging example: 450 rows with _limit 200 shows 200 rows and "Show 200 more (250
                // hidden)"; one click gives 400 and "50 hidden"; another gives 600 and the button
                // disappears.
                if (rows.Count > _limit)
                {
                    __builder.OpenElement(229, "div");
                    __builder.AddAttribute(230, "class", "issue");
                    __builder.AddAttribute(231, "style", "grid-template-columns:1fr;text-align:center");
                    __builder.OpenElement(232, "button");
                    __builder.AddAttribute(233, "class", "btn btn-line");
                    __builder.AddAttribute(234, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _limit += 200));
                    __builder.AddContent(235, "Show 200 more (");
                    __builder.AddContent(236, rows.Count - _limit);
                    __builder.AddContent(237, " hidden)");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            };
        }

        /// <summary>
        /// Returns a fragment previewing how the import will post: the opening-balance voucher in
        /// full, three summary counts, and a collapsible list of other vouchers.
        /// </summary>
        RenderFragment PostingTab(PostingPreview p) => __builder =>
        {
            // A fixed notice that this tab is read-only, rendered before anything else.
            __builder.AddMarkupContent(238, "<div class=\"alert alert-info\" style=\"margin-bottom:16px\">This is a preview only. Imported history never touches stock or creates new documents beyond what is listed here.</div>");

            // ----- the big one: the opening voucher, fully expanded --------------
            if (p.Opening is { } o)
            {
                // This card appears only when the preview has an opening voucher; otherwise the
                // tab starts at the KPI cards.
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "class", "card");
                __builder.AddAttribute(241, "style", "margin-bottom:16px");
                __builder.OpenElement(242, "div");
                __builder.AddAttribute(243, "class", "card-head");
                __builder.OpenElement(244, "div");
                __builder.AddMarkupContent(245, "<h3>Opening balances</h3>");
                __builder.OpenElement(246, "div");
                __builder.AddAttribute(247, "class", "sub");
                __builder.AddContent(248, "One posted Journal voucher ");
                __builder.OpenElement(249, "code");
                __builder.AddContent(250, o.No);
                __builder.CloseElement();
                // The date part is left out when the voucher has no date; "dd MMM yyyy" gives
                // forms such as "05 Mar 2024".
                __builder.AddContent(251, o.Date is { } date ? " dated " + date.ToString("dd MMM yyyy") : "");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(252, "\r\n                    ");
                __builder.OpenElement(253, "span");
                __builder.AddAttribute(254, "class", "tag " + (o.Balanced ? "tag-ok" : "tag-bad"));
                // When debit and credit totals differ, the absolute difference is shown: Dr
                // 1,000.00 and Cr 950.50 give "Out by 49.50".
                __builder.AddContent(255, o.Balanced ? "Debit = Credit" : $"Out by {Math.Abs(o.Dr - o.Cr):N2}");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(256, "\r\n                ");
                __builder.OpenElement(257, "table");
                __builder.AddAttribute(258, "class", "posting");
                __builder.AddMarkupContent(259, "<thead><tr><th>Ledger / party</th><th class=\"num\">Debit</th><th class=\"num\">Credit</th></tr></thead>\r\n                    ");
                __builder.OpenElement(260, "tbody");
                // Only the first _openLimit ledger lines are listed; the footer totals still cover
                // every line.
                foreach (var line in o.Lines.Take(_openLimit))
                {
                    __builder.OpenElement(261, "tr");
                    __builder.OpenElement(262, "td");
                    __builder.AddContent(263, line.Ledger);
                    __builder.CloseElement();
                    __builder.OpenElement(264, "td");
                    __builder.AddAttribute(265, "class", "num");
                    // A zero amount is left blank so each line shows only its debit or its credit
                    // side.
                    __builder.AddContent(266, line.Dr == 0 ? "" : line.Dr.ToString("N2"));
                    __builder.CloseElement();
                    __builder.OpenElement(267, "td");
                    __builder.AddAttribute(268, "class", "num");
                    __builder.AddContent(269, line.Cr == 0 ? "" : line.Cr.ToString("N2"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(270, "\r\n                    ");
                __builder.OpenElement(271, "tfoot");
                __builder.OpenElement(272, "tr");
                __builder.OpenElement(273, "td");
                __builder.AddContent(274, "Total (");
                // The count in the footer is the full number of lines, not the number currently
                // displayed.
                __builder.AddContent(275, o.Lines.Count);
                __builder.AddContent(276, " ledgers)");
                __builder.CloseElement();
                __builder.OpenElement(277, "td");
                __builder.AddAttribute(278, "class", "num");
                // Footer totals are the voucher's own Dr and Cr values, not a sum over the lines
                // shown.
                __builder.AddContent(279, o.Dr.ToString("N2"));
                __builder.CloseElement();
                __builder.OpenElement(280, "td");
                __builder.AddAttribute(281, "class", "num");
                __builder.AddContent(282, o.Cr.ToString("N2"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // Shown only while lines remain hidden; each click adds 200 more.
                if (o.Lines.Count > _openLimit)
                {
                    __builder.OpenElement(283, "div");
                    __builder.AddAttribute(284, "style", "padding:10px;text-align:center");
                    __builder.OpenElement(285, "button");
                    __builder.AddAttribute(286, "class", "btn btn-line btn-sm");
                    __builder.AddAttribute(287, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _openLimit += 200));
                    __builder.AddContent(288, "Show more");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // Three summary cards in a fixed three-column grid: opening bills, invoice-history
            // bills and items with opening stock.
            __builder.OpenElement(289, "div");
            __builder.AddAttribute(290, "class", "kpis");
            __builder.AddAttribute(291, "style", "grid-template-columns:repeat(3,1fr)");
            __builder.OpenElement(292, "div");
            __builder.AddAttribute(293, "class", "kpi");
            __builder.OpenElement(294, "div");
            __builder.AddAttribute(295, "class", "v");
            __builder.AddContent(296, p.OpeningBills.ToString("N0"));
            __builder.CloseElement();
            __builder.OpenElement(297, "div");
            __builder.AddAttribute(298, "class", "l");
            __builder.AddMarkupContent(299, "opening bills · ");
            __builder.AddContent(300, p.OpeningBillsTotal.ToString("N2"));
            __builder.AddContent(301, " outstanding (bill-wise)");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(302, "\r\n            ");
            __builder.OpenElement(303, "div");
            __builder.AddAttribute(304, "class", "kpi");
            __builder.OpenElement(305, "div");
            __builder.AddAttribute(306, "class", "v");
            // Sales and purchase bills are added together for the headline figure and listed
            // separately in the label.
            __builder.AddContent(307, (p.SalesBills + p.PurchaseBills).ToString("N0"));
            __builder.CloseElement();
            __builder.OpenElement(308, "div");
            __builder.AddAttribute(309, "class", "l");
            __builder.AddContent(310, "bills saved as invoice history (");
            __builder.AddContent(311, p.SalesBills);
            __builder.AddContent(312, " sales, ");
            __builder.AddContent(313, p.PurchaseBills);
            __builder.AddContent(314, " purchase) - no ledger posting");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(315, "\r\n            ");
            __builder.OpenElement(316, "div");
            __builder.AddAttribute(317, "class", "kpi");
            __builder.OpenElement(318, "div");
            __builder.AddAttribute(319, "class", "v");
            __builder.AddContent(320, p.ItemsWithStock.ToString("N0"));
            __builder.CloseElement();
            __builder.OpenElement(321, "div");
            __builder.AddAttribute(322, "class", "l");
            __builder.AddMarkupContent(323, "items with opening stock · value ");
            __builder.AddContent(324, p.StockValue.ToString("N2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // ----- all the other vouchers --------------------------------------
            __builder.OpenElement(325, "div");
            // Card listing every non-opening voucher; each header expands to show that voucher's
            // lines.
            __builder.AddAttribute(326, "class", "card");
            __builder.OpenElement(327, "div");
            __builder.AddAttribute(328, "class", "card-head");
            __builder.OpenElement(329, "div");
            __builder.AddMarkupContent(330, "<h3>Vouchers</h3>");
            __builder.OpenElement(331, "div");
            __builder.AddAttribute(332, "class", "sub");
            __builder.AddContent(333, p.Vouchers.Count.ToString("N0"));
            __builder.AddContent(334, " posted entries, in date order");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The empty message is added, but the padded container below is still rendered even
            // with no vouchers.
            if (p.Vouchers.Count == 0)
            {
                __builder.AddMarkupContent(335, "<div class=\"card-pad mini\">No vouchers in this migration.</div>");
            }
            __builder.OpenElement(336, "div");
            __builder.AddAttribute(337, "class", "card-pad");
            __builder.AddAttribute(338, "style", "padding-top:14px");
            // Only the first _vchLimit vouchers are drawn; "Show 50 more" extends the list.
            foreach (var v in p.Vouchers.Take(_vchLimit))
            {
                // Expanded state is read once per voucher, and that value drives both the arrow
                // and the line table.
                var open = _open.Contains(v);
                __builder.OpenElement(339, "div");
                __builder.AddAttribute(340, "class", "vch");
                __builder.OpenElement(341, "div");
                __builder.AddAttribute(342, "class", "vch-h");
                // Clicking anywhere on the header row flips the voucher in _open, and the
                // re-render shows or hides its table.
                __builder.AddAttribute(343, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Toggle(v)));
                __builder.OpenElement(344, "span");
                __builder.AddContent(345, open ? "▾" : "▸");
                __builder.CloseElement();
                __builder.AddMarkupContent(346, "\r\n                            ");
                __builder.OpenElement(347, "span");
                __builder.AddAttribute(348, "class", "t");
                __builder.AddContent(349, v.Kind);
                __builder.AddContent(350, " ");
                __builder.AddContent(351, v.No);
                __builder.CloseElement();
                __builder.AddMarkupContent(352, "\r\n                            ");
                __builder.OpenElement(353, "span");
                __builder.AddAttribute(354, "class", "d");
                // A voucher without a date renders nothing in this slot.
                __builder.AddContent(355, v.Date?.ToString("dd MMM yyyy"));
                __builder.CloseElement();
                __builder.AddMarkupContent(356, "\r\n                            <span class=\"spacer\"></span>\r\n                            ");
                __builder.OpenElement(357, "span");
                __builder.AddAttribute(358, "class", "mini");
                __builder.AddContent(359, v.Lines.Count);
                __builder.AddMarkupContent(360, " lines · ");
                // The header shows the debit total only; a voucher that is not balanced is flagged
                // by the tag next to it.
                __builder.AddContent(361, v.Dr.ToString("N2"));
                __builder.CloseElement();
                __builder.AddMarkupContent(362, "\r\n                            ");
                __builder.OpenElement(363, "span");
                __builder.AddAttribute(364, "class", "tag " + (v.Balanced ? "tag-ok" : "tag-bad"));
                __builder.AddContent(365, v.Balanced ? "balanced" : "not balanced");
                __builder.CloseElement();
                __builder.CloseElement();
                // Expanded vouchers show every line with no paging, unlike the opening voucher.
                if (open)
                {
                    __builder.OpenElement(366, "table");
                    __builder.AddAttribute(367, "class", "posting");
                    __builder.AddMarkupContent(368, "<thead><tr><th>Ledger</th><th class=\"num\">Debit</th><th class=\"num\">Credit</th></tr></thead>\r\n                                ");
                    __builder.OpenElement(369, "tbody");
                    foreach (var line in v.Lines)
                    {
                        __builder.OpenElement(370, "tr");
                        __builder.OpenElement(371, "td");
                        __builder.AddContent(372, line.Ledger);
                        __builder.CloseElement();
                        __builder.OpenElement(373, "td");
                        __builder.AddAttribute(374, "class", "num");
                        __builder.AddContent(375, line.Dr == 0 ? "" : line.Dr.ToString("N2"));
                        __builder.CloseElement();
                        __builder.OpenElement(376, "td");
                        __builder.AddAttribute(377, "class", "num");
                        __builder.AddContent(378, line.Cr == 0 ? "" : line.Cr.ToString("N2"));
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Each click adds 50; the button disappears once every voucher is listed.
            if (p.Vouchers.Count > _vchLimit)
            {
                __builder.OpenElement(379, "div");
                __builder.AddAttribute(380, "style", "text-align:center");
                __builder.OpenElement(381, "button");
                __builder.AddAttribute(382, "class", "btn btn-line btn-sm");
                __builder.AddAttribute(383, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _vchLimit += 50));
                __builder.AddContent(384, "Show 50 more");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        };

        /// <summary>
        /// Returns a fragment for the last remote dry run: an empty state when none is stored,
        /// otherwise a header with time, summary and pass/fail tag plus one row per section that
        /// had records.
        /// </summary>
        RenderFragment ServerTab() => __builder =>
        {
            // With no stored server result the tab explains why and stops, so nothing below reads
            // a null result.
            if (Session.Server is not { } s)
            {
                __builder.OpenElement(385, "div");
                __builder.AddAttribute(386, "class", "empty");
                __builder.OpenElement(387, "div");
                __builder.AddAttribute(388, "class", "empty-icon");
                __builder.AddContent(389, (MarkupString)Icons.Shield);
                __builder.CloseElement();
                __builder.AddMarkupContent(390, "<h3>Not checked with Norbeza yet</h3>\r\n                ");
                __builder.OpenElement(391, "p");
                __builder.AddAttribute(392, "class", "muted");
                // The message depends on the local report: local errors mean the server is not
                // asked yet. A null report falls through to the "press Validate" text.
                __builder.AddContent(393, Session.Local is { Errors: > 0 }
                    ? "Fix your errors first - Norbeza is only asked once your own checks are clean, so its servers are never loaded with bad data."
                    : "Press Validate to run Norbeza's dry run. Nothing is saved.");
                __builder.CloseElement();
                __builder.CloseElement();
                return;
            }

            __builder.OpenElement(394, "div");
            __builder.AddAttribute(395, "class", "card");
            __builder.OpenElement(396, "div");
            __builder.AddAttribute(397, "class", "card-head");
            __builder.OpenElement(398, "div");
            __builder.AddMarkupContent(399, "<h3>Norbeza's dry run</h3>");
            __builder.OpenElement(400, "div");
            __builder.AddAttribute(401, "class", "sub");
            // Only the time of day is shown, formatted as 24-hour "HH:mm:ss".
            __builder.AddContent(402, s.At.ToString("HH:mm:ss"));
            __builder.AddMarkupContent(403, " · ");
            // Prefers the summary and falls back to the failure text when the summary is null.
            __builder.AddContent(404, s.Summary ?? s.Failure);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(405, "\r\n                ");
            __builder.OpenElement(406, "span");
            // "Passed" needs both a successful run and zero server errors; either failing shows
            // "Errors found".
            __builder.AddAttribute(407, "class", "tag " + (s.Success && s.ErrorCount == 0 ? "tag-ok" : "tag-bad"));
            __builder.AddContent(408, s.Success && s.ErrorCount == 0 ? "Passed" : "Errors found");
            __builder.CloseElement();
            __builder.CloseElement();
            // Sections with no records are left out.
            foreach (var sec in s.Sections.Where(x => x.Rows > 0))
            {
                __builder.OpenElement(409, "div");
                __builder.AddAttribute(410, "class", "section-row");
                __builder.OpenElement(411, "div");
                __builder.OpenElement(412, "b");
                __builder.AddContent(413, sec.Name);
                __builder.CloseElement();
                __builder.OpenElement(414, "div");
                __builder.AddAttribute(415, "class", "mini");
                __builder.AddContent(416, sec.Summary);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(417, "\r\n                    ");
                __builder.OpenElement(418, "div");
                __builder.AddAttribute(419, "class", "num-r");
                __builder.AddMarkupContent(420, "<div class=\"mini\">records</div>");
                __builder.AddContent(421, sec.Rows.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(422, "\r\n                    ");
                __builder.OpenElement(423, "div");
                __builder.AddAttribute(424, "class", "num-r");
                __builder.AddMarkupContent(425, "<div class=\"mini\">create</div>");
                __builder.AddContent(426, sec.Created.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(427, "\r\n                    ");
                __builder.OpenElement(428, "div");
                __builder.AddAttribute(429, "class", "num-r");
                __builder.AddMarkupContent(430, "<div class=\"mini\">update</div>");
                __builder.AddContent(431, sec.Updated.ToString("N0"));
                __builder.CloseElement();
                __builder.AddMarkupContent(432, "\r\n                    ");
                __builder.OpenElement(433, "span");
                // Maps the status text to a colour: "OK" is green, "Errors" is red, and any other
                // value is muted. The raw status is shown as the label.
                __builder.AddAttribute(434, "class", "tag " + (sec.Status == "OK" ? "tag-ok" : sec.Status == "Errors" ? "tag-bad" : "tag-muted"));
                __builder.AddContent(435, sec.Status);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        };

        /// <summary>Allow deep-linking to the server tab.</summary>
        [SupplyParameterFromQuery(Name = "tab")] public int? TabQuery { get; set; }

        /// <summary>
        /// Applies the "tab" query value on each parameter update, but only in the range 0 to 2.
        /// For example "?tab=2" opens the server tab, while "?tab=5" or no value leaves the current
        /// tab unchanged.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (TabQuery is { } t and >= 0 and <= 2)
            {
                _tab = t;
            }
        }

        /// <summary>
        /// Built on first use from the current build's rows, or from an empty list when there is no
        /// build, and cached until OnChanged clears it. ToDictionary throws if two rows share an
        /// Id.
        /// </summary>
        Dictionary<int, PackageRow> ById => _byId ??= (Session.Build?.Rows ?? new()).ToDictionary(r => r.Id);
        /// <summary>
        /// Warnings only; errors are counted by the session itself, and Info issues are ignored.
        /// </summary>
        int Warnings => Session.AllIssues.Count(i => i.Severity == Severity.Warning);

        /// <summary>
        /// Sends the user to /source when there is nothing to validate. Otherwise it subscribes to
        /// session changes and runs the local checks once if no report exists yet.
        /// </summary>
        protected override void OnInitialized()
        {
            if (!Session.HasSource)
            {
                // Uses replace so the browser history does not keep this page, and the back button
                // does not return here only to redirect again.
                Nav.NavigateTo("/source", replace: true);
                return;
            }
            // Must be removed again in Dispose, or the session would keep calling into this
            // component after it has gone.
            Session.Changed += OnChanged;
            if (Session.Local is null)
            {
                // Produces Session.Local, which the whole page body below the header depends on.
                Session.Revalidate();
            }
        }

        /// <summary>
        /// Dropping the row cache first ensures a new build is picked up. The re-render is routed
        /// through InvokeAsync because the event may be raised outside the renderer's context.
        /// </summary>
        void OnChanged() { _byId = null; InvokeAsync(StateHasChanged); }
        /// <summary>
        /// Value shown in a fix box: the user's typed text if any exists, else the issue's value,
        /// else an empty string.
        /// </summary>
        string Buffer(Issue i) => _edit.TryGetValue(i, out var v) ? v : i.Value ?? "";
        /// <summary>
        /// HashSet.Remove returns false when the voucher was not expanded, and in that case it is
        /// added, so one call flips the state.
        /// </summary>
        void Toggle(PostingVoucher v) { if (!_open.Remove(v)) { _open.Add(v); } }

        /// <summary>Save a fix into the overrides and re-check immediately.</summary>
        void Apply(Issue i, PackageRow row)
        {
            // Without a field there is nothing to override; the render code only offers Apply when
            // a field exists.
            if (i.Field is null)
            {
                return;
            }
            // Falls back to the issue's original value when nothing was typed, so pressing Apply
            // unchanged writes back the current value.
            var v = _edit.TryGetValue(i, out var e) ? e : i.Value ?? "";
            // The override is keyed by the row's table, its source row and the field, and the
            // value is trimmed first, so "  42 " is stored as "42".
            Session.Overrides.Set(row.TableId, row.SourceRow, i.Field, v.Trim());
            // Re-runs the local checks so the issue list and gates reflect the corrected value
            // without a separate Validate click.
            Session.Revalidate();
        }

        /// <summary>
        /// Runs the checks in a fixed order: local checks first, then company and Fy prerequisites,
        /// then the remote dry run. Each earlier stage can stop the later ones, and only a run that
        /// returns real results replaces Session.Server.
        /// </summary>
        async Task ValidateAsync()
        {
            // Clears any message from a previous attempt so an old failure does not linger over a
            // new result.
            _failure = null;
            // The local report is refreshed first so the error test below sees the current data,
            // including any fixes applied since the last run.
            Session.Revalidate();
            if (Session.Local is { Errors: > 0 })
            {
                _tab = 0;                    // the errors tab is obviously what to show
                // Narrows the list to errors so the blocking items are on screen at once.
                _filter = "errors";
                return;
            }
            // The remote run also needs Session.Fy and a company chosen through Auth; without both
            // the page shows a message and no run starts.
            if (Session.Fy is null || !Auth.HasCompany)
            {
                _failure = "Choose the target company and financial year first.";
                return;
            }

            // Setting this before the await switches the header to Cancel and the gate to the
            // progress banner.
            _running = true;
            // A new run starts from the first stage, not where the last one stopped.
            _progress = new RunProgress("Starting", 0, null);
            // A new source is created for each run, the ended run's released; Cancel and Dispose
            // act on whichever run is current.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            try
            {
                // The Progress callback stores each report and asks for a re-render through
                // InvokeAsync, so the banner tracks the runner's stages while the await is
                // pending.
                var outcome = await Runner.RunAsync(true,
                    new Progress<RunProgress>(p => { _progress = p; InvokeAsync(StateHasChanged); }),
                    _cts.Token);
                // A failure with no sections and no issues means the run produced nothing to show.
                // The message goes to _failure and the previous Session.Server is kept.
                if (outcome.Failure is not null && outcome.Sections.Count == 0 && outcome.Issues.Count == 0)
                {
                    _failure = outcome.Failure;
                    return;
                }
                // Storing the outcome on the session is what the gate and the server tab read
                // afterwards.
                Session.Server = outcome;
                // Shows the issues tab when the server found errors and the server tab when it
                // found none; the filter resets to "all".
                _tab = outcome.ErrorCount > 0 ? 0 : 2;
                _filter = "all";
            }
            catch (Exception ex)
            {
                // Any exception from the run is turned into page text instead of escaping from the
                // click handler.
                _failure = "The check could not finish: " + ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the early return for an empty failure, so the
                // page never stays stuck in the running state.
                _running = false;
                // Lets the session notify its listeners, including this page through OnChanged, so
                // every view re-renders with the final state.
                Session.Notify();
            }
        }

        /// <summary>
        /// Only Enter triggers Apply; all other keys just keep typing into the buffer.
        /// </summary>
        void OnKey(KeyboardEventArgs e, Issue i, PackageRow row) { if (e.Key == "Enter") { Apply(i, row); } }
        /// <summary>
        /// Only signals the token; the run stops when the runner observes it, and ValidateAsync's
        /// finally block then clears the running state.
        /// </summary>
        void Cancel() => _cts?.Cancel();

        /// <summary>
        /// Unsubscribes from session changes and cancels any run still in flight, so a run that
        /// finishes after the page is left does not keep reporting progress into it.
        /// </summary>
        public void Dispose()
        {
            Session.Changed -= OnChanged;
            _cts?.Cancel();
        }
    }
}
