/*
 * Drives the Upload page's Business Insights branch through bUnit, using the app's own services
 * and the server that AppFixture starts. UploadAsync signs ravi in, opens the flow for Kumar
 * Stores, picks the four-row voucher CSV and waits for the column step. Count reads one of the
 * tallies on the check step. The first test runs one upload through matching, mending, import,
 * undo and the history, then sends a second upload that starts with the remembered column and
 * removes it from the history. The second test offers vouchers the session has already read, in
 * place of a file.
 */
using System.Text;
using Bunit;
using GalvoTro.Accounting.MigrationHub.Components.Pages;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.Extensions.DependencyInjection;
using UploadFlow;

namespace MigrationHub.Tests;

/// <summary>The Upload page's Business Insights branch and its history, against the Norbeza stand-in.</summary>
[Collection("App")]
public class InsightsTests
{
    /// <summary>
    /// Four data rows. P-1's date, 31/13/2025, has month 13, which is the date error the first test
    /// clears by leaving P-1 out.
    /// </summary>
    static readonly byte[] Vouchers = Encoding.UTF8.GetBytes(
        "EntryType,VoucherNo,VoucherDate,Ledger Account,LedgerGroup,Debit,Credit\n" +
        "RECEIPT,R-1,12/04/2025,Cash,Cash-in-Hand,1000,\n" +
        "RECEIPT,R-1,12/04/2025,Mehta General Store,Sundry Debtors,,1000\n" +
        "PAYMENT,P-1,31/13/2025,cash,Cash-in-Hand,,500\n" +
        "PAYMENT,P-2,02/03/2025,Rent,Indirect Expenses,500,\n");

    static async Task<(BunitContext Ctx, IRenderedComponent<Insights> Page)> UploadAsync()
    {
        // Signed in with no company, so the page is the one that selects Kumar Stores.
        var ctx = await AppFixture.PagesAsync("ravi", "ravi@123");
        var page = UploadTests.Open(ctx, "Kumar Stores", "Only Business Insights");
        UploadTests.Pick(page, "vouchers.csv", Vouchers);
        // The button's label carries the row count read from the file, here 4.
        UploadTests.Click(page, "Read and check 4 rows");
        page.WaitForAssertion(() => Assert.Contains("Match your columns", page.Markup), UploadTests.Wait);
        return (ctx, page);
    }

    /// <summary>
    /// Finds the count button whose text ends with the label and returns the number in its strong
    /// element. Single fails when no button, or more than one, matches.
    /// </summary>
    static string Count(IRenderedComponent<Insights> page, string label) =>
        page.FindAll("button.upl-count").Single(c => c.TextContent.EndsWith(label)).QuerySelector("strong")!.TextContent;

