using Microsoft.AspNetCore.Components;

namespace UploadFlow;

public partial class DataUploadFlow : ComponentBase
{
    [Parameter, EditorRequired] public IUploadHost Host { get; set; } = null!;

    /// <summary>"books" or "insights" to skip the Destination step, which the record screen has already answered.</summary>
    [Parameter] public string? FixedDestination { get; set; }

    /// <summary>Resume a held batch.</summary>
    [Parameter] public long? ResumeBatch { get; set; }

    /// <summary>Called after data is saved, so the record screen can refresh.</summary>
    [Parameter] public EventCallback OnDataChanged { get; set; }

    // A host that does not choose the company works on the one it was opened for,
    // so the flow starts at the year there.
    private int First => Host.ChoosesCompany ? 0 : 1;

    private UploadClient client = null!;

    // 0 Company, 1 Financial year, 2 Destination, 3 Data, 4 Columns, 5 Check, 6 Import.
    private int step;

    /// <summary>Going back to this step is waiting for an answer.</summary>
    private int? returnTo;

    private bool busy, creating;
    private string? error;
    private string search = "";
    private string? destination;

    /// <summary>The companies shown and what was picked.</summary>
    private List<UploadCompany>? companies;
    private UploadCompany? company;

    /// <summary>Every year in this company, newest first, which is what the picker offers.</summary>
    private List<YearChoice>? years;
    private YearChoice? year;

    /// <summary>Names of the steps as the rail shows them.</summary>
    private static readonly string[] Names = { "Company", "Financial year", "Destination", "Data", "Columns", "Check", "Import" };

    protected override async Task OnInitializedAsync()
    {
        client = new UploadClient(Host);
        destination = FixedDestination;
        step = First;
        await LoadCompaniesAsync();
        if (Host.ChoosesCompany)
            return;
        // A host that does not choose has one company, the one it was opened for.
        company = companies?.FirstOrDefault(c => c.Id == Host.CompanyId);
        await LoadYearsAsync();
        // Resuming needs the fixed destination, since the destination step is passed over.
        if (ResumeBatch is not null && FixedDestination is not null)
        {
            // Coming back to a held file. It belongs to its year, but that is known when it
            // is opened rather than here, so the current year stands until then.
            year = years?.FirstOrDefault(y => y.IsCurrent) ?? years?.FirstOrDefault();
            step = 3;
        }
    }

    private async Task LoadCompaniesAsync()
    {
        (companies, var failure) = await Host.CompaniesAsync();
        if (failure is not null) error = failure;
    }

    private async Task PickCompanyAsync(UploadCompany picked)
    {
        // Ignores a second click while a company is still being opened.
        if (busy) return;
        busy = true;
        // The host is asked first, so a refusal leaves the earlier company, year and step
        // untouched.
        error = await Host.SelectCompanyAsync(picked);
        busy = false;
        if (error is not null) return;
        // A different company has its own years, so the year, the year list and the destination
        // are dropped; picking the same company again keeps them and skips reloading.
        if (company?.Id != picked.Id) { years = null; year = null; destination = null; }
        company = picked;
        step = 1;
        if (years is null) await LoadYearsAsync();
    }

    private async Task LoadYearsAsync()
    {
        busy = true;
        // Renders the busy state before the await, so the spinner shows while the years load.
        StateHasChanged();
        var answer = await client.YearsAsync();
        busy = false;
        // On failure the list stays null, which keeps the year step's "Try again" button on
        // screen.
        years = answer.Value?.OrderByDescending(y => y.StartDate).ToList();
        if (!answer.Ok) error = answer.Error;
    }

    /// <summary>
    /// Chooses a year and moves on to the destination, or past it when the destination is fixed.
    /// </summary>
    private Task PickYearAsync(YearChoice picked)
    {
        year = picked;
        // Drops a create prompt left over from an earlier choice.
        creating = false;
        // The destination is already given, so that step is skipped.
        if (FixedDestination is not null) return PickDestinationAsync(FixedDestination);
        step = 2;
        return Task.CompletedTask;
    }

    private Task PickDestinationAsync(string picked)
    {
        error = null;
        destination = picked;
        // Only the books need the year to exist; insights go on into a year not yet in the
        // company.
        if (picked == "books" && year is { Exists: false })
        {
            // The books cannot be written into a year that is not there yet. Asked here, at the
            // point of choosing, rather than down on the Check step where the import button is.
            creating = true;
            return Task.CompletedTask;
        }
        creating = false;
        step = 3;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds the year, then makes it the year the wizards carry, so the upload batch is created
    /// in it and not in the current one.
    /// </summary>
    private async Task CreateYearAsync()
    {
        busy = true;
        error = await client.EnsureYearAsync(year!.StartYear);
        busy = false;
        if (error is not null) return;
        // Kept by its start year because the year is replaced by the reloaded entry, which now
        // carries an Id.
        var wanted = year.StartYear;
        await LoadYearsAsync();
        year = years?.FirstOrDefault(y => y.StartYear == wanted);
        // By now the year should be in the list. If it is not, say so and start the pick
        // again rather than creating the same year twice.
        if (year?.Id is null)
        {
            // Keeps any error the reload already set instead of covering it.
            error ??= "The financial year could not be read back. Choose it again.";
            step = 1;
            return;
        }
        creating = false;
        step = 3;
    }

    /// <summary>Called by the wizards as they move between their pages.</summary>
    private void SetStep(int value) => step = value;

    /// <summary>
    /// Only the company, year and destination steps before the current one are offered, and never
    /// the destination when it is fixed.
    /// </summary>
    private bool CanReturnTo(int n) =>
        n >= First && n < step && n < 3 && !busy && (n != 2 || FixedDestination is null);

    /// <summary>
    /// Going back while the data steps are under way is asked about, because everything they
    /// read is dropped. Before that, nothing has been lost, so it is done at once.
    /// </summary>
    private async Task AskReturn(int n)
    {
        // Only Columns, Check and Import (4 to 6) ask first; from Data or earlier the move is at
        // once.
        if (step is > 3 and < 7) returnTo = n;
        else await ReturnAsync(n);
    }

    private Task ReturnAsync(int n)
    {
        returnTo = null;
        creating = false;
        step = n;
        return Task.CompletedTask;
    }

    /// <summary>What the rail says was picked at a step that has been passed.</summary>
    private string Picked(int n) => n switch
    {
        0 => step > 0 ? company?.Name ?? "" : "",
        1 => step > 1 ? year?.YearName ?? "" : "",
        2 => step > 2 ? destination == "books" ? "Accounting App" : "Only Insights" : "",
        _ => "",
    };
}
