using Bunit;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.Extensions.DependencyInjection;
using UploadFlow;

namespace MigrationHub.Tests;

/// <summary>The wizard's own step rules, through the component with the Hub's host.</summary>
[Collection("App")]
public class UploadFlowTests
{
    [Fact]
    public async Task Going_back_from_the_columns_asks_first_and_another_company_resets_the_year()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 101);
        var auth = ctx.Services.GetRequiredService<AuthService>();
        var session = ctx.Services.GetRequiredService<MigrationSession>();
        session.Fy = new(1, "FY 2025-26", new(2025, 4, 1), new(2026, 3, 31));
        var cut = ctx.Render<DataUploadFlow>(p => p.Add(f => f.Host, ctx.Services.GetRequiredService<IUploadHost>()));

        UploadTests.Click(cut, "Sharma Traders", ".upl-choice");
        UploadTests.Click(cut, "FY 2025-26", ".upl-cards.years .upl-choice");
        UploadTests.Click(cut, "Accounting App", ".upl-dest");
        UploadTests.Pick(cut, "books.xlsx", UploadTests.Books);
        UploadTests.Matched(cut);

        await cut.InvokeAsync(() => cut.FindAll(".upl-step")[0].Click());
        Assert.Contains("starts the data steps again", cut.Find("[role=alertdialog]").TextContent);
        await cut.InvokeAsync(() => cut.FindAll("[role=alertdialog] button")[1].Click());
        Assert.Contains("Match your sheets and columns", cut.Markup);

        await cut.InvokeAsync(() => cut.FindAll(".upl-step")[0].Click());
        await cut.InvokeAsync(() => cut.FindAll("[role=alertdialog] button")[0].Click());
        // The year is read once the company's handler has finished.
        await cut.InvokeAsync(() => cut.FindAll(".upl-choice").First(b => b.TextContent.Contains("Verma Retail")).ClickAsync(new()));
        Assert.Equal(102, auth.CompanyId);
        Assert.Null(session.Fy);
    }
}
