/*
 * Runs sign-in, the wizard pages and the import against the server AppFixture starts; the "App"
 * collection shares that server and its companies between test classes. SessionAsync builds a
 * session the way the Source and Target pages leave it. It sets the settings, picks the 2025 year
 * (creating it where needed), loads two in-memory tables, then sets the target masters. RunAsync
 * runs MigrationRunner as a dry run or a commit. The page tests render Target, Map, Validate and
 * Import with bUnit over the app's own services. The settings two tests change are put back before
 * those tests end.
 */
using System.Text.Json;
using Bunit;
using GalvoTro.Accounting.MigrationHub.Components.Layout;
using GalvoTro.Accounting.MigrationHub.Components.Pages;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace MigrationHub.Tests;

/// <summary>Sign-in, the migration wizard's pages, the check and the import, against the Norbeza stand-in.</summary>
[Collection("App")]
public class MigrationTests
{
    /// <summary>
    /// Row numbers start at 2, as if row 1 held the headers. That is why a server error on the
    /// first bill reads "Bills · row 2".
    /// </summary>
    static RawTable Table(string name, string section, string[] headers, params string[][] rows)
    {
        var t = new RawTable { Name = name, Origin = "books.xlsx / " + name, KnownSection = section, Headers = headers, Rows = [.. rows] };
        t.RowNos.AddRange(rows.Select((_, i) => i + 2));
        return t;
    }

    /// <summary>A session as the Source and Target pages leave it: the books read, the year and the company's masters loaded.</summary>
    internal static async Task<MigrationSession> SessionAsync(MigrationApi api, string receiptCredit, string duplicateMode = "Update",
        MigrationSession? session = null, int moreLedgers = 0)
    {
        session ??= new MigrationSession(new MigrationSettings());
        session.Settings.DuplicateMode = duplicateMode;
        session.Settings.MissingItemPolicy = "AutoCreate";
        // StartYear 2025 must be among the choices, or First throws.
        var (ok, _, choices, _) = await api.GetFinancialYearChoicesAsync();
        Assert.True(ok);
        var year = choices.First(c => c.StartYear == 2025);
        // Where ToInfo gives null, the year is created on the server and its FyInfo is used
        // instead.
        session.Fy = year.ToInfo() ?? (await api.EnsureFinancialYearAsync(2025)).Fy;
        var read = new SourceReadResult();
        // Cash 5000 Dr and Capital 5000 Cr balance, and Shop Sales has no opening. moreLedgers
        // adds "Expense 1" up to "Expense n" with no openings, which makes the package larger.
        read.Tables.Add(Table("Ledgers", "accounts", ["RowType", "Name", "Group", "OpeningDebit", "OpeningCredit"],
            [["Ledger", "Cash", "Cash-in-Hand", "5000", ""], ["Ledger", "Capital", "Capital Account", "", "5000"], ["Ledger", "Shop Sales", "Sales Accounts", "", ""],
             .. Enumerable.Range(1, moreLedgers).Select(i => new[] { "Ledger", $"Expense {i}", "Indirect Expenses", "", "" })]));
        // The second receipt line has no date. receiptCredit sets its credit, and "1000" balances
        // R-1 against Cash's 1000 debit.
        read.Tables.Add(Table("Vouchers", "vouchers", ["Type", "VoucherNo", "Date", "Ledger", "Debit", "Credit"],
            ["Receipt", "R-1", "10-May-2025", "Cash", "1000", ""], ["Receipt", "R-1", "", "Shop Sales", "", receiptCredit]));
        // The source is loaded before SetTarget gives the session the company's masters.
        session.LoadSource("test", "books.xlsx", read);
        session.SetTarget(await api.LoadTargetMastersAsync());
        return session;
    }

    /// <summary>
    /// Where no progress or token is given, an empty Progress and an uncancelled token are passed.
    /// </summary>
    internal static Task<ServerOutcome> RunAsync(MigrationApi api, MigrationSession session, bool dryRun, CancellationToken ct = default, IProgress<RunProgress>? progress = null) =>
        new MigrationRunner(api, session).RunAsync(dryRun, progress ?? new Progress<RunProgress>(), ct);

