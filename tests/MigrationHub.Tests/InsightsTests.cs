using System.Text;
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;
using UploadFlow;

namespace MigrationHub.Tests;

/// <summary>The upload wizard's Business Insights branch and its history, against the Norbeza stand-in.</summary>
[Collection("App")]
public class InsightsTests
{
    const string Vouchers =
        "EntryType,VoucherNo,VoucherDate,LedgerName,LedgerGroup,Debit,Credit,Narration,BillNo\n" +
        "RECEIPT,R-1,12/04/2025,Cash,Cash-in-Hand,1000,,,\n" +
        "RECEIPT,R-1,12/04/2025,Mehta General Store,Sundry Debtors,,1000,,\n" +
        "PAYMENT,P-1,31/13/2025,cash,Cash-in-Hand,,500,,\n" +
        "PAYMENT,P-2,02/03/2025,Rent,Indirect Expenses,500,,,\n";

    static async Task<(HubUploadHost Host, UploadClient Client, InsightsApi History, YearChoice Year)> OpenAsync()
    {
        var (auth, api) = await AppFixture.SignInAsync("ravi", "ravi@123", 201);
        var host = new HubUploadHost(auth, api, new MigrationSession(new MigrationSettings()));
        var client = new UploadClient(host);
        var year = (await client.YearsAsync()).Value!.Single(y => y.StartYear == 2025);
        return (host, client, new InsightsApi(api), year);
    }

    [Fact]
    public async Task An_upload_is_detected_checked_mended_committed_and_undone()
    {
        var (_, client, history, year) = await OpenAsync();
        var file = Encoding.UTF8.GetBytes(Vouchers);

        var sheet = Assert.Single((await client.BiDetectAsync("vouchers.csv", file)).Value!.Sheets);
        Assert.Equal(("B", 4), (sheet.Format, sheet.Rows));

        var op = Guid.NewGuid().ToString("N");
        var review = (await client.BiStartAsync("vouchers.csv", file, "B", sheet.Name, "", op, year)).Value!;
        Assert.Equal((1, 1, 1), (review.Errors, review.OutsideYear, review.Skipped));
        Assert.Equal(["LedgerName"], review.SameNames.Select(s => s.Field));
        Assert.Equal("Date is not a date", Assert.Single(review.Issues).Message);
        var feed = (await client.BiProgressAsync(op, 0))!.Feed;
        Assert.Equal(Enumerable.Range(1, feed.Count).Select(i => (long)i), feed.Select(f => f.Sequence));
        Assert.Contains(feed, f => f is { Status: "Error", RowNo: 4 });

        review = (await client.BiChangeAsync(review.BatchId, new { fix = new[] { new { field = "VoucherDate", from = "31/13/2025", to = "" } } }, "op2")).Value!;
        Assert.Equal((0, 2), (review.Errors, review.Skipped));
        var errors = (await client.BiRowsAsync(review.BatchId, "Skipped", 1)).Value!;
        Assert.Equal([4, 5], errors.Data.Select(r => r.RowNo));

        var loaded = (await client.BiCommitAsync(review.BatchId, replacePeriod: false, "op3")).Value!;
        Assert.Equal(("Done", 2, new DateOnly(2025, 4, 12)), (loaded.Status, loaded.RowsLoaded, loaded.PeriodFrom));
        Assert.Contains((await history.HistoryAsync()).Value!, b => b.BatchId == loaded.BatchId && b.Status == "Done");

        var undone = await history.UndoAsync(loaded.BatchId);
        Assert.Equal("Undone", undone.Value!.Status);
        Assert.False((await history.UndoAsync(loaded.BatchId)).Ok);
    }

    [Fact]
    public async Task The_files_the_app_writes_from_a_source_are_detected_in_their_formats()
    {
        var (auth, api) = await AppFixture.SignInAsync("ravi", "ravi@123", 201);
        var session = new MigrationSession(new MigrationSettings());
        var read = new SourceReadResult();
        read.Tables.Add(new RawTable { Name = "Bills", Origin = "b.csv", KnownSection = "bills", Headers = ["Type", "PartyCode", "BillNo", "BillDate", "ItemCode", "Qty", "Rate"], Rows = [["Sales", "Mehta", "S-1", "2025-04-05", "Rice", "2", "450"]] });
        read.Tables.Add(new RawTable { Name = "Vouchers", Origin = "v.csv", KnownSection = "vouchers", Headers = ["Type", "VoucherNo", "Date", "Ledger", "Debit", "Credit"], Rows = [["Receipt", "R-1", "2025-04-10", "Cash", "800", ""], ["Receipt", "R-1", "", "Mehta", "", "800"]] });
        session.LoadSource("csv", "Excel / CSV", read);
        var host = new HubUploadHost(auth, api, session);
        var client = new UploadClient(host);

        var files = host.SourceFiles;

        Assert.Equal(["A", "B"], files.Select(f => f.Format));
        foreach (var f in files)
            Assert.Equal(f.Format, Assert.Single((await client.BiDetectAsync(f.Name, f.Content)).Value!.Sheets).Format);
    }
}
