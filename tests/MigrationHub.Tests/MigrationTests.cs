using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;

namespace MigrationHub.Tests;

/// <summary>Sign-in, the check and the import of a migration, against the Norbeza stand-in.</summary>
[Collection("App")]
public class MigrationTests
{
    static RawTable Table(string name, string section, string[] headers, params string[][] rows)
    {
        var t = new RawTable { Name = name, Origin = "books.xlsx / " + name, KnownSection = section, Headers = headers, Rows = [.. rows] };
        t.RowNos.AddRange(rows.Select((_, i) => i + 2));
        return t;
    }

    /// <summary>A session as the Source and Target pages leave it: the books read, the year and the company's masters loaded.</summary>
    static async Task<MigrationSession> SessionAsync(MigrationApi api, string receiptCredit, string duplicateMode = "Update")
    {
        var settings = new MigrationSettings { DuplicateMode = duplicateMode };
        var session = new MigrationSession(settings);
        var (ok, _, choices, _) = await api.GetFinancialYearChoicesAsync();
        Assert.True(ok);
        var year = choices.First(c => c.StartYear == 2025);
        session.Fy = year.ToInfo() ?? (await api.EnsureFinancialYearAsync(2025)).Fy;
        var read = new SourceReadResult();
        read.Tables.Add(Table("Ledgers", "accounts", ["RowType", "Name", "Group", "OpeningDebit", "OpeningCredit"],
            ["Ledger", "Cash", "Cash-in-Hand", "5000", ""], ["Ledger", "Capital", "Capital Account", "", "5000"], ["Ledger", "Shop Sales", "Sales Accounts", "", ""]));
        read.Tables.Add(Table("Vouchers", "vouchers", ["Type", "VoucherNo", "Date", "Ledger", "Debit", "Credit"],
            ["Receipt", "R-1", "10-May-2025", "Cash", "1000", ""], ["Receipt", "R-1", "", "Shop Sales", "", receiptCredit]));
        session.LoadSource("test", "books.xlsx", read);
        session.SetTarget(await api.LoadTargetMastersAsync());
        return session;
    }

    static Task<ServerOutcome> RunAsync(MigrationApi api, MigrationSession session, bool dryRun, CancellationToken ct = default) =>
        new MigrationRunner(api, session).RunAsync(dryRun, new Progress<RunProgress>(), ct);

    [Fact]
    public async Task Sign_in_refuses_a_wrong_password_and_refreshes_an_expiring_token_keeping_the_company()
    {
        var auth = new AuthService(new SessionStore(), new HttpClient());
        var wrong = await auth.LoginAsync("asha", "wrong");
        Assert.Equal("Invalid username or password.", wrong.Message);
        Assert.False(auth.IsSignedIn);

        var (signedIn, api) = await AppFixture.SignInAsync("asha", "asha@123", 101);
        var first = signedIn.AccessToken;
        // The token expires inside the client's margin, so this call refreshes and selects the company again.
        var (ok, _, choices, canCreate) = await api.GetFinancialYearChoicesAsync();
        Assert.True(ok && canCreate);
        Assert.NotEqual(first, signedIn.AccessToken);
        Assert.Contains(choices, c => c.StartYear == 2025 && c.Exists);

        var restored = new AuthService(new SessionStore(), new HttpClient());
        Assert.True(await restored.RestoreAsync());
        Assert.Equal(("Asha Verma", "Sharma Traders"), (restored.DisplayName, restored.CompanyName));
    }

    [Fact]
    public async Task A_dry_run_that_fails_points_at_the_source_row_and_saves_nothing()
    {
        var (_, api) = await AppFixture.SignInAsync("asha", "asha@123", 101);
        var session = await SessionAsync(api, receiptCredit: "900");

        var outcome = await RunAsync(api, session, dryRun: true);

        Assert.False(outcome.Success);
        var error = Assert.Single(outcome.Issues);
        Assert.Equal(("Norbeza", "Vouchers", "Debit", "Vouchers · row 2"), (error.Source, error.Section, error.Field, error.Where));
        Assert.DoesNotContain("Shop Sales", (await api.LoadTargetMastersAsync()).Ledgers);
    }

    [Fact]
    public async Task An_import_commits_all_and_a_second_one_leaving_records_as_they_are_skips_them()
    {
        var (_, api) = await AppFixture.SignInAsync("ravi", "ravi@123", 201);
        var session = await SessionAsync(api, receiptCredit: "1000");
        Assert.Equal(0, session.Local!.Errors);

        var check = await RunAsync(api, session, dryRun: true);
        Assert.True(check.Success && !check.Committed);
        session.Server = check;
        Assert.True(session.CanImport);

        var import = await RunAsync(api, session, dryRun: false);
        Assert.True(import.Success && import.Committed);
        Assert.Equal((3, 0), Counts(import, "Accounts"));
        Assert.Equal((5000m, 5000m), (import.TotalDebit, import.TotalCredit));
        Assert.Contains("Shop Sales", (await api.LoadTargetMastersAsync()).Ledgers);

        var again = await RunAsync(api, await SessionAsync(api, receiptCredit: "1000", duplicateMode: "Skip"), dryRun: false);
        Assert.True(again.Committed);
        Assert.Equal(3, again.Sections.Single(s => s.Name == "Accounts").Skipped);
        Assert.Equal(1, again.Sections.Single(s => s.Name == "Vouchers").Skipped);
    }

    static (int Created, int Updated) Counts(ServerOutcome o, string section) =>
        o.Sections.Where(s => s.Name == section).Select(s => (s.Created, s.Updated)).Single();

    [Fact]
    public async Task A_cancelled_import_keeps_nothing()
    {
        var (_, api) = await AppFixture.SignInAsync("asha", "asha@123", 102);
        var session = await SessionAsync(api, receiptCredit: "1000");
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        var outcome = await RunAsync(api, session, dryRun: false, cancel.Token);

        Assert.Equal("Import cancelled - Norbeza rolls back anything it had started.", outcome.Failure);
        await Task.Delay(1500);
        Assert.DoesNotContain("Cash", (await api.LoadTargetMastersAsync()).Ledgers);
    }
}
