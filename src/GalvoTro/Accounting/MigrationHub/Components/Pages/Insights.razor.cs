/*
 * Shows a two-tab page: the upload tab hosts DataUploadFlow with the injected upload host, and the
 * history tab lists batches fetched from InsightsApi for the current company. ShowUpload,
 * ShowHistoryAsync, LoadAsync and UndoAsync change the shared fields _tab, _error, _batches,
 * _confirm and _busy. BuildRenderTree reads those fields on the next render. Removing a batch
 * takes two clicks: the first arms the row by storing its id in _confirm, and the second calls the
 * API and then reloads the list. Errors from either API call go into _error and appear above
 * whichever tab is active.
 */
namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvoTro.Accounting.MigrationHub.Components.Layout;
using GalvoTro.Accounting.MigrationHub.Services;
using UploadFlow;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>The Data Upload wizard plus its history.</summary>
[Layout(typeof(AppLayout))]
[Route("/upload")]
[Route("/insights")]
public class Insights : ComponentBase
{
    [Inject] private AuthService Auth { get; set; } = null!;
    [Inject] private InsightsApi Api { get; set; } = null!;
    [Inject] private IUploadHost Host { get; set; } = null!;

    /// <summary>
    /// Any value other than "upload" renders the history card, so only the two literals set by
    /// ShowUpload and ShowHistoryAsync are expected here.
    /// </summary>
    private string _tab = "upload";
    /// <summary>
    /// While non-null, this is shown as a red alert above the tab contents. Switching tabs and each
    /// removal attempt clear it.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Null renders a spinner in place of the table. An empty list renders the table with a single
    /// "Nothing yet." row.
    /// </summary>
    private List<InsightsBatch>? _batches;
    /// <summary>
    /// Holds the BatchId of the row whose Remove button is armed, and 0 means no row is armed. Only
    /// one row can be armed at a time.
    /// </summary>
    private long _confirm;
    private bool _busy;

