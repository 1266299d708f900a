using System.Text;
using Bunit;
using GalvoTro.Accounting.MigrationHub.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using UploadFlow;

namespace MigrationHub.Tests;

/// <summary>The Upload page's books branch, as a user goes through it, against the Norbeza stand-in.</summary>
[Collection("App")]
public class UploadTests
{
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    internal static byte[] Books => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "books.xlsx"));

    /// <summary>The Upload page with its company, year and destination chosen.</summary>
    internal static IRenderedComponent<Insights> Open(BunitContext ctx, string company, string destination)
    {
        var page = ctx.Render<Insights>();
        Click(page, company, ".upl-choice");
        Click(page, "FY 2025-26", ".upl-cards.years .upl-choice");
        Click(page, destination, ".upl-dest");
        return page;
    }

    internal static void Pick<TPage>(IRenderedComponent<TPage> page, string name, byte[] content) where TPage : class, IComponent
    {
        page.WaitForAssertion(() => page.FindComponent<InputFile>(), Wait);
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(content, name));
    }

    /// <summary>Finds and clicks at once, on the page's own dispatcher, so a render in between cannot swap the button.</summary>
    internal static void Click<TPage>(IRenderedComponent<TPage> page, string text, string selector = "button") where TPage : IComponent =>
        page.WaitForAssertion(() => page.InvokeAsync(() => page.FindAll(selector).First(b => b.TextContent.Contains(text) && !b.HasAttribute("disabled")).Click()).GetAwaiter().GetResult(), Wait);

    static AngleSharp.Dom.IElement Select(IRenderedComponent<Insights> page, string option) => page.FindAll("select").First(s => s.InnerHtml.Contains(option));

    internal static void Matched<TPage>(IRenderedComponent<TPage> page) where TPage : IComponent =>
        page.WaitForAssertion(() => Assert.Contains("Match your sheets and columns", page.Markup), Wait);

    static void Applied(IRenderedComponent<Insights> page, string button)
    {
        Click(page, button);
        page.WaitForAssertion(() => Assert.DoesNotContain("Apply my changes", page.Markup), Wait);
        Matched(page);
    }

    [Fact]
    public async Task A_workbook_goes_into_the_books_as_matched_and_chosen_on_the_page()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123");
        var page = Open(ctx, "Sharma Traders", "Accounting App");
        Pick(page, "books.xlsx", Books);
        Matched(page);

        // The ledgers have no RowType column: each row is sent as a ledger, and the preview shows the rows as sent.
        Assert.Equal("Ledger", Select(page, ">Group<").GetAttribute("value"));
        Assert.Equal(["5", "Ledger", "Cash", "Cash-in-Hand", "15000", ""], page.FindAll(".upl-details tbody tr")[0].Children.Select(c => c.TextContent));

        Click(page, "Bills", ".upl-choice");
        await page.InvokeAsync(() => Select(page, ">Purchase<").Change("Sales"));
        Applied(page, "Apply my changes");
        Click(page, "Items", ".upl-choice");
        await page.InvokeAsync(() => Select(page, "Nothing: leave it out").Change(""));
        page.WaitForAssertion(() => Assert.Contains("5 records will be sent", page.Markup), Wait);

        Click(page, "Check with the books");
        page.WaitForAssertion(() => Assert.Contains("The check passed", page.Markup), Wait);
        Click(page, "Continue to import");
        await page.InvokeAsync(() => page.Find("input[type=checkbox]").Change(true));
        Click(page, "Import 5");
        page.WaitForAssertion(() => Assert.Contains("Imported into the books of Sharma Traders", page.Markup), Wait);
        Assert.Equal(["OK", "OK", "OK"], page.FindAll("td .upl-tag").Select(t => t.TextContent));
    }

    [Fact]
    public async Task The_books_refuse_a_file_without_a_header_row_and_their_check_marks_the_rows_in_error()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123");
        var page = Open(ctx, "Sharma Traders", "Accounting App");
        Pick(page, "totals.csv", "1,2\n3,4\n"u8.ToArray());
        page.WaitForAssertion(() => Assert.Contains("totals.csv has no sheet with a header row and data under it.", page.Markup), Wait);

        Pick(page, "books.xlsx", Books);
        Matched(page);
        // The ledgers' Under column is not used, so they have no group.
        await page.InvokeAsync(() => page.FindAll(".upl-pick")[1].Click());
        await page.InvokeAsync(() => page.Find(".upl-option.none").Click());
        Click(page, "Bills", ".upl-choice");
        await page.InvokeAsync(() => Select(page, ">Purchase<").Change("Sales"));
        Applied(page, "Apply my changes");

        Click(page, "Check with the books");
        page.WaitForAssertion(() => Assert.Contains("The check found problems", page.Markup), Wait);
        var accounts = page.FindAll("tr").First(r => r.TextContent.StartsWith("Accounts"));
        Assert.Equal("upl-tag bad", accounts.QuerySelector(".upl-tag")!.ClassName);
        Assert.Equal("Errors", accounts.QuerySelector(".upl-tag")!.TextContent);
        Assert.Equal(["Error", "Error", "Error", "Create"], page.FindAll("details tbody tr").Where(r => r.TextContent.StartsWith("Accounts") || r.TextContent.StartsWith("Parties"))
            .Select(r => r.QuerySelector(".upl-tag")!.TextContent));
    }

    [Fact]
    public async Task The_file_picker_takes_a_Windows_CSV_and_refuses_a_workbook_that_is_not_one()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 101);
        var picked = new List<UploadSourceFile>();
        var picker = ctx.Render<UploadFilePicker>(p => p
            .Add(f => f.Host, ctx.Services.GetRequiredService<IUploadHost>())
            .Add(f => f.OnPicked, f => picked.Add(f)));
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var ansi = Encoding.GetEncoding(1252).GetBytes("Ledger Name,Under\nCafé Rent,Indirect Expenses\n");

        picker.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(ansi, "ledgers.csv"));
        picker.WaitForAssertion(() => Assert.Equal(ansi, Assert.Single(picked).Content), Wait);

        picker.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("a,b\n1,2", "books.xlsx"));
        picker.WaitForAssertion(() => Assert.Contains("books.xlsx is not an Excel workbook, though its name says so.", picker.Markup), Wait);
        Assert.Single(picked);
    }
}
