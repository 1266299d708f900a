using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;
using static GalvoTro.Accounting.MigrationHub.Services.MigrationApi;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages;

[Route("/target")]
[LayoutAttribute(typeof(Layout.AppLayout))]
public partial class Target
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private MigrationSession Session { get; set; } = default!;
    [Inject] private MigrationApi Api { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;

    private List<CompanyOption> _companies = new();
    private bool _loading = true;
    private bool _targetLoading;
    private bool _canCreate = true;     // can_create_year permission
    private bool _creating;
    private int? _busyId;
    private string? _error;             // error banner (company)
    private string? _yearError;         // financial-year feedback
    private string? _notice;            // ok banner (year created)
    private FyChoice? _confirm;         // year pending create-confirmation

    /// <summary>The starting calendar year of the financial year the
    /// source's start date falls in: April onwards belongs to that year,
    /// January to March to the previous one. Used only as the default
    /// pick — never forced.</summary>
    private int? SuggestedYear
    {
        get
        {
            if (Session.Read?.FromDate is not { } d) return null;
            // For example, a source starting 10 Feb 2024 suggests 2023, and one starting 1 Apr
            // 2024 suggests 2024.
            return d.Month >= 4 ? d.Year : d.Year - 1;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();

        // A returning user already has a company — fetch its year list
        // straight away instead of making them re-pick the company first.
        if (Auth.HasCompany && Session.FyChoices.Count == 0)
            await LoadTargetAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        var (ok, msg, list) = await Auth.GetCompaniesAsync();
        _companies = list;
        // The returned list is kept even on failure, and a generic message covers a failure that
        // has none.
        if (!ok) _error = msg ?? "Could not load your companies.";
        _loading = false;
    }

    private async Task SelectAsync(CompanyOption c)
    {
        _busyId = c.Id;
        _error = null;
        // Compared before selecting, so the reset below runs only when switching to a different
        // company.
        bool changed = Auth.CompanyId != c.Id;
        var result = await Auth.SelectCompanyAsync(c.Id);
        _busyId = null;

        if (!result.Success)
        {
            _error = result.Message;
            return;
        }

        if (changed)
        {
            // Another company's years and server mean nothing here.
            Session.Fy = null;
            Session.FyChoices = new();
            Session.FinancialYears = new();
            Session.Server = null;
            _confirm = null;
        }

        await LoadTargetAsync();
    }

    /// <summary>Fetches the company's year list and target masters, and
    /// sets the suggested year as default without overriding a pick.</summary>
    private async Task LoadTargetAsync()
    {
        _targetLoading = true;
        _yearError = null;
        // Render now so the loading state shows during the awaits below.
        StateHasChanged();

        // Both requests start before either is awaited, so they run concurrently and the wait is
        // only as long as the slower one.
        var yearsTask = Api.GetFinancialYearChoicesAsync();
        var mastersTask = Api.LoadTargetMastersAsync();

        var (ok, msg, choices, canCreate) = await yearsTask;
        var masters = await mastersTask;
        _canCreate = canCreate;

        // FinancialYears keeps only existing years that convert to info. Years not yet created
        // stay only in FyChoices.
        Session.FyChoices = choices;
        Session.FinancialYears = choices
            .Where(c => c.Exists && c.ToInfo() is not null)
            .Select(c => c.ToInfo()!)
            .ToList();

        if (msg is not null)
        {
            if (ok) _notice = msg;
            else _yearError = msg;
        }

        // Select the suggested year by default, but never override an
        // existing pick.
        if (Session.Fy is null || Session.FinancialYears.All(y => y.Id != Session.Fy.Id))
            Session.Fy = SuggestedYear is { } s
                ? Session.FinancialYears.FirstOrDefault(y => y.Start.Year == s)
                : null;
        Session.SetTarget(masters);

        _targetLoading = false;
    }

    /// <summary>Picking a year the company doesn't have yet stages it
    /// for explicit create-confirmation; an existing year without
    /// periods gets them created.</summary>
    private async Task PickAsync(FyChoice y)
    {
        _yearError = null;
        _notice = null;
        _confirm = null;
        // Closed or locked years are ignored, after the banners and any pending confirmation have
        // already been cleared.
        if (y.Closed || y.Locked) return;

        if (!y.Exists)
        {
            _confirm = y;
            return;
        }

        if (y.NeedsPeriods)
        {
            await CreateAsync(y);
            return;
        }

        Session.Fy = y.ToInfo()!;
        Session.Revalidate();
    }

    private async Task CreateAsync(FyChoice y)
    {
        _creating = true;
        _yearError = null;
        var (ok, msg, year) = await Api.EnsureFinancialYearAsync(y.StartYear);
        _creating = false;

        if (!ok || year is null)
        {
            _yearError = msg;
            return;
        }

        _confirm = null;
        _notice = msg;
        // Reload so the new year or its periods appear in the lists before it is selected.
        await LoadTargetAsync();
        // Prefer the reloaded list's entry for the new year, and fall back to the returned one if
        // the list lacks it.
        Session.Fy = Session.FinancialYears.FirstOrDefault(f => f.Id == year.Id) ?? year;
        Session.Revalidate();
    }

    private void Continue()
    {
        Nav.NavigateTo(Session.HasSource ? "/map" : "/source");
    }
}