    /// <summary>
    /// The sequence numbers passed to each builder call must stay fixed per call site so Blazor's
    /// diff can match frames. Numbers inside the foreach therefore repeat for every row.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "page");
        __builder.AddMarkupContent(2, "<header class=\"page-head\"><div><h1>Upload data</h1>\r\n            <p class=\"muted\">Any Excel or CSV file: choose where it goes, check it, then import it with live progress.</p></div></header>\r\n\r\n    ");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "seg");
        __builder.AddAttribute(5, "style", "margin:0 0 14px");
        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "class", _tab == "upload" ? "on" : "");
        __builder.AddAttribute<MouseEventArgs>(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowUpload));
        __builder.AddContent(9, "Upload");
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenElement(11, "button");
        __builder.AddAttribute(12, "class", _tab == "history" ? "on" : "");
        // The history tab cannot be opened from this button until Auth.HasCompany is true. The
        // history card puts Auth.CompanyName in its heading.
        __builder.AddAttribute(13, "disabled", !Auth.HasCompany);
        __builder.AddAttribute<MouseEventArgs>(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistoryAsync));
        __builder.AddContent(15, "Business Insights history");
        __builder.CloseElement();
        __builder.CloseElement();
        if (_error != null)
        {
            __builder.OpenElement(16, "div");
            __builder.AddAttribute(17, "class", "alert alert-danger");
            __builder.AddAttribute(18, "style", "margin-bottom:12px");
            __builder.AddContent(19, _error);
            __builder.CloseElement();
        }
        if (_tab == "upload")
        {
            // When the tab switches away, DataUploadFlow leaves the render tree, so its
            // in-progress state is discarded.
            __builder.OpenComponent<DataUploadFlow>(20);
            __builder.AddComponentParameter(21, "Host", Host);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "card");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "card-head");
            __builder.OpenElement(26, "div");
            __builder.OpenElement(27, "h3");
            __builder.AddContent(28, Auth.CompanyName);
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "<div class=\"sub\">Uploads and refreshes of Business Insights data</div>");
            __builder.CloseElement();
            __builder.CloseElement();
            if (_batches == null)
            {
                __builder.AddMarkupContent(30, "<div class=\"card-pad\"><span class=\"spinner dark\"></span></div>");
            }
            else
            {
                __builder.OpenElement(31, "table");
                __builder.AddAttribute(32, "class", "tbl");
                __builder.AddMarkupContent(33, "<thead><tr><th>When</th><th>Source</th><th>File</th><th>Period</th><th>Loaded</th><th>Left out</th><th>Status</th><th></th></tr></thead>\r\n                    ");
                __builder.OpenElement(34, "tbody");
                foreach (InsightsBatch batch in _batches)
                {
                    __builder.OpenElement(35, "tr");
                    __builder.OpenElement(36, "td");
                    // ToLocalTime converts using the time zone of the process running this
                    // component.
                    __builder.AddContent(37, batch.CreatedOn.ToLocalTime().ToString("dd MMM yy, h:mm tt"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(38, "\r\n                                ");
                    __builder.OpenElement(39, "td");
                    // Only "LIVE" is labelled Books. Every other source, including "UPLOAD", is
                    // labelled Upload.
                    __builder.AddContent(40, batch.DataSource == "LIVE" ? "Books" : "Upload");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(41, "\r\n                                ");
                    __builder.OpenElement(42, "td");
                    __builder.AddContent(43, batch.FileName ?? "Accounting books");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(44, "\r\n                                ");
                    __builder.OpenElement(45, "td");
                    // A missing start period shows "-". Otherwise both ends are joined with " to
                    // ".
                    __builder.AddContent(46, batch.PeriodFrom == null ? "-" : batch.PeriodFrom + " to " + batch.PeriodTo);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(47, "\r\n                                ");
                    __builder.OpenElement(48, "td");
                    // N0 adds group separators and no decimals, so 12345 becomes "12,345" in an
                    // English culture.
                    __builder.AddContent(49, batch.RowsLoaded.ToString("N0"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(50, "\r\n                                ");
                    __builder.OpenElement(51, "td");
                    __builder.AddContent(52, batch.RowsRejected.ToString("N0"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(53, "\r\n                                ");
                    __builder.OpenElement(54, "td");
                    // Only "Review" is renamed. Every other status is shown exactly as the API
                    // returns it.
                    __builder.AddContent(55, batch.Status == "Review" ? "Being checked" : batch.Status);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(56, "\r\n                                ");
                    __builder.OpenElement(57, "td");
                    // Remove is offered only when the source is "UPLOAD" and the status is "Done"
                    // or "Review". A LIVE row, or an UPLOAD row with any other status, gets an
                    // empty cell.
                    bool canRemove = batch.DataSource == "UPLOAD";
                    if (canRemove)
                    {
                        string status = batch.Status;
                        bool isSettled;
                        if (status == "Done" || status == "Review")
                        {
                            isSettled = true;
                        }
                        else
                        {
                            isSettled = false;
                        }
                        canRemove = isSettled;
                    }
                    if (canRemove)
                    {
                        // The armed row swaps its button for a primary-styled confirm button, and
                        // that second click is what calls UndoAsync.
                        if (_confirm == batch.BatchId)
                        {
                            __builder.OpenElement(58, "button");
                            __builder.AddAttribute(59, "class", "btn btn-sm btn-primary");
                            __builder.AddAttribute(60, "disabled", _busy);
                            // The lambda captures the foreach variable, which is fresh on every
                            // iteration, so each button undoes its own row's batch.
                            __builder.AddAttribute<MouseEventArgs>(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UndoAsync(batch)));
                            __builder.AddContent(62, "Click again to remove");
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(63, "button");
                            __builder.AddAttribute(64, "class", "btn btn-sm btn-line");
                            __builder.AddAttribute(65, "disabled", _busy);
                            __builder.AddAttribute<MouseEventArgs>(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                            {
                                // The first click only arms the row. Storing this id re-renders
                                // the table with the confirm button here and disarms any row armed
                                // earlier.
                                _confirm = batch.BatchId;
                            }));
                            __builder.AddContent(67, "Remove");
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The empty-state row is added after the loop inside tbody. Its colspan of 8
                // matches the eight header columns.
                if (_batches.Count == 0)
                {
                    __builder.AddMarkupContent(68, "<tr><td colspan=\"8\" class=\"muted\">Nothing yet.</td></tr>");
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// _batches is left as it is, because ShowHistoryAsync refetches it on the next visit anyway.
    /// </summary>
    private void ShowUpload()
    {
        _tab = "upload";
        _error = null;
    }

    private async Task ShowHistoryAsync()
    {
        _tab = "history";
        _error = null;
        // Nulling the list first makes the spinner show while the request runs. Blazor renders an
        // async handler at its first pending await and again once it finishes.
        _batches = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The history returned here is whatever the API scopes it to; no company id is passed.
        InsightsApi.Result<List<InsightsBatch>> hist = await Api.HistoryAsync();
        if (!hist.Ok)
        {
            _error = hist.Message;
        }
        // On failure _batches still becomes a list (the returned value or an empty one), so the
        // spinner stops and "Nothing yet." can appear under the error.
        _batches = hist.Value ?? [];
    }

    private async Task UndoAsync(InsightsBatch batch)
    {
        // _busy disables every Remove button until the call returns, and _confirm drops to 0 so no
        // row stays armed whatever the outcome. An earlier removal's error gives way to this one's.
        _busy = true;
        _confirm = 0L;
        _error = null;
        InsightsApi.Result<InsightsBatch> r = await Api.UndoAsync(batch.BatchId);
        _busy = false;
        if (!r.Ok)
        {
            // On failure the method returns without reloading, so the table keeps its previous
            // rows alongside the error.
            _error = r.Message;
            return;
        }
        // _batches is not nulled before this reload, so the old rows stay visible until the
        // refreshed list replaces them.
        await LoadAsync();
    }
}