    [Fact]
    public async Task An_upload_is_matched_mended_committed_undone_listed_with_the_books_and_remembered()
    {
        // The books hold Cash once this import is committed; it is listed in the history as well.
        var (_, api) = await AppFixture.SignInAsync("ravi", "ravi@123", 201);
        // Commits books into company 201 first. That gives the history a Books entry for the 2025
        // year, which runs from 2025-04-01 to 2026-03-31, and puts Cash in the books.
        Assert.True((await MigrationTests.RunAsync(api, await MigrationTests.SessionAsync(api, receiptCredit: "1000"), dryRun: false)).Committed);
        var (ctx, page) = await UploadAsync();
        await using var _ = ctx;

        // Takes the first field the page suggests for an unbound column, then re-runs the check
        // with it.
        await page.InvokeAsync(() => page.Find(".upl-suggest").Click());
        UploadTests.Click(page, "Apply my changes and check again");
        UploadTests.Click(page, "Columns are right");
        page.WaitForAssertion(() => Assert.Contains("Check your data", page.Markup), UploadTests.Wait);
        // After the check there is one error and one row left out.
        Assert.Equal(("1", "1"), (Count(page, "Errors"), Count(page, "Left out")));
        Assert.Contains("Date is not a date", page.Markup);
        Assert.Contains("Names not seen before: items 0, parties 0, ledgers 1.", page.Markup);

        // Builds a leave-out rule: the select still reading "Choose…" is set to VoucherNo and its
        // value to P-1. The errors then go from 1 to 0 and the rows left out from 1 to 2.
        await page.InvokeAsync(() => page.FindAll("select").First(s => s.InnerHtml.Contains("Choose…")).Change("VoucherNo"));
        await page.InvokeAsync(() => page.Find("input[maxlength]").Change("P-1"));
        UploadTests.Click(page, "Leave these rows out");
        page.WaitForAssertion(() => Assert.Equal(("0", "2"), (Count(page, "Errors"), Count(page, "Left out"))), UploadTests.Wait);
        Assert.DoesNotContain("Date is not a date", page.Markup);

        // Four rows less the two left out leaves 2, which is the count in both button labels.
        UploadTests.Click(page, "Continue with 2 rows");
        UploadTests.Click(page, "Import 2 rows");
        page.WaitForAssertion(() => Assert.Contains("2 rows are in Business Insights", page.Markup), UploadTests.Wait);
        UploadTests.Click(page, "Undo this upload");
        page.WaitForAssertion(() => Assert.Contains("The upload was removed", page.Markup), UploadTests.Wait);

        var history = ctx.Render<Insights>();
        UploadTests.Click(history, "Business Insights history");
        history.WaitForAssertion(() => Assert.NotEmpty(history.FindAll("tbody tr")), UploadTests.Wait);
        var rows = history.FindAll("tbody tr").Select(r => r.Children.Select(c => c.TextContent).ToArray()).ToList();
        // Row 0 is the undone upload. Cells 1, 2 and 6 hold its kind, its name and its status.
        Assert.Equal(["Upload", "vouchers.csv", "Undone"], new[] { rows[0][1], rows[0][2], rows[0][6] });
        // The books committed at the start appear in the same history, with their year's dates as
        // the period.
        Assert.Contains(rows, r => r[1] == "Books" && r[2] == "Accounting books" && r[3] == "2025-04-01 to 2026-03-31");

        // The next upload of the same format starts with the column bound by its header.
        var (again, next) = await UploadAsync();
        await using var __ = again;
        // In the second upload, the fourth need box is already met by the Ledger Account column,
        // because the choice made for this format in the first upload is kept.
        Assert.Contains("Ledger Account", next.Find(".upl-need.ok:nth-child(4)").TextContent);

        // Imported again with those choices, it is taken back through the history's Remove, in two clicks.
        UploadTests.Click(next, "Columns are right");
        UploadTests.Click(next, "Continue with 2 rows");
        UploadTests.Click(next, "Import 2 rows");
        next.WaitForAssertion(() => Assert.Contains("2 rows are in Business Insights", next.Markup), UploadTests.Wait);
        // The history is rendered in the second context. Remove takes effect only on the second
        // click, labelled "Click again to remove".
        var removing = again.Render<Insights>();
        UploadTests.Click(removing, "Business Insights history");
        UploadTests.Click(removing, "Remove");
        UploadTests.Click(removing, "Click again to remove");
        // Cells 2 and 6 of the top row show that this second upload is now the undone one.
        removing.WaitForAssertion(() => Assert.Equal(["vouchers.csv", "Undone"], removing.FindAll("tbody tr")[0].Children.Select(c => c.TextContent).Where((_, i) => i is 2 or 6)), UploadTests.Wait);
    }

    [Fact]
    public async Task Vouchers_the_app_already_read_are_offered_and_checked_without_a_file()
    {
        await using var ctx = await AppFixture.PagesAsync("ravi", "ravi@123", 201);
        // Filling the app's own MigrationSession is what makes the upload host offer the session's
        // vouchers as a CSV file.
        var session = await MigrationTests.SessionAsync(ctx.Services.GetRequiredService<MigrationApi>(), receiptCredit: "1000", session: ctx.Services.GetRequiredService<MigrationSession>());
        // The books' 10-May-2025 goes out as yyyy-MM-dd; a sheet of its own is named after its workbook.
        var offered = ctx.Services.GetRequiredService<IUploadHost>().SourceFiles.Single(f => f.Title.StartsWith("Vouchers"));
        // The check ignores case, so "Receipt" is matched whatever case the export uses.
        Assert.Contains("Receipt,R-1,2025-05-10,Cash", Encoding.UTF8.GetString(offered.Content), StringComparison.OrdinalIgnoreCase);
        // The Origin is "books.xlsx / Ledgers", so the exported file is named after the workbook
        // and the sheet: books_Ledgers.csv.
        Assert.Equal("books_Ledgers.csv", InsightsExport.FromTable(session.Mappings[0].Table).Name);
        var history = ctx.Services.GetRequiredService<InsightsApi>();
        // The history count taken here is compared after the double click, to prove it adds
        // exactly one entry.
        var before = (await history.HistoryAsync()).Value!.Count;
        var page = UploadTests.Open(ctx, "Kumar Stores", "Only Business Insights");

        UploadTests.Click(page, "Vouchers from books.xlsx", ".upl-choice");
        // A double click starts one upload.
        page.WaitForAssertion(() => Assert.Contains("Read and check 2 rows", page.Markup), UploadTests.Wait);
        // Both clicks run in one dispatcher call, so the second lands before the first click's
        // work re-renders the page.
        await page.InvokeAsync(() => { var start = page.FindAll("button").First(b => b.TextContent.Contains("Read and check 2 rows")); start.Click(); start.Click(); });
        UploadTests.Click(page, "Columns are right");

        page.WaitForAssertion(() => Assert.Contains("Check your data", page.Markup), UploadTests.Wait);
        // Both lines of receipt R-1 are ready.
        Assert.Equal("2", Count(page, "Ready"));
        Assert.Equal(before + 1, (await history.HistoryAsync()).Value!.Count);
    }
}
