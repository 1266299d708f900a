using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Services;
using UploadFlow;

namespace MigrationHub.Tests;

/// <summary>The upload wizard's books branch, through UploadClient and the Hub's host, against the Norbeza stand-in.</summary>
[Collection("App")]
public class UploadTests
{
    static byte[] Books => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "books.xlsx"));

    static async Task<(HubUploadHost Host, UploadClient Client, YearChoice Year)> OpenAsync(string user, string password, int companyId)
    {
        var (auth, api) = await AppFixture.SignInAsync(user, password, companyId);
        var host = new HubUploadHost(auth, api, new MigrationSession(new MigrationSettings()));
        var client = new UploadClient(host);
        var years = (await client.YearsAsync()).Value!;
        return (host, client, years.First(y => y.Exists));
    }

    /// <summary>What the Check and Import buttons do: the plan's package with the year and settings, as a job, followed to its end.</summary>
    static async Task<Job> RunAsync(UploadClient client, BooksPlan plan, YearChoice year, bool dryRun)
    {
        var package = (JsonObject)JsonNode.Parse(plan.Package.ToJsonString())!;
        package["dryRun"] = dryRun;
        package["financialYearId"] = year.Id;
        package["duplicateMode"] = "Update";
        package["missingItemPolicy"] = "AutoCreate";
        var job = (await client.StartJobAsync(package)).Value!;
        while (job.Running)
        {
            await Task.Delay(200);
            job = (await client.JobAsync(job.Id)).Value!;
        }
        return job;
    }

    [Fact]
    public async Task The_host_decodes_what_a_file_really_holds()
    {
        var (host, _, _) = await OpenAsync("asha", "asha@123", 101);
        Assert.Null(host.DecodeUpload("books.xlsx", Books).Error);
        Assert.Equal("books.xlsx is not an Excel workbook, though its name says so.", host.DecodeUpload("books.xlsx", "a,b\n1,2"u8.ToArray()).Error);
        Assert.Null(host.DecodeUpload("ledgers.csv", "a,b\n1,2"u8.ToArray()).Error);
        Assert.Equal("ledgers.csv is not a text file, though its name says CSV.", host.DecodeUpload("ledgers.csv", Books).Error);
    }

    [Fact]
    public async Task Prepare_proposes_per_sheet_and_applies_the_persons_choices()
    {
        var (_, client, _) = await OpenAsync("asha", "asha@123", 101);

        var plan = (await client.BooksPrepareAsync("books.xlsx", Books, [])).Value!;
        Assert.Equal(["accounts", "parties", "items", "bills"], plan.Sheets.Select(s => s.Section));
        var bills = plan.Sheets.Single(s => s.Name == "Bills");
        Assert.Equal(["Type"], bills.Missing);

        var choices = new List<BooksChoice>
        {
            new() { Sheet = "Items", Section = "" },
            new() { Sheet = "Bills", Fixed = { ["Type"] = "Sales" }, Columns = { [5] = "" } },
        };
        plan = (await client.BooksPrepareAsync("books.xlsx", Books, choices)).Value!;

        bills = plan.Sheets.Single(s => s.Name == "Bills");
        Assert.Empty(bills.Missing);
        Assert.Null(bills.Columns[5].Field);
        Assert.Equal("Sales", bills.Preview[0]["Type"]);
        Assert.Null(plan.Sheets.Single(s => s.Name == "Items").Section);
        Assert.Equal(3 + 1 + 1, plan.Records);
        Assert.Empty(plan.Package["sections"]!["items"]!.AsArray());
    }

    [Fact]
    public async Task A_check_reports_the_sheet_row_and_an_import_commits()
    {
        var (_, client, year) = await OpenAsync("asha", "asha@123", 101);
        var wrong = new List<BooksChoice> { new() { Sheet = "Ledgers", Fixed = { ["Group"] = "Nowhere" }, Columns = { [1] = "" } } };
        var plan = (await client.BooksPrepareAsync("books.xlsx", Books, wrong)).Value!;

        var check = await RunAsync(client, plan, year, dryRun: true);
        Assert.False(check.Result!.Success);
        Assert.Contains(check.Result.Errors, e => e is { Section: "Accounts", Row: 5, Field: "Group" });

        plan = (await client.BooksPrepareAsync("books.xlsx", Books, [new() { Sheet = "Bills", Fixed = { ["Type"] = "Sales" } }])).Value!;
        var import = await RunAsync(client, plan, year, dryRun: false);
        Assert.True(import.Result is { Success: true, Committed: true });
        Assert.Equal(3, import.Result.Sections.Single(s => s.Name == "Accounts").Created);
    }
}
