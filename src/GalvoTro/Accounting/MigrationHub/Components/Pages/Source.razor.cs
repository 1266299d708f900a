/*
 * Renders the page where the user picks the system their data currently lives in, reads data from
 * it, and loads the result into the shared MigrationSession. Clicking a source card calls Choose,
 * which sets _sel. The panel for that source then offers one way in: a live connection
 * (FindCompaniesAsync, then ReadLiveAsync), a password-protected file (PickMiniAsync) or exported
 * files (PickFilesAsync). Each of these produces a SourceReadResult and hands it to Accept, which
 * either shows an error or stores the result in the session. The fields _busy and _error are
 * shared by all of these paths: _busy disables every action button and shows a spinner while a
 * read runs, and _error appears as an alert in the panel. Once the session holds a source, a
 * summary of the tables it read is shown, with a Continue button to /target.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using GalvoTro.Accounting.MigrationHub.Components.Layout;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

/// <summary>
/// The page is served at /source and sends the user on to /target once a read has been accepted.
/// </summary>
[Layout(typeof(AppLayout))]
[Route("/source")]
public class Source : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// The session outlives this component, so its data is still loaded when the user comes back to
    /// this page, and OnInitialized restores the selection from it.
    /// </summary>
    [Inject] private MigrationSession Session { get; set; } = default!;

    /// <summary>
    /// Stays null until a card is clicked or OnInitialized restores it from the session. While it
    /// is null no panel is rendered, so no action button that leads to Accept can be pressed.
    /// </summary>
    private SourceSystem? _sel;
    /// <summary>
    /// Holds 0 for the live connection tab and 1 for the file tab. It only matters when the chosen
    /// source is of kind SourceKind.Tally, and Choose resets it to 0.
    /// </summary>
    private int _tab;
    private string _host = "localhost";
    /// <summary>
    /// Kept as text so the input can bind to it directly. Callers parse it and fall back to 9000
    /// when it is not a number.
    /// </summary>
    private string _port = "9000";
    /// <summary>
    /// While this list is empty, RenderLive stops after the "Find companies" button, hiding the
    /// company, date and read controls.
    /// </summary>
    private List<string> _companies = new();
    private string _company = "";
    /// <summary>
    /// Defaults to an April-to-March year that contains today. If today is in February of year Y,
    /// _from is 1 April of Y−1 and _to is 31 March of Y; from April onward the range starts in Y
    /// and ends in Y+1. OnInitialized replaces both values when the session has a financial year.
    /// </summary>
    private DateTime _from = new(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
    private DateTime _to = new(DateTime.Today.Month >= 4 ? DateTime.Today.Year + 1 : DateTime.Today.Year, 3, 31);
    /// <summary>
    /// Cleared by Choose and after a Mini Billing read that does not throw.
    /// </summary>
    private string _password = "";
    private bool _busy;
    private string? _error;

    /// <summary>
    /// Each literal sequence number identifies one call site for the renderer's diff. Repeating a
    /// number inside a loop is expected, but two different call sites must never share a number.
    /// The panel and the read summary are controlled separately, so either, both or neither can
    /// appear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        builder.AddMarkupContent(2, "<header class=\"page-head\"><div><h1>Where is your data today?</h1>\n            <p class=\"muted\">Pick your current system. We only read from it - nothing in your old software is changed.</p></div></header>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sources");
        foreach (var s in SourceCatalog.All)
        {
            builder.OpenElement(5, "button");
            // The match is by Id rather than by reference, so a SourceSystem restored through
            // SourceCatalog.Find still shows as selected.
            builder.AddAttribute(6, "class", "src " + (_sel?.Id == s.Id ? "is-selected" : ""));
            // In C#, each foreach iteration has its own s, so every card's handler passes its own
            // source to Choose.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(s)));

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "src-logo");
            builder.AddAttribute(10, "style", "background:" + s.Color);
            builder.AddContent(11, s.Glyph);
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "src-name");
            builder.AddContent(14, s.Name);
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "src-sub");
            builder.AddContent(17, s.Sub);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        if (_sel is not null)
        {
            RenderPanel(builder, _sel);
        }

        if (Session.HasSource)
        {
            RenderReadSummary(builder);
        }

        builder.CloseElement();
    }

    /// <summary>Instructions and the way in for the chosen system.</summary>
    private void RenderPanel(RenderTreeBuilder builder, SourceSystem sel)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card panel");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "card-head");
        builder.OpenElement(24, "div");
        builder.OpenElement(25, "h3");
        builder.AddContent(26, sel.Name);
        builder.CloseElement();
        builder.AddMarkupContent(27, "<div class=\"sub\">How to get your data out</div>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card-pad");

        builder.OpenElement(30, "ol");
        builder.AddAttribute(31, "class", "steps-list");
        foreach (var step in sel.HowTo)
        {
            builder.OpenElement(32, "li");
            builder.AddContent(33, step);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Only the Tally kind gets tabs. Other kinds get a fixed spacer, so the content below
        // starts at the same height either way.
        var isTally = sel.Kind == SourceKind.Tally;
        if (isTally)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "tabs");
            builder.AddAttribute(36, "style", "margin-top:18px");

            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "tab " + (_tab == 0 ? "on" : ""));
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = 0));
            builder.AddContent(40, "Connect to Tally");
            builder.CloseElement();

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "tab " + (_tab == 1 ? "on" : ""));
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = 1));
            builder.AddContent(44, "XML export file");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(45, "<div style=\"height:18px\"></div>");
        }

        // Tally with tab 0 shows the live form and MiniBilling shows the password form. Everything
        // else, including Tally with tab 1, goes to the file picker, and isTally adds the XML
        // mention there.
        if (isTally && _tab == 0)
        {
            RenderLive(builder);
        }
        else if (sel.Kind == SourceKind.MiniBilling)
        {
            RenderMini(builder);
        }
        else
        {
            RenderFiles(builder, isTally);
        }

        // Errors from all three read paths appear here, inside the panel, because every action
        // that sets _error is reachable only when a source is selected.
        if (_error != null)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "alert alert-danger");
            builder.AddAttribute(48, "style", "margin-top:14px");
            builder.AddContent(49, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLive(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "grid-2");

        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "class", "field-l");
        builder.AddMarkupContent(54, "<span>Tally address</span>");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "class", "input");
        builder.AddAttribute(57, "value", BindConverter.FormatValue(_host));
        // The binder updates _host on the change event, so the field is written when the input
        // loses focus rather than on every keystroke. SetUpdatesAttributeName tells the renderer
        // that the element itself changes "value", so the diff stays in step with what the user
        // typed.
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, v => _host = v, _host));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "label");
        builder.AddAttribute(60, "class", "field-l");
        builder.AddMarkupContent(61, "<span>Port</span>");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "class", "input");
        builder.AddAttribute(64, "value", BindConverter.FormatValue(_port));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, v => _port = v, _port));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "row");
        builder.AddAttribute(68, "style", "margin-top:12px");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn btn-soft");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FindCompaniesAsync));
        builder.AddAttribute(72, "disabled", _busy);
        // The Find button shows a spinner only while busy and no companies are loaded yet. Once
        // companies are listed, a running read shows its spinner on the Read button instead.
        if (_busy && _companies.Count == 0)
        {
            builder.AddMarkupContent(73, "<span class=\"spinner\"></span>");
        }
        builder.AddContent(74, "Find companies");
        builder.CloseElement();
        builder.CloseElement();

        // Nothing below this point is useful until a company list exists.
        if (_companies.Count == 0)
        {
            return;
        }

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "grid-2");
        builder.AddAttribute(77, "style", "margin-top:14px");

        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "class", "field-l");
        builder.AddMarkupContent(80, "<span>Company in Tally</span>\n                                ");
        builder.OpenElement(81, "select");
        builder.AddAttribute(82, "class", "input");
        // FindCompaniesAsync sets _company to the first listed name, so the select's initial value
        // matches an existing option.
        builder.AddAttribute(83, "value", BindConverter.FormatValue(_company));
        builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, v => _company = v, _company));
        builder.SetUpdatesAttributeName("value");
        foreach (var name in _companies)
        {
            builder.OpenElement(85, "option");
            builder.AddAttribute(86, "value", name);
            builder.AddContent(87, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "grid-2");

        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "class", "field-l");
        builder.AddMarkupContent(92, "<span>From</span>");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "class", "input");
        builder.AddAttribute(95, "type", "date");
        // The "yyyy-MM-dd" format with the invariant culture matches the value format of an HTML
        // date input, and the binder below parses it back the same way.
        builder.AddAttribute(96, "value", BindConverter.FormatValue(_from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, v => _from = v, _from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(98, "label");
        builder.AddAttribute(99, "class", "field-l");
        builder.AddMarkupContent(100, "<span>To</span>");
        builder.OpenElement(101, "input");
        builder.AddAttribute(102, "class", "input");
        builder.AddAttribute(103, "type", "date");
        builder.AddAttribute(104, "value", BindConverter.FormatValue(_to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, v => _to = v, _to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "row");
        builder.AddAttribute(108, "style", "margin-top:14px");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "class", "btn btn-primary");
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadLiveAsync));
        builder.AddAttribute(112, "disabled", _busy);
        if (_busy)
        {
            builder.AddMarkupContent(113, "<span class=\"spinner\"></span>");
        }
        builder.AddContent(114, "Read from Tally");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderMini(RenderTreeBuilder builder)
    {
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "drop");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "empty-icon");
        // The cast makes the renderer insert Icons.FileText as raw markup instead of encoding it
        // as text.
        builder.AddContent(124, (MarkupString)Icons.FileText);
        builder.CloseElement();

        builder.AddMarkupContent(125, "<div><b>Select the migration file</b></div>\n                        ");

        builder.OpenElement(126, "label");
        builder.AddAttribute(127, "class", "field-l");
        builder.AddAttribute(128, "style", "max-width:320px;margin:10px auto");
        builder.AddMarkupContent(129, "<span>File password</span>");
        builder.OpenElement(130, "input");
        builder.AddAttribute(131, "class", "input");
        builder.AddAttribute(132, "type", "password");
        builder.AddAttribute(133, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, v => _password = v, _password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(135, "button");
        builder.AddAttribute(136, "class", "btn btn-primary");
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickMiniAsync));
        builder.AddAttribute(138, "disabled", _busy);
        if (_busy)
        {
            builder.AddMarkupContent(139, "<span class=\"spinner\"></span>");
        }
        builder.AddMarkupContent(140, "Choose .dpmig file…");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFiles(RenderTreeBuilder builder, bool isTally)
    {
        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "drop");

        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "empty-icon");
        builder.AddContent(149, (MarkupString)Icons.FileText);
        builder.CloseElement();

        builder.AddMarkupContent(150, "<div><b>Select the exported files</b></div>\n                        ");

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "mini");
        builder.AddContent(153, "Excel (.xlsx, .xls), CSV");
        // Only the Tally kind can also read its XML export, so the hint mentions XML only in that
        // case.
        builder.AddContent(154, isTally ? ", or Tally XML" : "");
        builder.AddContent(155, " - you can pick several at once, or press Ctrl+A in the folder.");
        builder.CloseElement();

        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "class", "btn btn-primary");
        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickFilesAsync));
        builder.AddAttribute(159, "disabled", _busy);
        if (_busy)
        {
            builder.AddMarkupContent(160, "<span class=\"spinner\"></span>");
        }
        builder.AddMarkupContent(161, "Choose files…");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>What was read, table by table, with the section each one was matched to.</summary>
    private void RenderReadSummary(RenderTreeBuilder builder)
    {
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "card panel");

        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "card-head");
        builder.OpenElement(174, "div");
        builder.OpenElement(175, "h3");
        builder.AddContent(176, "Read from ");
        builder.AddContent(177, Session.SourceName);
        builder.CloseElement();
        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "sub");
        // Tables.Count is the number of tables in the stored read result. Session.Mappings, listed
        // below, is what supplies the per-table sections.
        builder.AddContent(180, Session.Read.Tables.Count);
        builder.AddContent(181, " table(s) found");
        var companyName = Session.Read.CompanyName;
        // The company part is appended only when the read result carries a non-empty company name.
        builder.AddContent(182, string.IsNullOrEmpty(companyName) ? "" : " · company " + companyName);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(183, "button");
        builder.AddAttribute(184, "class", "btn btn-primary");
        builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/target")));
        builder.AddContent(186, "Continue ");
        builder.AddContent(187, (MarkupString)Icons.Arrow);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "card-pad");

        builder.OpenElement(190, "div");
        builder.AddAttribute(191, "class", "read-list");
        builder.AddAttribute(192, "style", "margin-top:0");
        // Each mapping pairs a read table with the section it was matched to, together with the
        // reason for the match.
        foreach (TableMapping mapping in Session.Mappings)
        {
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "read-item");

            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "style", "flex:1;min-width:0");

            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "n");
            builder.AddContent(199, mapping.Table.Name);
            builder.AddContent(200, " ");
            builder.OpenElement(201, "span");
            builder.AddAttribute(202, "class", "m");
            builder.AddMarkupContent(203, "· ");
            // "N0" formats the count with group separators for the current culture and no
            // decimals, for example 12345 becomes "12,345" under en-US.
            builder.AddContent(204, mapping.Table.Rows.Count.ToString("N0"));
            builder.AddMarkupContent(205, " rows · ");
            builder.AddContent(206, mapping.Table.Origin);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "m");
            builder.AddContent(209, mapping.Reason);
            builder.CloseElement();

            builder.CloseElement();

            // A mapping without a section has not been matched, so it is flagged for the user
            // instead of showing a section title.
            if (mapping.Section == null)
            {
                builder.AddMarkupContent(210, "<span class=\"tag tag-warn\">Needs your help</span>");
            }
            else
            {
                builder.OpenElement(211, "span");
                // A confidence of 0.75 or more gets the "ok" style, anything lower gets the "info"
                // style. For example, 0.8 gives tag-ok and 0.6 gives tag-info.
                builder.AddAttribute(212, "class", "tag " + (mapping.SectionConfidence >= 0.75 ? "tag-ok" : "tag-info"));
                builder.AddContent(213, DellSchema.Find(mapping.Section).Title);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        // Each note from the read is shown as its own alert under the table list.
        foreach (var note in Session.Read.Notes)
        {
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "alert alert-info");
            builder.AddAttribute(216, "style", "margin-top:10px");
            builder.AddContent(217, note);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Restoring _sel from the session makes the panel reappear when the user returns to a page
    /// that already has a loaded source.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Session.HasSource)
        {
            _sel = SourceCatalog.Find(Session.SourceId);
        }

        // The session's financial year seeds the import range.
        if (Session.Fy is { } fy)
        {
            // DateOnly values become midnight DateTimes. ReadLiveAsync converts them back with
            // DateOnly.FromDateTime, so the time part is never used.
            _from = fy.Start.ToDateTime(TimeOnly.MinValue);
            _to = fy.End.ToDateTime(TimeOnly.MinValue);
        }
    }

    /// <summary>
    /// Switching source clears the error, the tab and the password. The host, port, company list
    /// and dates are kept.
    /// </summary>
    private void Choose(SourceSystem s)
    {
        _sel = s;
        _error = null;
        _tab = 0;
        _password = "";
    }

    /// <summary>
    /// The password is checked before the picker opens, so an empty password never reaches the
    /// reader.
    /// </summary>
    private async Task PickMiniAsync()
    {
        _error = null;
        if (_password.Length == 0)
        {
            _error = "Enter the file password first.";
            return;
        }
        try
        {
            // The filter is defined only for WinUI and allows only ".dpmig" files.
            var types = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = new[] { ".dpmig" },
            });
            var picked = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select the Mini Billing file",
                FileTypes = types,
            });
            // A null result means the picker was cancelled. The method returns before _busy is
            // set, so nothing changes on screen.
            if (picked is null)
            {
                return;
            }

            // StateHasChanged re-renders now, so the spinner and the disabled button appear before
            // the long await below.
            _busy = true;
            StateHasChanged();
            // The password is copied into a local before the read starts, so the background read
            // uses the value as it was when the user started it.
            var password = _password;
            // Task.Run moves the read off the UI thread. Any exception it throws comes back
            // through the await and ends up in _error.
            var read = await Task.Run(() => MiniBillingReader.Read(picked.FullPath, password));
            Accept(read);
            // This line runs even when Accept rejected the result for having no tables, so the
            // user must enter the password again after any read that completed.
            _password = "";
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // After this handler finishes, the event callback re-renders the component, so the
            // spinner disappears and any error becomes visible.
            _busy = false;
        }
    }

    private async Task PickFilesAsync()
    {
        _error = null;
        try
        {
            var types = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = SourceLoader.Extensions,
            });
            var picked = await FilePicker.Default.PickMultipleAsync(new PickOptions
            {
                PickerTitle = "Select your exported files",
                FileTypes = types,
            });
            // The picker can be cancelled (a null result) or return no files; in both cases the
            // method returns without setting _busy or reading anything.
            if (picked is null)
            {
                return;
            }
            var paths = picked.Select(p => p.FullPath).ToList();
            if (paths.Count == 0)
            {
                return;
            }

            _busy = true;
            StateHasChanged();
            // Unlike PickMiniAsync, this call is awaited directly without Task.Run. Errors are
            // shown with a "Could not read the files" prefix.
            var read = await SourceLoader.ReadFilesAsync(paths);
            Accept(read);
        }
        catch (Exception ex)
        {
            _error = "Could not read the files: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// TallyReader.ListCompaniesAsync reports failure through its ok flag and message rather than
    /// by throwing, so this method has no try block. A port such as "abc" falls back to 9000.
    /// </summary>
    private async Task FindCompaniesAsync()
    {
        _error = null;
        _busy = true;
        StateHasChanged();
        var (ok, message, list) = await TallyReader.ListCompaniesAsync(
            _host.Trim(), int.TryParse(_port, out var p) ? p : 9000);
        _busy = false;
        // When the call fails, the message is shown and any previously listed companies stay in
        // place.
        if (!ok)
        {
            _error = message;
            return;
        }
        _companies = list;
        // This preselects the first company, or an empty name when the list is empty.
        _company = list.FirstOrDefault() ?? "";
        // An empty list counts as a successful reply, but there is nothing to read. The form stays
        // hidden because _companies is empty, and the hint tells the user what to do.
        if (list.Count == 0)
        {
            _error = "Tally answered, but no company is open. Open the company in " +
                     "Tally and try again.";
        }
    }

    private async Task ReadLiveAsync()
    {
        _error = null;
        _busy = true;
        StateHasChanged();
        try
        {
            // The host is trimmed and the port falls back to 9000 as in FindCompaniesAsync. The
            // date range is passed as DateOnly values without their time part.
            var read = await TallyReader.ReadLiveAsync(
                _host.Trim(), int.TryParse(_port, out var p) ? p : 9000,
                _company, DateOnly.FromDateTime(_from), DateOnly.FromDateTime(_to));
            Accept(read);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>One screen, one answer, whichever the user chose.</summary>
    private void Accept(SourceReadResult read)
    {
        if (read.Tables.Count == 0)
        {
            _error = read.Notes.FirstOrDefault()
                ?? "No data was found in what you selected.";
            return;
        }
        Session.LoadSource(_sel!.Id, _sel.Name, read);
    }
}