    [Fact]
    public async Task Sign_in_refuses_a_wrong_password_and_refreshes_an_expiring_token_keeping_the_company()
    {
        var auth = new AuthService(new SessionStore(), new HttpClient());
        var wrong = await auth.LoginAsync("asha", "wrong");
        // A refused sign-in leaves the service signed out.
        Assert.Equal("Invalid username or password.", wrong.Message);
        Assert.False(auth.IsSignedIn);

        var (signedIn, api) = await AppFixture.SignInAsync("asha", "asha@123", 101);
        // Access tokens live 30 s, under the client's 60 s margin, so the next call has to refresh
        // first.
        var first = signedIn.AccessToken;
        // The token expires inside the client's margin, so this call refreshes and selects the company again.
        var (ok, _, choices, canCreate) = await api.GetFinancialYearChoicesAsync();
        Assert.True(ok && canCreate);
        Assert.NotEqual(first, signedIn.AccessToken);
        Assert.Contains(choices, c => c.StartYear == 2025 && c.Exists);

        // A start without the server keeps the saved session for the next one.
        var offline = new AuthService(new SessionStore(), new HttpClient(new SocketsHttpHandler { ConnectCallback = (_, _) => throw new HttpRequestException("offline") }));
        // The connect callback throws, so the restore fails without a server. The saved session
        // still lets a new service, with a working client, restore it.
        Assert.False(await offline.RestoreAsync());
        var restored = new AuthService(new SessionStore(), new HttpClient());
        Assert.True(await restored.RestoreAsync());
        Assert.Equal(("Asha Verma", "Sharma Traders"), (restored.DisplayName, restored.CompanyName));

        // A token the server turns away before it expires is refreshed, and the call goes through.
        var saved = (await new SessionStore().LoadAsync())!;
        (saved.AccessToken, saved.ExpiresAtUtc) = ("revoked", DateTime.UtcNow.AddHours(1));
        await new SessionStore().SaveAsync(saved);
        var revoked = new AuthService(new SessionStore(), new HttpClient());
        Assert.True(await revoked.RestoreAsync());
        var (listed, _, companies) = await revoked.GetCompaniesAsync();
        Assert.True(listed && revoked.IsSignedIn);
        Assert.Contains(companies, c => c.Name == "Sharma Traders");
    }

    [Fact]
    public async Task Signing_out_ends_the_sign_in_and_the_migration()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 101);
        var session = await SessionAsync(ctx.Services.GetRequiredService<MigrationApi>(), "1000", session: ctx.Services.GetRequiredService<MigrationSession>());
        var target = ctx.Render<Target>();
        // Target is rendered first so that the session holds financial years before sign-out has
        // to clear them.
        target.WaitForAssertion(() => Assert.NotEmpty(session.FinancialYears), TimeSpan.FromSeconds(10));
        // AppLayout is rendered with an empty body only to reach its Sign out button.
        var layout = ctx.Render<AppLayout>(p => p.Add(l => l.Body, (RenderFragment)(_ => { })));

        await layout.InvokeAsync(() => layout.FindAll("button").Single(b => b.TextContent == "Sign out").ClickAsync(new()));

        Assert.False(ctx.Services.GetRequiredService<AuthService>().IsSignedIn);
        Assert.EndsWith("/welcome", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        // Sign-out clears the session as well: the source, the year, the year choices and the list
        // of years.
        Assert.False(session.HasSource);
        Assert.Null(session.Fy);
        Assert.Empty(session.FyChoices);
        Assert.Empty(session.FinancialYears);
    }

    [Fact]
    public async Task The_target_page_selects_a_company_and_creates_a_missing_year()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123");
        var session = ctx.Services.GetRequiredService<MigrationSession>();
        var cut = ctx.Render<Target>();

        // Each Click waits for its button. Verma Retail is company 102, which the assertion on
        // CompanyId below checks.
        UploadTests.Click(cut, "Verma Retail", "button.list-row");
        UploadTests.Click(cut, "FY 2024-25", "button.list-row");
        UploadTests.Click(cut, "Create FY 2024-25");

        cut.WaitForAssertion(() => Assert.Equal("FY 2024-25", session.Fy?.Name), TimeSpan.FromSeconds(10));
        Assert.Equal(102, ctx.Services.GetRequiredService<AuthService>().CompanyId);
        var (_, _, choices, _) = await ctx.Services.GetRequiredService<MigrationApi>().GetFinancialYearChoicesAsync();
        // The year the page created is the 2024 choice the server now lists as existing, with the
        // same id.
        Assert.Equal(session.Fy!.Id, choices.Single(c => c.StartYear == 2024 && c.Exists).Id);
    }

    [Fact]
    public async Task Each_edit_on_the_map_page_changes_what_the_check_finds()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 101);
        var session = ctx.Services.GetRequiredService<MigrationSession>();
        session.Fy = new FyInfo(1, "FY 2025-26", new(2025, 4, 1), new(2026, 3, 31));
        var read = new SourceReadResult();
        read.Tables.Add(Table("Parties", "parties", ["Name", "Opening"], ["Asha Stores", "100"]));
        session.LoadSource("csv", "Excel / CSV", read);
        // An error with no field is named by its section instead.
        string[] Errors() => [.. session.Local!.Issues.Where(i => i.Severity == Severity.Error).Select(i => i.Field ?? i.Section)];
        var cut = ctx.Render<GalvoTro.Accounting.MigrationHub.Components.Pages.Map>();
        // The table has only Name and Opening columns, so the first check misses the required
        // Type.
        Assert.Equal(["Type"], Errors());

        // The "choose…" select sets a fixed Type for the sheet. Each Change re-runs the check at
        // once, so no wait is needed.
        cut.FindAll("select").Single(s => s.InnerHtml.Contains("choose…")).Change("Customer");
        Assert.Empty(Errors());

        // The selects are taken by position: 0 is the section, 1 is the Name column and 2 is the
        // Opening column. 100 Dr with no matching credit leaves the opening balances unbalanced.
        cut.FindAll("select")[2].Change("OpeningDebit");
        Assert.Equal(["Opening balances"], Errors());

        cut.FindAll("select")[1].Change("");
        Assert.Contains("Name", Errors());

        // Moving the sheet to accounts makes Group a required field.
        cut.FindAll("select")[0].Change("accounts");
        Assert.Equal("accounts", session.Mappings[0].Section);
        Assert.Contains("Group", Errors());
    }

    [Fact]
    public async Task The_validate_page_previews_the_posting_and_shows_Norbeza_s_failed_check_in_red()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 101);
        var api = ctx.Services.GetRequiredService<MigrationApi>();
        await SessionAsync(api, receiptCredit: "1000", session: ctx.Services.GetRequiredService<MigrationSession>());
        // Reject makes the server's check fail on the bill's unknown item. The setting goes back
        // to AutoCreate at the end of the test.
        ctx.Services.GetRequiredService<MigrationSettings>().MissingItemPolicy = "Reject";
        var session = ctx.Services.GetRequiredService<MigrationSession>();
        var read = session.Read!;
        read.Tables.Add(Table("Parties", "parties", ["Type", "Code", "Name"], ["Customer", "MEHTA", "Mehta General Store"]));
        read.Tables.Add(Table("Bills", "bills", ["Type", "PartyCode", "BillNo", "BillDate", "ItemCode", "Qty", "Rate"],
            ["Sales", "MEHTA", "S-1", "2025-05-02", "Unknown Item", "1", "10"]));
        session.LoadSource("test", "books.xlsx", read);
        var cut = ctx.Render<Validate>();

        cut.FindAll("button.tab").Single(b => b.TextContent.Contains("How it will post")).Click();
        // Only Cash and Capital have openings, 5,000.00 each, so the total covers 2 ledgers and
        // both footer sums are 5,000.00.
        Assert.Contains("Total (2 ledgers)", cut.Markup);
        Assert.Equal(["5,000.00", "5,000.00"], cut.FindAll("tfoot td.num").Select(t => t.TextContent));
        Assert.Contains("Receipt R-1", cut.Find(".vch .t").TextContent);

        cut.FindAll("button").First(b => b.TextContent == "Validate with Norbeza").Click();
        // The page lists Norbeza's errors once its run has ended.
        cut.WaitForAssertion(() => Assert.Contains("Norbeza check", cut.Markup), TimeSpan.FromSeconds(20));
        // Norbeza's error points back at the source row.
        Assert.Contains(session.Server!.Issues, i => i is { Source: "Norbeza", Section: "Bills", Field: "ItemCode", Where: "Bills · row 2" });
        UploadTests.Click(cut, "Norbeza", "button.tab");
        Assert.Equal("Errors", cut.Find(".section-row .tag-bad").TextContent);
        ctx.Services.GetRequiredService<MigrationSettings>().MissingItemPolicy = "AutoCreate";
    }

    [Fact]
    public async Task The_import_page_imports_a_checked_migration_and_saves_its_report()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 102);
        var api = ctx.Services.GetRequiredService<MigrationApi>();
        var session = await SessionAsync(api, receiptCredit: "1000", session: ctx.Services.GetRequiredService<MigrationSession>());
        session.Server = await RunAsync(api, session, dryRun: true);
        // A dry run that passes is what allows the import.
        Assert.True(session.CanImport);
        var cut = ctx.Render<Import>();

        // The confirmation checkbox has to be ticked before Import now is used.
        cut.Find("input[type=checkbox]").Change(true);
        UploadTests.Click(cut, "Import now");
        cut.WaitForAssertion(() => Assert.Contains("Import complete", cut.Markup), TimeSpan.FromSeconds(20));
        Assert.Equal(["OK", "OK"], cut.FindAll(".section-row .tag").Select(t => t.TextContent).Take(2));
        Assert.Contains("Shop Sales", (await api.LoadTargetMastersAsync()).Ledgers);

        // The report is read once the click's handler has written it.
        await cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent == "Save report").ClickAsync(new()));
        var path = cut.Find("code").TextContent;
        var report = await File.ReadAllTextAsync(path);
        // Accounts: 3 sent and 3 done (Cash, Capital and Shop Sales). Vouchers: 2 lines sent and 1
        // voucher done.
        Assert.Contains("Accounts,3,3,0,0,OK", report);
        Assert.Contains("Vouchers,2,1,0,0,OK", report);
        Assert.Contains("Opening trial balance,Debit 5,000.00,Credit 5,000.00", report);
    }

    [Fact]
    public async Task A_second_import_leaving_records_as_they_are_skips_them()
    {
        var (_, api) = await AppFixture.SignInAsync("ravi", "ravi@123", 201);
        // The first commit puts the books into company 201, so the second run finds every record
        // already there.
        var first = await RunAsync(api, await SessionAsync(api, receiptCredit: "1000"), dryRun: false);
        Assert.True(first.Committed);

        var skip = await SessionAsync(api, receiptCredit: "1000", duplicateMode: "Skip");
        var again = await RunAsync(api, skip, dryRun: false);
        // DuplicateMode is put back to Update on this session's settings.
        skip.Settings.DuplicateMode = "Update";

        Assert.True(again.Committed);
        // All 3 ledgers are skipped, and R-1 is skipped as one voucher.
        Assert.Equal(3, again.Sections.Single(s => s.Name == "Accounts").Skipped);
        Assert.Equal(1, again.Sections.Single(s => s.Name == "Vouchers").Skipped);
    }

    [Fact]
    public async Task An_import_cancelled_while_it_runs_keeps_nothing()
    {
        var started = new StartedJob();
        // The handler records the id of the job the client starts, for polling after the cancel.
        var (_, api) = await AppFixture.SignInAsync("asha", "asha@123", 102, new HttpClient(started));
        // 4000 extra ledgers lengthen the job, as the fixture runs it with 300 ms steps. That
        // gives the cancel time to land while the job is running.
        var session = await SessionAsync(api, receiptCredit: "1000", moreLedgers: 4000);
        using var cancel = new CancellationTokenSource();
        // The token is cancelled at the first progress detail ending in " records".
        var running = new Progress<RunProgress>(p => { if (p.Detail?.EndsWith(" records") == true) cancel.Cancel(); });

        var outcome = await RunAsync(api, session, dryRun: false, cancel.Token, running);

        Assert.Equal("Import cancelled - Norbeza rolls back anything it had started.", outcome.Failure);
        // The masters are read once the job has ended, as the client's API sees it.
        string? status;
        // Polls every 200 ms until the job has left Queued, Running and Compensating, so the
        // masters are read only once the job has ended.
        do
        {
            await Task.Delay(200);
            status = (await api.GetJobAsync(started.Id)).Data!.Value.GetProperty("status").GetString();
        } while (status is "Queued" or "Running" or "Compensating");
        Assert.Equal("Cancelled", status);
        // Nothing from the cancelled job remains: Expense 1 was never kept.
        Assert.DoesNotContain("Expense 1", (await api.LoadTargetMastersAsync()).Ledgers);
    }

    /// <summary>Keeps the id of the job the client starts.</summary>
    sealed class StartedJob() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Guid.Empty until a job has been posted.
        /// </summary>
        public Guid Id { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Only the POST that starts a job is read. Its id comes from data.id in the response
            // body.
            if (request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath.EndsWith("packages/jobs"))
                Id = Guid.Parse(JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct)).RootElement.GetProperty("data").GetProperty("id").GetString()!);
            return response;
        }
    }
}
